/*
 * Reads command-line arguments that name an operation and an add-in command, traces them, and
 * hands the work to a ProcessOperation built with a trace-backed logger. Nothing runs unless at
 * least two arguments are given. The first argument selects the operation and the second the
 * add-in command. The remaining arguments are positional, and their meaning depends on the
 * operation: two directories for copying an installer package, or a path plus optional window
 * width and height for the others. Add-in details are looked up once through GetAddinProtInfo and
 * then passed to Deactivate, Activate or RegisterOrUnregister.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Principal;

namespace SyteRen
{
    class Program
    {
        static void Main(String[] args)
        {
            ProcessOperation processOperation = null;

            // With fewer than two arguments, Main returns without doing anything, not even the
            // start trace.
            if (args.Length >= 2)
            {
                System.Diagnostics.Trace.WriteLine("@@@ SyteRen starts");
                System.Diagnostics.Trace.WriteLine("@@@ SyteRen args.count " + args.Count());
                foreach (string argLine in args)
                {
                    System.Diagnostics.Trace.WriteLine("@@@ SyteRen args: " + argLine);
                }

                try
                {
                    // Construction failures are traced and rethrown, so processOperation is
                    // non-null for every later step.
                    processOperation = new ProcessOperation(new Log());
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.WriteLine("@@@ SyteRen error1: " + e.Message);
                    throw;
                }

                AddinCommandName addinCommandName = AddinCommandName.Unknown;
                Operation operation = Operation.Unknown;
                string path = string.Empty;
                string windowWidth = string.Empty;
                string windowHeight = string.Empty;
                string sourceMsiDir = string.Empty;
                string destinationMsiDir = string.Empty;
                string sourceMsiFile = string.Empty;
                string destinationMsiFile = string.Empty;
                try
                {
                    // Enum.Parse matches member names case-sensitively and also accepts numeric
                    // strings. Any parse failure falls back to Unknown rather than stopping the
                    // program.
                    operation = (Operation)Enum.Parse(typeof(Operation), args[0]);
                }
                catch (Exception)
                {
                    operation = Operation.Unknown;
                }
                System.Diagnostics.Trace.WriteLine("@@@ SyteRen after get operation " + operation.ToString());
                if (operation == Operation.SetLoadBehavior3)
                {
                    Bitness bitness = (Bitness)Enum.Parse(typeof(Bitness), args[1]);
                    String adInProtClsId = args[2];
                }
                try
                {
                    // The second argument is parsed for every operation, including CopyMSI, where
                    // it is only traced afterwards. A bad value becomes Unknown.
                    addinCommandName = (AddinCommandName)Enum.Parse(typeof(AddinCommandName), args[1]);
                }
                catch (Exception)
                {
                    addinCommandName = AddinCommandName.Unknown;
                }
                System.Diagnostics.Trace.WriteLine("@@@ SyteRen after get addinCommandName " + addinCommandName.ToString());
                // CopyMSI takes args[2] as the source directory and args[3] as the destination. A
                // missing index throws IndexOutOfRangeException, which is caught and leaves that
                // directory empty.
                if (operation == Operation.CopyMSI)
                {
                    try
                    {
                        sourceMsiDir = args[2].Trim();
                        System.Diagnostics.Trace.WriteLine("@@@ Ixnenex sourceMsiDir " + sourceMsiDir);
                    }
                    catch (Exception)
                    {
                        sourceMsiDir = string.Empty;
                    }
                    try
                    {
                        destinationMsiDir = args[3].Trim();
                        System.Diagnostics.Trace.WriteLine("@@@ Ixnenex destinationMsiDir " + destinationMsiDir);
                    }
                    catch (Exception)
                    {
                        destinationMsiDir = string.Empty;
                    }
                    try
                    {
                        // Both directories must be non-empty. The same fixed file name is joined
                        // to each, the copy overwrites any existing destination file, and a
                        // failure is only traced.
                        if ((sourceMsiDir.Length > 0) && (destinationMsiDir.Length > 0))
                        {
                            sourceMsiFile = System.IO.Path.Combine(sourceMsiDir, "excel-ultimate-suite.msi");
                            destinationMsiFile = System.IO.Path.Combine(destinationMsiDir, "excel-ultimate-suite.msi");
                            System.IO.File.Copy(sourceMsiFile, destinationMsiFile, true);
                        }
                    }
                    catch (Exception e)
                    {
                        System.Diagnostics.Trace.WriteLine("@@@ Ixnenex CopyMSI error: " + e.Message);
                    }
                }
                else
                {
                    // The path is optional. With exactly two arguments it stays empty and is still
                    // passed to GetAddinProtInfo and RegisterOrUnregister.
                    if (args.Length > 2)
                    {
                        try
                        {
                            path = args[2].Trim();
                        }
                        catch (Exception)
                        {
                            path = string.Empty;
                        }
                    }
                    System.Diagnostics.Trace.WriteLine("@@@ SyteRen after get path " + path);
                    AddinProtInfo addinProtInfo = processOperation.GetAddinProtInfo(addinCommandName, path);
                    System.Diagnostics.Trace.WriteLine("@@@ SyteRen after get addinProtInfo " + addinProtInfo.FullAddinName);

                    if (operation == Operation.Deactivate)
                    {
                        processOperation.Deactivate(operation, addinCommandName, addinProtInfo);
                    }
                    else if (operation == Operation.Activate)
                    {
                        // Width comes from args[3] and height from args[4]. For example, the
                        // arguments Activate X p 800 600 yield the strings "800" and "600", which
                        // are passed on unparsed.
                        if (args.Length > 3)
                        {
                            try
                            {
                                windowWidth = args[3].Trim();
                            }
                            catch (Exception)
                            {
                                windowWidth = string.Empty;
                            }
                        }
                        if (args.Length > 4)
                        {
                            try
                            {
                                windowHeight = args[4].Trim();
                            }
                            catch (Exception)
                            {
                                windowHeight = string.Empty;
                            }
                        }
                        // If either dimension is missing or blank after trimming, Activate is
                        // skipped without any trace.
                        if ((windowWidth.Length > 0) && (windowHeight.Length > 0))
                        {
                            processOperation.Activate(operation, addinCommandName, addinProtInfo, windowWidth, windowHeight);
                        }
                    }
                    else
                    {
                        // Every operation other than CopyMSI, Activate and Deactivate reaches this
                        // call, including Unknown and SetLoadBehavior3.
                        processOperation.RegisterOrUnregister(operation, addinCommandName, addinProtInfo, path);
                    }
                }

            }
        }

    }

    /// <summary>
    /// Forwards ILog messages to System.Diagnostics.Trace, the same sink that Main writes to
    /// directly.
    /// </summary>
    class Log : ILog
    {
        #region ILog interface support
        void ILog.Log(string message)
        {
            System.Diagnostics.Trace.WriteLine(message);
        }
        #endregion
    }
    /// <summary>
    /// Holds the details of one add-in in public fields. GetAddinProtInfo returns it, and Main
    /// reads only FullAddinName before passing it on.
    /// </summary>
    public class AddinProtInfo
    {
        public AddinCommandName Addin;
        public string MarketingName;
        public string FullAddinName;
        public string ProtID;
        public string ProtDesc;
        public string ProtClsID;
        public System.Windows.Forms.CheckBox checkBox;

        public string Path;
        public string TypeLibClsid;
        public string ProductKeyPrefix;
        public string ProductProtKey;
    }
}
