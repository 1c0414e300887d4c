/*
 * These tests plant registry entries that point at missing paths under the current user's hive or
 * ClassesRoot, then scan them with RegistryScanner and check what is reported. Most tests go
 * through CustomScanner, which resets the settings and ticks only the chosen categories before
 * ScanRegistry runs. The other tests call the recursive search methods directly on a planted key.
 * Plant deletes a key's tree before recreating it, so leftovers from an earlier run don't add
 * hits. The last few tests pin down cancelling, a scan that throws, many values in one key, and
 * reporting a top key only once.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DalnoLia.Settings;
using DalnoLia.Utils;
using Microsoft.Win32;
using Xunit;
using static DalnoLia.Utils.Utils;

namespace DalnoLia.Tests
{
    public class ScannerTests
    {
        /// <summary>
        /// Gives every category in the enum an entry, true only if it was passed, so a call with no
        /// arguments ticks nothing. ScanRegistry needs each entry present: with an emptied
        /// dictionary it throws KeyNotFoundException, as ScanThatThrowsLeavesTheNextScanFree shows.
        /// </summary>
        private static RegistryScanner CustomScanner(params RegistryScanner.ScanCategories[] categories)
        {
            VSSettings.InitSettings();
            // With this on, the planted SOFTWARE\ChangeTracker key is expected to stay unreported,
            // even though it is as empty as RrcEmpty.
            VSSettings.VSSetSettings("Cleaner\\", "Exclude Windows defaults", 1);
            // Mono lists no "C:\" drive: paths on it would count as external and be left out.
            VSSettings.VSSetSettings("Cleaner\\", "Exclude paths from external drives", 0);
            var scanner = new RegistryScanner { scanMode = RegistryScanner.ScanModes.esmCustom };
            foreach (RegistryScanner.ScanCategories c in System.Enum.GetValues(typeof(RegistryScanner.ScanCategories)))
                scanner.dictCustomScanCategories[c] = categories.Contains(c);
            return scanner;
        }

        [Fact]
        public void ScanFindsPlantedEntriesOfThreeCategoriesAndLeavesWhitelistedOnes()
        {
            // Only a value is added here, and the Run key itself is never deleted, so other values
            // already in it survive.
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"))
                run.SetValue("RrcGone", @"C:\RrcNowhere\gone.exe");
            // Two bad values in one key: the key is still one row.
            Plant(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\rrcgone.exe", ("", @"C:\RrcNowhere\rrcgone.exe"), ("Path", @"C:\RrcNowhere"));
            Plant(@"SOFTWARE\RrcEmpty");
            Plant(@"SOFTWARE\ChangeTracker");

            // Three categories are ticked, and each planted entry must come back exactly once
            // under its own category name.
            var found = CustomScanner(RegistryScanner.ScanCategories.escInvalid_Run_at_Windows_Start_up_items, RegistryScanner.ScanCategories.escEmpty_keys, RegistryScanner.ScanCategories.escInvalid_applications_paths).ScanRegistry();

            Assert.Equal("Invalid Run at Windows Start-up items", Assert.Single(found, i => i.strValueName == "RrcGone").strTypeResName);
            Assert.Equal("Empty keys", Assert.Single(found, i => i.Name.EndsWith(@"\RrcEmpty", System.StringComparison.OrdinalIgnoreCase)).strTypeResName);
            // The App Paths key holds two bad values, yet Assert.Single expects exactly one row
            // for it.
            Assert.Equal("Invalid applications paths", Assert.Single(found, i => i.Name.EndsWith(@"\rrcgone.exe", System.StringComparison.OrdinalIgnoreCase)).strTypeResName);
            Assert.DoesNotContain(found, i => i.Name.EndsWith(@"\ChangeTracker", System.StringComparison.OrdinalIgnoreCase));
        }

        [Fact]
        public void CustomScanReportsOnlyTheTickedCategory()
        {
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"))
                run.SetValue("RrcGone", @"C:\RrcNowhere\gone.exe");
            // The Run value above is planted again, but only the uninstaller category is ticked,
            // so it must not appear in the results.
            Plant(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\RrcGoneApp", ("InstallLocation", @"C:\RrcNowhere\app"));

            var found = CustomScanner(RegistryScanner.ScanCategories.escInvalid_Uninstaller_Data).ScanRegistry();

            Assert.Contains(found, i => i.Name.EndsWith(@"\RrcGoneApp", System.StringComparison.OrdinalIgnoreCase));
            // Every item must carry the uninstaller category, so a hit from any other category
            // fails the test.
            Assert.All(found, i => Assert.Equal("Invalid Uninstaller Data", i.strTypeResName));
            // With no category ticked, the scan must find nothing at all.
            Assert.Empty(CustomScanner().ScanRegistry());
        }

        [Fact]
        public void CancelledScanReturnsNothing()
        {
            RegistryScanner scanner = CustomScanner(RegistryScanner.ScanCategories.escEmpty_keys);
            // Starts as a non-null list, so Assert.Null can only pass if ScanRegistry itself
            // returned null.
            List<RegistryGridItem> found = new List<RegistryGridItem>();
            var thread = new Thread(() => found = scanner.ScanRegistry());
            thread.Start();
            // Calls CancelScan again and again until the scan thread ends, so the cancel lands at
            // whatever point the scan has reached.
            while (thread.IsAlive)
            {
                scanner.CancelScan();
                Thread.Sleep(1);
            }
            Assert.Null(found);
        }

        [Fact]
        public void ScanThatThrowsLeavesTheNextScanFree()
        {
            RegistryScanner broken = CustomScanner();
            broken.dictCustomScanCategories.Clear();
            Assert.Throws<KeyNotFoundException>(() => broken.ScanRegistry());
            // If the failed scan left the next one blocked, Join returns false after 30000 ms and
            // the test fails instead of hanging. IsBackground keeps a stuck thread from holding
            // the test process open.
            var next = new Thread(() => CustomScanner().ScanRegistry()) { IsBackground = true };
            next.Start();
            Assert.True(next.Join(30000));
        }

        [Fact]
        public void ContextMenuScanReportsAClassVerbWhoseProgramIsMissing()
        {
            // The command value names a program that does not exist.
            using (RegistryKey command = Registry.ClassesRoot.CreateSubKey(@"CLSID\{RrcCtxVerb}\shell\open\command"))
                command.SetValue("", @"C:\RrcNowhere\ctx.exe");
            var found = CustomScanner(RegistryScanner.ScanCategories.escInvalid_Context_Menu_Commnads).ScanRegistry();
            // The reported key is the verb key shell\open, not its command subkey.
            Assert.Contains(found, i => i.Name.EndsWith(@"\{RrcCtxVerb}\shell\open", System.StringComparison.OrdinalIgnoreCase));
        }

        [Fact]
        public void ContextMenuScanReportsAHandlerOfAMissingComponent()
        {
            // The component's CLSID key is planted with a default value naming a missing DLL, and
            // the handler key below names that CLSID.
            Plant(@"SOFTWARE\Classes\CLSID\{RrcGoneCom}", ("", @"C:\RrcNowhere\gone.dll"));
            Registry.ClassesRoot.CreateSubKey(@"RrcCtxFile\shellex\ContextMenuHandlers\{RrcGoneCom}").Close();
            var found = CustomScanner(RegistryScanner.ScanCategories.escInvalid_Context_Menu_Commnads).ScanRegistry();
            Assert.Contains(found, i => i.Name.EndsWith(@"\RrcCtxFile\shellex\ContextMenuHandlers\{RrcGoneCom}", System.StringComparison.OrdinalIgnoreCase));
        }

        [Fact]
        public void WindowsDefaultsAreKnownUnderATurkishCulture()
        {
            var item = new RegistryGridItem { Name = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Classes\CLSID\{38FE8DFE-B129-452B-A215-119382B89E3D}" };
            System.Globalization.CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("tr-TR");
            try
            {
                Assert.True(WhiteLists.IsInWhitelist(item));
            }
            finally
            {
                // Restores the thread's culture even if the assertion fails, so later tests on the
                // same thread are not run under tr-TR.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        /// <summary>
        /// Passing false to DeleteSubKeyTree means a missing key is not an error. An empty name
        /// sets the key's default value. The returned key stays open for the caller to add subkeys
        /// to.
        /// </summary>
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
            // As the startup tests show, these arguments report a value whose data names a missing
            // file and skip data that is not a path. They also leave out values in subkeys and any
            // value whose data holds an entry from skip.
            scanner.SearchRecursivePath(key, null, found, skip, "", 1, false, true, -1, -1, false, false, null, true, "", false, RegistryScanner.ScanCategories.escUndefined, null, null, false);
            return found;
        }

        [Fact]
        public void StartupSearchReportsOnlyTheValueWhoseProgramIsMissing()
        {
            RegistryKey run = Plant(@"Software\RrcTests\Run", ("Gone", @"C:\RrcNowhere\gone.exe"), ("Note", "not a path"));
            run.CreateSubKey("Deeper").SetValue("Also", @"C:\RrcNowhere\also.exe");
            // Only Gone is reported: Note is not a path, and Also sits in the subkey Deeper.
            var item = Assert.Single(SearchRunKey(new RegistryScanner(), run));
            Assert.Equal("Gone", item.strValueName);
            // The item points at the key holding the value, with bIsKey false, so it stands for
            // that value rather than the key.
            Assert.Equal(run.Name, item.strRegKeyPath);
            Assert.False(item.bIsKey);
        }

        [Fact]
        public void SkipListAndCancelLeaveValuesUnreported()
        {
            RegistryKey key = Plant(@"Software\RrcTests\Skip", ("Ref", @"HKLM\C:\RrcNowhere\x.exe"));
            // The data ends in a missing program, but with HKLM in the skip list it must go
            // unreported.
            Assert.Empty(SearchRunKey(new RegistryScanner(), key, new List<string> { "HKLM", "HKCU" }));
            var scanner = new RegistryScanner();
            // The cancel is requested before the search starts, and the search still has to honour
            // it and report nothing.
            scanner.CancelScan();
            Assert.Empty(SearchRunKey(scanner, Plant(@"Software\RrcTests\Cancel", ("Gone", @"C:\RrcNowhere\gone.exe"))));
        }

        [Fact]
        public void StringSearchOfAKeyWithManyValuesKeepsEveryHit()
        {
            RegistryKey key = Plant(@"Software\RrcTests\Many");
            // 8000 values all match, and every one must come back, so no hit may be lost in a key
            // this large.
            for (int i = 0; i < 8000; i++) key.SetValue("v" + i, "rrcneedle");
            var found = new List<RegistryGridItem>();
            new RegistryScanner().SearchRecursiveForString(key, "rrcneedle", found);
            Assert.Equal(8000, found.Count);
        }

        [Fact]
        public void MarkWholeFirstKeyGoesOnAfterAHitInTheFirstChild()
        {
            RegistryKey root = Plant(@"Software\RrcTests\Ext");
            root.CreateSubKey("A").SetValue("Clsid", "{RrcGone}");
            root.CreateSubKey("B").SetValue("Clsid", "{RrcGone}");
            var found = new List<RegistryGridItem>();
            // Both A and B hold the searched CLSID, and both are expected, so a hit in the first
            // child does not end the search.
            new RegistryScanner().SearchRecursiveAndMarkWholeFirstKey(root, found, new List<string> { "{RrcGone}" });
            Assert.Equal(2, found.Count);
        }

        [Fact]
        public void MarkWholeFirstKeyReportsTheTopKeyOnce()
        {
            RegistryKey root = Plant(@"Software\RrcTests\TypeLib");
            RegistryKey lib = root.CreateSubKey("{LIB}");
            lib.CreateSubKey(@"1.0\0\win32").SetValue("", @"C:\RrcNowhere\a.tlb");
            lib.CreateSubKey(@"1.0\0\win64").SetValue("", @"C:\RrcNowhere\b.tlb");
            // This library has a missing file too, but {KNOWN} is in the skip list below, so it
            // must not be reported.
            root.CreateSubKey(@"{KNOWN}\1.0\0\win32").SetValue("", @"C:\RrcNowhere\c.tlb");
            var found = new List<RegistryGridItem>();
            // {LIB} has two missing files at depth four, yet a single key item for {LIB} is
            // expected rather than one item per file.
            new RegistryScanner().SearchRecursivePath(root, null, found, new List<string> { "{KNOWN}" }, "", 5, false, true, -1, -1, false, true, null, true, "", false, RegistryScanner.ScanCategories.escCOM_and_ActiveX_missing_compomnents, null);
            var item = Assert.Single(found);
            Assert.True(item.bIsKey);
            Assert.EndsWith("{LIB}", item.strRegKeyPath, System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
