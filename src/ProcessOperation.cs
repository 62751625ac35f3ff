/*
 * Turns a parsed operation and add-in name into registry changes. GetAddinProtInfo builds an
 * AddinProtInfo from the addinTable row indexed by the enum value, and the public methods work
 * from that record. RegisterOrUnregister writes, deletes or checks the ProgID, CLSID and Office
 * add-in keys under HKCU or HKLM. Activate stores a key taken from ActivationForm under the
 * current user, and Deactivate removes it. An empty ProtID marks an add-in without a row, and
 * IsUnknown makes the register, check, Activate and Deactivate paths stop on it after logging.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SyteRen
{
    /// <summary>
    /// Carries out the operation that Main parsed, writing each step to the log.
    /// </summary>
    class ProcessOperation
    {
        /// <summary>
        /// Receives every status line these methods report.
        /// </summary>
        private ILog log;

        // Marketing name, fixed CLSID and product key prefix, at each AddinCommandName's value.
        private static readonly string[][] addinTable =
        {
            null,
            new[] { "Ultimate Suite", "{A5302EC7-9220-4AF9-BCA1-AC520BA28854}", "US-" },
            new[] { "Ultimate Suite Business", "{0FCA3E4D-7907-4149-9903-A388555DEDAB}", "USB-" },
            new[] { "Ultimate Suite Business Terminal", "{EB50D465-D173-4E9B-B5CE-3526B021B5E3}", "USBT-" },
            new[] { "Ultimate Suite Terminal Users", "{41E5307C-99BC-429C-A9F0-3B7B4FF43548}", "USTU-" },
            new[] { "Merge Tables", "{C0038587-0076-4FC8-8E92-AC8B6F572784}", "MT-" },
            new[] { "Duplicate Remover", "{5693642D-8E21-4D8B-B52D-0603432981EF}", "DR-" },
            new[] { "Consolidate Worksheets", "{2C3C8B2B-087C-436A-9185-AD8086DB6C9D}", "CW-" },
            new[] { "Merge Duplicates", "{55671891-4A8E-4CE3-A050-D07A171DF407}", "MD-" },
            new[] { "Merge Cells", "{A374630E-8068-4A20-AA9E-6DAC8CFD4BC1}", "MC-" },
            new[] { "Text Tool Kit", "{24D4E50E-18D5-4F9C-AB60-92E2954BE19A}", "TTK-" },
            new[] { "Outlook Collection", "{48E84D48-5C77-488B-9CA6-FEDE0EAEE1B2}", "OC-" },
            new[] { "Outlook Collection Business", "{810F3548-5F0A-4440-9CBC-36941DE24304}", "OCB-" },
            new[] { "Outlook Collection Terminal Users", "{F8FDF115-659F-419D-95A6-DE90905597FB}", "OCTU-" },
            new[] { "Outlook Auto Bcc Business", "{F0C1CC8C-9A9B-4F88-ADF3-BCF84E56CE22}", "OABB-" },
            new[] { "Outlook Template Phrases Business", "{0C47F4F3-163D-435A-A426-2F1DC7A0B743}", "OTPB-" },
            new[] { "Outlook Outgoing Email Checker Business", "{1225A8EE-E877-47D0-8445-E5E0FE614E77}", "OOECB-" },
            new[] { "Outlook Senders Time Zone Business", "{C57B1DD0-6E6D-4224-9C71-C4FCF9B40F9B}", "OSTZB-" },
            new[] { "Word Link Checker", "{9DB4B1C4-FB32-4BB3-A065-BD5A9883FB0A}", "WLC-" }
        };

        public ProcessOperation(ILog log)
        {
            this.log = log;
        }

        // For an add-in without a row every string is empty, so Main can still trace it.
        public AddinProtInfo GetAddinProtInfo(AddinCommandName addinCommandName, string path)
        {
            string empty = string.Empty;
            // Enum.Parse also takes a number, which may have no row.
            if ((addinCommandName <= AddinCommandName.Unknown) || ((int)addinCommandName >= addinTable.Length))
            {
                // Every string field is empty here, even Path when a path was passed, and
                // IsUnknown later detects this through the empty ProtID.
                return new AddinProtInfo { Addin = addinCommandName, MarketingName = empty, FullAddinName = empty, ProtID = empty, ProtDesc = empty, ProtClsID = empty, Path = empty, TypeLibClsid = empty, ProductKeyPrefix = empty, ProductProtKey = empty };
            }
            // For MergeTables the row gives MarketingName "Merge Tables", FullAddinName "SyteRen
            // Merge Tables", ProtID "SyteRen.MergeTables" and ProductProtKey
            // Software\SyteRen\MergeTables, the names the tests check.
            string[] row = addinTable[(int)addinCommandName];
            return new AddinProtInfo
            {
                Addin = addinCommandName,
                MarketingName = row[0],
                FullAddinName = "SyteRen " + row[0],
                ProtID = "SyteRen." + addinCommandName.ToString(),
                ProtDesc = "SyteRen " + row[0],
                ProtClsID = row[1],
                Path = path,
                ProductKeyPrefix = row[2],
                ProductProtKey = @"Software\SyteRen\" + addinCommandName.ToString()
            };
        }

        /// <summary>
        /// Dispatches on the operation: Unknown only logs, and SetLoadBehavior3 passes path on as a
        /// CLSID. The rest choose a hive and then register, unregister, or check for any other
        /// name.
        /// </summary>
        public void RegisterOrUnregister(Operation operation, AddinCommandName addinCommandName, AddinProtInfo addinProtInfo, string path)
        {
            if (operation == Operation.Unknown)
            {
                log.Log("@@@ SyteRen unknown operation, nothing to do");
            }
            else if (operation == Operation.SetLoadBehavior3)
            {
                SetLoadBehavior3(path);
            }
            else if (!IsUnknown(operation, addinProtInfo))
            {
                // The hive comes from the operation's name, e.g. RegisterIxnenexLoaderPERMACHINE
                // does not end with PERUSER, so it writes HKLM.
                RegistryKey root = operation.ToString().EndsWith("PERUSER") ? Registry.CurrentUser : Registry.LocalMachine;
                string loaderPath = System.IO.Path.Combine(path, "IxnenexLoader.dll");
                string protIdKey = @"Software\Classes\" + addinProtInfo.ProtID;
                string clsIdKey = @"Software\Classes\CLSID\" + addinProtInfo.ProtClsID;
                string officeAddinKey = GetOfficeAddinKey(addinProtInfo);
                // The match is case-sensitive, so names beginning with UnRegister never reach this
                // branch and fall to the next test.
                if (operation.ToString().StartsWith("Register"))
                {
                    SetValues(root, protIdKey, string.Empty, addinProtInfo.ProtDesc);
                    SetValues(root, protIdKey + @"\CLSID", string.Empty, addinProtInfo.ProtClsID);
                    SetValues(root, clsIdKey, string.Empty, addinProtInfo.ProtDesc);
                    SetValues(root, clsIdKey + @"\ProgID", string.Empty, addinProtInfo.ProtID);
                    // The loader DLL becomes the in-process server, with Apartment threading set
                    // beside its default value.
                    SetValues(root, clsIdKey + @"\InprocServer32", string.Empty, loaderPath, "ThreadingModel", "Apartment");
                    // The 3 is passed as an int, so SetValues stores it as a DWORD.
                    SetValues(root, officeAddinKey, "FriendlyName", addinProtInfo.FullAddinName, "Description", addinProtInfo.ProtDesc, "LoadBehavior", 3);
                    log.Log("@@@ SyteRen registered " + addinProtInfo.ProtID + " in " + root.Name + " with loader " + loaderPath);
                }
                else if (operation.ToString().StartsWith("UnRegister"))
                {
                    // With false, DeleteSubKeyTree ignores a missing key, so unregistering twice
                    // or unregistering something never registered still just logs.
                    foreach (string keyName in new[] { protIdKey, clsIdKey, officeAddinKey })
                    {
                        root.DeleteSubKeyTree(keyName, false);
                    }
                    log.Log("@@@ SyteRen unregistered " + addinProtInfo.ProtID + " in " + root.Name);
                }
                else
                {
                    // OpenSubKey returns null for a missing key, and the add-in counts as
                    // registered only when both keys exist.
                    using (RegistryKey serverKey = root.OpenSubKey(clsIdKey + @"\InprocServer32"))
                    using (RegistryKey officeKey = root.OpenSubKey(officeAddinKey))
                    {
                        log.Log("@@@ SyteRen " + addinProtInfo.ProtID + (((serverKey == null) || (officeKey == null)) ? " is not registered in " + root.Name
                            : " is registered in " + root.Name + " with loader " + serverKey.GetValue(string.Empty) + " and LoadBehavior " + officeKey.GetValue("LoadBehavior")));
                    }
                }
            }
        }

        /// <summary>
        /// The window size arrives as strings and int.Parse throws on a non-numeric value before
        /// the form appears. Only an OK result, which ActivationForm gives just for a key with the
        /// right prefix, writes ProductKey under HKCU.
        /// </summary>
        public void Activate(Operation operation, AddinCommandName addinCommandName, AddinProtInfo addinProtInfo, string windowWidth, string windowHeight)
        {
            if (IsUnknown(operation, addinProtInfo))
            {
                return;
            }
            using (ActivationForm activationForm = new ActivationForm(addinProtInfo, int.Parse(windowWidth), int.Parse(windowHeight)))
            {
                if (activationForm.ShowDialog() != DialogResult.OK)
                {
                    log.Log("@@@ SyteRen activation of " + addinProtInfo.MarketingName + " cancelled");
                    return;
                }
                // CreateSubKey opens the key or creates it, and SetValue overwrites any earlier
                // ProductKey.
                SetValues(Registry.CurrentUser, addinProtInfo.ProductProtKey, "ProductKey", activationForm.ProductKey);
            }
            log.Log("@@@ SyteRen " + addinProtInfo.MarketingName + " is activated");
        }

        /// <summary>
        /// Removes only the ProductKey value and leaves the ProductProtKey key itself in place.
        /// </summary>
        public void Deactivate(Operation operation, AddinCommandName addinCommandName, AddinProtInfo addinProtInfo)
        {
            if (IsUnknown(operation, addinProtInfo))
            {
                return;
            }
            // Opened writable so that DeleteValue is allowed.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(addinProtInfo.ProductProtKey, true))
            {
                // A missing key and a key without ProductKey both count as not activated.
                if ((key == null) || (key.GetValue("ProductKey") == null))
                {
                    log.Log("@@@ SyteRen " + addinProtInfo.MarketingName + " was not activated");
                    return;
                }
                key.DeleteValue("ProductKey");
            }
            log.Log("@@@ SyteRen " + addinProtInfo.MarketingName + " is deactivated");
        }

        // Main hands the CLSID on as the path; LoadBehavior is set wherever that add-in is registered.
        private void SetLoadBehavior3(string protClsId)
        {
            // The CLSID is matched case-insensitively and the null first row is skipped. A miss
            // returns -1, which Math.Max lifts to 0, the index of that null row, and the next line
            // treats the result as Unknown.
            AddinCommandName addinCommandName = (AddinCommandName)Math.Max(0, Array.FindIndex(addinTable, row => (row != null) && string.Equals(row[1], protClsId, StringComparison.OrdinalIgnoreCase)));
            if (addinCommandName == AddinCommandName.Unknown)
            {
                log.Log("@@@ SyteRen SetLoadBehavior3: no add-in has the CLSID " + protClsId);
                return;
            }
            // Only the add-in name and ProtID shape the key, so an empty path is enough.
            string officeAddinKey = GetOfficeAddinKey(GetAddinProtInfo(addinCommandName, string.Empty));
            string where = string.Empty;
            // Both hives are tried. Each one with the key gets LoadBehavior 3 and adds its name to
            // where, e.g. " HKEY_CURRENT_USER".
            foreach (RegistryKey root in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                // This opens an existing key only and creates nothing, so a hive without the
                // add-in is left untouched.
                using (RegistryKey key = root.OpenSubKey(officeAddinKey, true))
                {
                    if (key != null)
                    {
                        key.SetValue("LoadBehavior", 3);
                        where += " " + root.Name;
                    }
                }
            }
            log.Log("@@@ SyteRen SetLoadBehavior3: " + addinCommandName.ToString() + ((where.Length == 0) ? " is not registered" : " LoadBehavior set to 3 in" + where));
        }

        /// <summary>
        /// Logs only when the add-in has no row and returns the same test, so callers just return
        /// on true.
        /// </summary>
        private bool IsUnknown(Operation operation, AddinProtInfo addinProtInfo)
        {
            if (addinProtInfo.ProtID.Length == 0)
            {
                log.Log("@@@ SyteRen unknown add-in " + addinProtInfo.Addin.ToString() + ", nothing done for " + operation.ToString());
            }
            return addinProtInfo.ProtID.Length == 0;
        }

        // Outlook hosts the add-ins whose names begin with Outlook, Word those with Word, Excel the rest.
        private static string GetOfficeAddinKey(AddinProtInfo addinProtInfo)
        {
            string addin = addinProtInfo.Addin.ToString();
            // The prefix check is case-sensitive, e.g. MergeTables gives
            // Software\Microsoft\Office\Excel\Addins\SyteRen.MergeTables, the key the tests check.
            string host = addin.StartsWith("Outlook") ? "Outlook" : (addin.StartsWith("Word") ? "Word" : "Excel");
            return @"Software\Microsoft\Office\" + host + @"\Addins\" + addinProtInfo.ProtID;
        }

        // Creates the key and sets each name that is followed by its value; an int is stored as a DWORD.
        private static void SetValues(RegistryKey root, string keyName, params object[] namesAndValues)
        {
            // CreateSubKey opens an existing key or creates it with any missing parents, so values
            // are added to whatever is already there.
            using (RegistryKey key = root.CreateSubKey(keyName))
            {
                // Items are read in pairs, e.g. ("FriendlyName", name, "LoadBehavior", 3) sets two
                // values. An empty name sets the key's default value.
                for (int i = 0; i < namesAndValues.Length; i += 2)
                {
                    key.SetValue((string)namesAndValues[i], namesAndValues[i + 1]);
                }
            }
        }
    }
}
