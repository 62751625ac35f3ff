/*
 * Declares value sets for add-in commands, process bitness and registration or activation
 * operations, plus a one-method logging contract. No behaviour is defined here.
 */
namespace SyteRen
{
  public enum AddinCommandName
  {
    /// <summary>
    /// Being first, Unknown has value 0, so a default or uninitialized AddinCommandName reads as
    /// Unknown.
    /// </summary>
    Unknown,
    UltimateSuite,
    UltimateSuiteBusiness,
    UltimateSuiteBusinessTerminal,
    UltimateSuiteTerminalUsers,
    MergeTables,
    DuplicateRemover,
    ConsolidateWorksheets,
    MergeDuplicates,
    MergeCells,
    TextToolKit,
    OutlookCollection,
    OutlookCollectionBusiness,
    OutlookCollectionTerminalUsers,
    OutlookAutoBccBusiness,
    OutlookTemplatePhrasesBusiness,
    OutlookOutgoingEmailCheckerBusiness,
    OutlookSendersTimeZoneBusiness,
    WordLinkChecker
  }

  public enum Bitness
  {
    /// <summary>
    /// With no explicit values, x86 is 0 and x64 is 1.
    /// </summary>
    x86,
    x64
  }

  public enum Operation
  {
    /// <summary>
    /// Unknown is 0, the default Operation value.
    /// </summary>
    Unknown,
    RegisterIxnenexLoaderPERUSER,
    UnRegisterIxnenexLoaderPERUSER,
    RegisterIxnenexLoaderPERMACHINE,
    UnRegisterIxnenexLoaderPERMACHINE,
    CheckIxnenexLoaderPERUSER,
    CheckIxnenexLoaderPERMACHINE,
    Activate,
    Deactivate,
    CopyMSI,
    SetLoadBehavior3
  }

  public interface ILog
  {
    /// <summary>
    /// Implementations receive each message as a single string.
    /// </summary>
    void Log(string message);
  }
}
