using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace SyteRen.Tests
{
    public class SyteRenTests
    {
        private const string OfficeAddinKey = @"Software\Microsoft\Office\Excel\Addins\SyteRen.MergeTables";

        // Runs the program's own Main and returns what it traced.
        private static string RunMain(params string[] args)
        {
            StringWriter writer = new StringWriter();
            TextWriterTraceListener listener = new TextWriterTraceListener(writer);
            Trace.Listeners.Add(listener);
            try
            {
                typeof(ProcessOperation).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                listener.Flush();
                Trace.Listeners.Remove(listener);
            }
            return writer.ToString();
        }

        private static string GetClsId(RegistryKey root)
        {
            return (string)root.OpenSubKey(@"Software\Classes\SyteRen.MergeTables\CLSID").GetValue(string.Empty);
        }

        [Theory]
        [InlineData("PERUSER")]
        [InlineData("PERMACHINE")]
        public void RegisterCheckAndUnregisterTheLoader(string scope)
        {
            RegistryKey root = (scope == "PERUSER") ? Registry.CurrentUser : Registry.LocalMachine;
            try
            {
                RunMain("RegisterIxnenexLoader" + scope, "MergeTables", "/opt/merge-tables");
                string clsIdKey = @"Software\Classes\CLSID\" + GetClsId(root);
                Assert.Equal("/opt/merge-tables/IxnenexLoader.dll", root.OpenSubKey(clsIdKey + @"\InprocServer32").GetValue(string.Empty));
                Assert.Equal("SyteRen.MergeTables", root.OpenSubKey(clsIdKey + @"\ProgID").GetValue(string.Empty));
                Assert.Equal(3, root.OpenSubKey(OfficeAddinKey).GetValue("LoadBehavior"));
                Assert.Contains("is registered in " + root.Name, RunMain("CheckIxnenexLoader" + scope, "MergeTables"));

                RunMain("UnRegisterIxnenexLoader" + scope, "MergeTables");
                Assert.Null(root.OpenSubKey(clsIdKey));
                Assert.Null(root.OpenSubKey(OfficeAddinKey));
                Assert.Contains("is not registered in " + root.Name, RunMain("CheckIxnenexLoader" + scope, "MergeTables"));
            }
            finally
            {
                RunMain("UnRegisterIxnenexLoader" + scope, "MergeTables");
            }
        }

        [Fact]
        public void SetLoadBehavior3FindsTheAddinByItsClsIdInAnyCase()
        {
            RunMain("RegisterIxnenexLoaderPERUSER", "MergeTables", "/opt/merge-tables");
            string clsId = GetClsId(Registry.CurrentUser);
            try
            {
                Registry.CurrentUser.OpenSubKey(OfficeAddinKey, true).SetValue("LoadBehavior", 2);
                RunMain("SetLoadBehavior3", "x86", clsId.ToLowerInvariant());
                Assert.Equal(3, Registry.CurrentUser.OpenSubKey(OfficeAddinKey).GetValue("LoadBehavior"));
                Assert.Contains("no add-in has the CLSID", RunMain("SetLoadBehavior3", "x64", "{00000000-0000-0000-0000-000000000000}"));
            }
            finally
            {
                RunMain("UnRegisterIxnenexLoaderPERUSER", "MergeTables");
            }
            Assert.Contains("MergeTables is not registered", RunMain("SetLoadBehavior3", "x64", clsId));
        }

        [Fact]
        public void CopyMsiCopiesThePackageOnlyWhenBothFoldersAreGiven()
        {
            string sourceMsiDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            try
            {
                File.WriteAllText(Path.Combine(sourceMsiDir, "excel-ultimate-suite.msi"), "package");
                RunMain("CopyMSI", "UltimateSuite", sourceMsiDir);
                Assert.False(File.Exists("excel-ultimate-suite.msi"));
                string destinationMsiDir = Directory.CreateDirectory(Path.Combine(sourceMsiDir, "destination")).FullName;
                RunMain("CopyMSI", "UltimateSuite", sourceMsiDir, destinationMsiDir);
                Assert.Equal("package", File.ReadAllText(Path.Combine(destinationMsiDir, "excel-ultimate-suite.msi")));
            }
            finally
            {
                Directory.Delete(sourceMsiDir, true);
            }
        }

        [Fact]
        public void AnUnknownAddinNameWritesNoKey()
        {
            Assert.Contains("unknown add-in", RunMain("RegisterIxnenexLoaderPERUSER", "NoSuchAddin", "/opt/merge-tables"));
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Classes")?.GetValue(string.Empty));
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\Excel\Addins")?.GetValue("FriendlyName"));
        }
    }
}
