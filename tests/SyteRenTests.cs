/*
 * Runs the program end to end by invoking its assembly entry point with command-line arguments and
 * capturing the lines that reach Trace, plus one direct test of ActivationForm. The registry tests
 * write real keys under HKCU and, for PERMACHINE, HKLM. They unregister MergeTables in finally
 * blocks so a failed assertion does not leave it registered. Results are checked both in the
 * captured text and by opening the keys.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace SyteRen.Tests
{
    public class SyteRenTests
    {
        /// <summary>
        /// The Office add-in key that registering MergeTables writes, through the Excel case of
        /// GetOfficeAddinKey.
        /// </summary>
        private const string OfficeAddinKey = @"Software\Microsoft\Office\Excel\Addins\SyteRen.MergeTables";

        /// <summary>
        /// The listener is added under the name "test" and removed by that name after the run, so
        /// each call returns only its own run's output.
        /// </summary>
        private static string RunMain(params string[] args)
        {
            StringWriter writer = new StringWriter();
            Trace.Listeners.Add(new TextWriterTraceListener(writer, "test"));
            // The arguments are wrapped in an object[] so that Invoke passes them as the entry
            // point's single string[] parameter.
            typeof(ProcessOperation).Assembly.EntryPoint.Invoke(null, new object[] { args });
            Trace.Listeners.Remove("test");
            return writer.ToString();
        }

        [Theory]
        [InlineData("PERUSER")]
        [InlineData("PERMACHINE")]
        public void RegisterCheckAndUnregisterTheLoader(string scope)
        {
            // Uses the same hive that RegisterOrUnregister picks for this scope.
            RegistryKey root = (scope == "PERUSER") ? Registry.CurrentUser : Registry.LocalMachine;
            try
            {
                RunMain("RegisterIxnenexLoader" + scope, "MergeTables", "/opt/merge-tables");
                // The check reads back the loader path and LoadBehavior that the register step
                // wrote.
                Assert.Contains("registered in " + root.Name + " with loader /opt/merge-tables/IxnenexLoader.dll and LoadBehavior 3", RunMain("CheckIxnenexLoader" + scope, "MergeTables"));
                RunMain("UnRegisterIxnenexLoader" + scope, "MergeTables");
                Assert.Null(root.OpenSubKey(OfficeAddinKey));
                Assert.Null(root.OpenSubKey(@"Software\Classes\SyteRen.MergeTables"));
                Assert.Contains("not registered in " + root.Name, RunMain("CheckIxnenexLoader" + scope, "MergeTables"));
            }
            finally
            {
                // Unregistering again raises no error because missing keys are ignored, and it
                // clears keys left behind when an assertion fails.
                RunMain("UnRegisterIxnenexLoader" + scope, "MergeTables");
            }
        }

        [Fact]
        public void SetLoadBehavior3FindsTheAddinByItsClsIdInAnyCase()
        {
            RunMain("RegisterIxnenexLoaderPERUSER", "MergeTables", "/opt/merge-tables");
            // The CLSID is read back from the ProgID's CLSID subkey rather than repeated from the
            // table.
            string clsId = (string)Registry.CurrentUser.OpenSubKey(@"Software\Classes\SyteRen.MergeTables\CLSID").GetValue(string.Empty);
            try
            {
                // Lowering LoadBehavior first means the 3 read afterwards can only have come from
                // SetLoadBehavior3.
                Registry.CurrentUser.OpenSubKey(OfficeAddinKey, true).SetValue("LoadBehavior", 2);
                // Lower-casing the CLSID exercises the case-insensitive match.
                RunMain("SetLoadBehavior3", "x86", clsId.ToLowerInvariant());
                Assert.Equal(3, Registry.CurrentUser.OpenSubKey(OfficeAddinKey).GetValue("LoadBehavior"));
                // "{}" matches no row, so the lookup falls to Unknown.
                Assert.Contains("no add-in has the CLSID", RunMain("SetLoadBehavior3", "x64", "{}"));
            }
            finally
            {
                RunMain("UnRegisterIxnenexLoaderPERUSER", "MergeTables");
            }
            // After unregistering, the CLSID still matches a row, but no hive has the Office key
            // left to update.
            Assert.Contains("MergeTables is not registered", RunMain("SetLoadBehavior3", "x64", clsId));
        }

        [Fact]
        public void CopyMsiCopiesThePackageOnlyWhenBothFoldersAreGiven()
        {
            string sourceMsiDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // The destination folder sits inside the random source folder, so one recursive delete
            // removes both.
            string destinationMsiDir = Directory.CreateDirectory(Path.Combine(sourceMsiDir, "destination")).FullName;
            File.WriteAllText(Path.Combine(sourceMsiDir, "excel-ultimate-suite.msi"), "package");
            RunMain("CopyMSI", "UltimateSuite", sourceMsiDir);
            // With only the source folder given, no package is copied into the working directory.
            Assert.False(File.Exists("excel-ultimate-suite.msi"));
            RunMain("CopyMSI", "UltimateSuite", sourceMsiDir, destinationMsiDir);
            Assert.Equal("package", File.ReadAllText(Path.Combine(destinationMsiDir, "excel-ultimate-suite.msi")));
            Directory.Delete(sourceMsiDir, true);
        }

        [Fact]
        public void AnUnknownAddinNameWritesNoKey()
        {
            // The log must contain IsUnknown's message, and the default value of Software\Classes
            // must stay unset.
            Assert.Contains("unknown add-in", RunMain("RegisterIxnenexLoaderPERUSER", "NoSuchAddin", "/opt/merge-tables"));
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Classes")?.GetValue(string.Empty));
        }

        [Fact]
        public void ARefusedKeyKeepsTheWindowOpenAndDeactivateFindsNoKey()
        {
            // Only the "MT-" prefix and the marketing name matter to the form, so an empty path is
            // enough.
            AddinProtInfo addinProtInfo = new ProcessOperation(new Log()).GetAddinProtInfo(AddinCommandName.MergeTables, string.Empty);
            using (ActivationForm activationForm = new ActivationForm(addinProtInfo, 420, 180))
            {
                // Show, not ShowDialog, returns at once, so the test can keep clicking while the
                // form is open.
                activationForm.Show();
                // Two spaces trim to nothing and give the empty-key message.
                activationForm.keyTextBox.Text = "  ";
                activationForm.AcceptButton.PerformClick();
                Assert.Equal("Please enter the license key.", activationForm.messageLabel.Text);
                // "USB-" begins another row's key, so the "MT-" prefix check fails.
                activationForm.keyTextBox.Text = "USB-1234";
                activationForm.AcceptButton.PerformClick();
                Assert.Equal("This license key is not for Merge Tables.", activationForm.messageLabel.Text);
                // Neither refusal sets DialogResult or ProductKey.
                Assert.Equal(DialogResult.None, activationForm.DialogResult);
                Assert.Null(activationForm.ProductKey);
            }
            // Nothing was activated, so Deactivate finds no ProductKey and leaves the registry as
            // it was.
            Assert.Contains("Merge Tables was not activated", RunMain("Deactivate", "MergeTables"));
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\SyteRen\MergeTables"));
        }
    }
}
