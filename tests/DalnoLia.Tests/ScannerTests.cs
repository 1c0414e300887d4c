using System.Collections.Generic;
using System.Linq;
using DalnoLia.Utils;
using Microsoft.Win32;
using Xunit;
using static DalnoLia.Utils.Utils;

namespace DalnoLia.Tests
{
    // ScanRegistry itself reads WPF resources, which Mono lacks, so the searches that its
    // launchers run are tested with the arguments the scanner passes.
    public class ScannerTests
    {
        private static RegistryKey Plant(string path, params (string name, string data)[] values)
        {
            Registry.CurrentUser.DeleteSubKeyTree(path, false);
            RegistryKey key = Registry.CurrentUser.CreateSubKey(path);
            foreach (var (name, data) in values) key.SetValue(name, data);
            return key;
        }

        private static List<RegistryGridItem> SearchRunKey(RegistryScanner scanner, RegistryKey key, List<string> skip = null)
        {
            var found = new List<RegistryGridItem>();
            scanner.SearchRecursivePath(key, null, found, skip, "", 1, false, true, -1, -1, false, false, null, true, "", false, RegistryScanner.ScanCategories.escUndefined, null, null, false);
            return found;
        }

        [Fact]
        public void StartupSearchReportsOnlyTheValueWhoseProgramIsMissing()
        {
            RegistryKey run = Plant(@"Software\RrcTests\Run", ("Gone", @"C:\RrcNowhere\gone.exe"), ("Note", "not a path"));
            run.CreateSubKey("Deeper").SetValue("Also", @"C:\RrcNowhere\also.exe");
            var item = Assert.Single(SearchRunKey(new RegistryScanner(), run));
            Assert.Equal("Gone", item.strValueName);
            Assert.Equal(run.Name, item.strRegKeyPath);
            Assert.False(item.bIsKey);
        }

        [Fact]
        public void SkipListAndCancelLeaveValuesUnreported()
        {
            RegistryKey key = Plant(@"Software\RrcTests\Skip", ("Ref", @"HKLM\C:\RrcNowhere\x.exe"));
            Assert.Empty(SearchRunKey(new RegistryScanner(), key, new List<string> { "HKLM", "HKCU" }));
            var scanner = new RegistryScanner();
            scanner.CancelScan();
            Assert.Empty(SearchRunKey(scanner, Plant(@"Software\RrcTests\Cancel", ("Gone", @"C:\RrcNowhere\gone.exe"))));
        }

        [Fact]
        public void MarkWholeFirstKeyReportsTheTopKeyOnce()
        {
            RegistryKey root = Plant(@"Software\RrcTests\TypeLib");
            RegistryKey lib = root.CreateSubKey("{LIB}");
            lib.CreateSubKey(@"1.0\0\win32").SetValue("", @"C:\RrcNowhere\a.tlb");
            lib.CreateSubKey(@"1.0\0\win64").SetValue("", @"C:\RrcNowhere\b.tlb");
            root.CreateSubKey(@"{KNOWN}\1.0\0\win32").SetValue("", @"C:\RrcNowhere\c.tlb");
            var found = new List<RegistryGridItem>();
            new RegistryScanner().SearchRecursivePath(root, null, found, new List<string> { "{KNOWN}" }, "", 5, false, true, -1, -1, false, true, null, true, "", false, RegistryScanner.ScanCategories.escCOM_and_ActiveX_missing_compomnents, null);
            var item = Assert.Single(found);
            Assert.True(item.bIsKey);
            Assert.EndsWith("{LIB}", item.strRegKeyPath, System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
