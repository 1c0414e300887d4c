/*
 * Launches the registry scan categories on threads and walks registry keys for values that name
 * missing files or folders. Each launcher builds a list of jobs, one per key or user hive, and
 * StartThreads starts a thread for each job and returns them so the caller can wait on them. A job
 * collects raw hits into its own local list through SearchRecursivePath or another search, then
 * hands them to FillItems, which labels them and appends them under a lock to the listItems shared
 * by all threads. Every search stops early once bCancelScan is set. In the COM thread, the CLSID
 * search fills listCLSIDs and listTypeLibs before the scans that look for references to them.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Win32;
using DalnoLia.Settings;
using static DalnoLia.Utils.Utils;

namespace DalnoLia.Utils
{
    /// <summary>
    /// The category launchers that ScanRegistry calls, each returning its started threads, and the
    /// searches they and the other scanner parts run.
    /// </summary>
    public partial class RegistryScanner
    {
        /// <summary>
        /// Read under HKEY_LOCAL_MACHINE and HKEY_CURRENT_USER by ScanInvalidUninstallerData; the
        /// 32-bit view is read from the WOW6432Node path instead.
        /// </summary>
        private const string UNINSTALL_KEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>The users whose hives the launchers read beside HKEY_CURRENT_USER.</summary>
        private IEnumerable<string> UsersToScan() => bScanForAllUsers && listUsersSids != null ? listUsersSids : new List<string>();

        /// <summary>
        /// Each job gets its own new thread, started at once, so all the jobs of a category run
        /// side by side; the returned list is what a caller joins to know when the category is
        /// done. The threads are left as foreground threads, so they keep the process alive until
        /// they end.
        /// </summary>
        private static List<Thread> StartThreads(IEnumerable<Action> jobs)
        {
            List<Thread> listThreads = new List<Thread>();
            foreach (Action job in jobs)
            {
                listThreads.Add(new Thread(new ThreadStart(job)));
                listThreads[listThreads.Count - 1].Start();
            }
            return listThreads;
        }

        /// <summary>
        /// Searches keyPath under hive with SearchRecursivePath and labels the hits with the
        /// given resources.
        /// </summary>
        private void ScanKeyForPaths(RegistryKey hive, string keyPath, int nDepth, bool bCheckValueNames, bool bCheckValueData, List<RegistryGridItem> listItems, string strTypeResName, string strDescriptionResName)
        {
            // Each job fills a private scanItems list, so no lock is needed while searching; only
            // FillItems touches the shared listItems.
            List<RegistryGridItem> scanItems = new();
            // A key that cannot be opened is harmless here, because SearchRecursivePath returns at
            // once on a null root. The top call passes a null regRootKey and bMarkWholeFirstKey
            // false, so every hit becomes its own value item.
            SearchRecursivePath(hive.VSOpenKey(keyPath, false, true), null, scanItems, null, "", nDepth, bCheckValueNames, bCheckValueData, -1, -1, false, false, null, true, "", false, ScanCategories.escUndefined, null, null);
            FillItems(scanItems, listItems, strTypeResName, strDescriptionResName);
        }

        /// <summary>
        /// First finds the CLSIDs whose files are missing (listCLSIDs, listCLSIDsx86 and
        /// listTypeLibs are filled on the way); their items reach listItems only with
        /// bAddToList.
        /// </summary>
        private void SearchCOM_and_ActiveX(List<RegistryGridItem> listItems, bool bAddToList)
        {
            // One shared list of CLSID subkey names is handed to all six scans.
            List<string> paths = Locator.PathsToCheck;
            ScanLocalMachineWow64ClassesClsids(paths, bAddToList, listItems);
            ScanLocalMachineClassesWow64Clsids(paths, bAddToList, listItems);
            ScanLocalMachineClsids(paths, bAddToList, listItems);
            ScanCurrentUserWow64ClassesClsids(paths, bAddToList, listItems);
            ScanCurrentUserClassesWow64Clsids(paths, bAddToList, listItems);
            ScanCurrentUserClsids(paths, bAddToList, listItems);
        }

        /// <summary>
        /// One thread: the CLSID search, then the scans that look for references to the CLSIDs
        /// and type libraries it found missing.
        /// </summary>
        private List<Thread> ScanCOM_and_ActiveX(List<RegistryGridItem> listItems) => StartThreads(new Action[] { () =>
        {
            // This call must come first: it fills listCLSIDs, listCLSIDsx86 and listTypeLibs,
            // which the following scans read, so they run in sequence on one thread rather than on
            // threads of their own.
            SearchCOM_and_ActiveX(listItems, true);
            ScanForInvalidTypeLibs(listItems);
            ScanForInvalidCLSIDs(listItems);
            ScanShellExtensions(listItems);
            ScanInternetExplorerExtensions(listItems);
            SearchForNonListedToolbars(listItems);
            SearchForMissingToolbars(listItems);
            SearchForMissingInternetExplorerToolbars(listItems);
            SearchForMissingInternetExplorerToolbars_x86(listItems);
        } });

        private List<Thread> ScanEmptyKeysThreads(List<RegistryGridItem> listItems)
        {
            // Four fixed jobs, one per hive and view, give four threads before any extra users are
            // added.
            List<Action> jobs = new List<Action> { () => ScanCurrentUserEmptyKeys(listItems), () => ScanCurrentUserWow64EmptyKeys(listItems),
                () => ScanLocalMachineEmptyKeys(listItems), () => ScanLocalMachineWow64EmptyKeys(listItems) };
            // Each lambda captures its own sid, since a foreach variable is a fresh variable on
            // each pass; two threads are added per user.
            foreach (string sid in UsersToScan())
            {
                jobs.Add(() => ScanUserEmptyKeys(sid, listItems));
                jobs.Add(() => ScanUserWow64EmptyKeys(sid, listItems));
            }
            return StartThreads(jobs);
        }

        private List<Thread> ScanInvalidAppPaths(List<RegistryGridItem> listItems)
        {
            // appPathKeys[1] is also the key the fixed HKEY_LOCAL_MACHINE job below searches.
            string[] appPathKeys = { @"SOFTWARE\Classes\Applications", @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths" };
            string[] entryKeys = { @"SOFTWARE\Microsoft\Windows\HTML Help", @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts", @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers" };
            // Registry references ("HKLM\...") in these keys are no file paths.
            Dictionary<string, List<string>> invalidPathKeys = new Dictionary<string, List<string>> {
                { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer\Run", null },
                { @"SOFTWARE\Microsoft\.NETFramework", new List<string> { "HKLM", "HKCU" } },
                { @"SOFTWARE\Microsoft\VisualStudio", new List<string> { "HKLM", "HKCU" } } };

            // Thread count for this category: 4 fixed jobs, 2 app path keys, 3 entry keys and 2
            // jobs for each of the 3 invalid path keys give 15; each extra user adds 2 + 3 + 3 =
            // 8, so two users make 31 threads.
            List<Action> jobs = new List<Action> { () => ScanApplications(listItems), () => ScanHtmlHelp(listItems), () => ScanFontsAndLayers(listItems), () =>
            {
                List<RegistryGridItem> scanItems = new();
                SearchAppPaths(Registry.LocalMachine.VSOpenKey(appPathKeys[1], false, true), scanItems);
                FillListItems(scanItems, listItems);
            } };
            foreach (string keyPath in appPathKeys)
                jobs.Add(() => ScanCurrentUserAppPaths(keyPath, listItems));
            foreach (string keyPath in entryKeys)
                jobs.Add(() => ScanCurrentUserKeyEntries(keyPath, listItems));
            foreach (KeyValuePair<string, List<string>> key in invalidPathKeys)
            {
                // key.Value is null for the Run policy key and the list of registry prefixes for
                // the others; the same pair goes to the HKEY_LOCAL_MACHINE and HKEY_CURRENT_USER
                // jobs.
                jobs.Add(() => ScanLocalMachineInvalidAppPaths(key.Key, key.Value, listItems));
                jobs.Add(() => ScanCurrentUserInvalidAppPaths(key.Key, key.Value, listItems));
            }
            foreach (string sid in UsersToScan())
            {
                foreach (string keyPath in appPathKeys)
                    jobs.Add(() => ScanUserAppPaths(sid, keyPath, listItems));
                foreach (string keyPath in entryKeys)
                    jobs.Add(() => ScanUserKeyEntries(sid, keyPath, listItems));
                foreach (KeyValuePair<string, List<string>> key in invalidPathKeys)
                    jobs.Add(() => ScanUserInvalidAppPaths(sid, key.Key, key.Value, listItems));
            }
            return StartThreads(jobs);
        }

        private List<Thread> ScanInvalidWindowsStartup(List<RegistryGridItem> listItems)
        {
            List<Action> jobs = new List<Action>();
            // One thread per hive; each lambda captures its own hive value.
            foreach (RegistryKey hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
                jobs.Add(() =>
                {
                    List<RegistryGridItem> scanItems = new();
                    // Depth 1 with only value data checked: each Run key's own values are tested
                    // as program paths and its subkeys are not entered.
                    foreach (string runKeyPath in startupRunKeyPaths)
                        SearchRecursivePath(hive.VSOpenKey(runKeyPath, false, true), null, scanItems, null, "", 1, false, true, -1, -1, false, false, null, true, "", false, ScanCategories.escUndefined, null, null, false);
                    FillStartupListItems(scanItems, listItems);
                });
            foreach (string sid in UsersToScan())
            {
                jobs.Add(() => ScanUserRunKeys(sid, listItems));
                jobs.Add(() => ScanUserClassesRunKeys(sid, listItems));
            }
            return StartThreads(jobs);
        }

        /// <summary>Program paths that Windows keeps in its caches (MUI names, compatibility store) as value names.</summary>
        private List<Thread> ScanInvalidCacheEntries(List<RegistryGridItem> listItems) => StartThreads(new Action[] { () =>
        {
            // Both keys store program paths as value names, so only names are checked, at depth 1.
            foreach (string keyPath in new[] { @"SOFTWARE\Classes\Local Settings\Software\Microsoft\Windows\Shell\MuiCache", @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Compatibility Assistant\Store" })
                ScanKeyForPaths(Registry.CurrentUser, keyPath, 1, true, false, listItems, "Invalid Cache entries", "Cached data about programs that no longer exist.");
        } });

        /// <summary>Sound scheme and cursor settings that name missing files.</summary>
        private List<Thread> ScanInvalidSystemSettingsItems(List<RegistryGridItem> listItems) => StartThreads(new Action[] { () =>
        {
            // Sound schemes nest events under applications, so the whole tree is walked (-1); the
            // cursor key keeps its files as data of its own values (1).
            ScanKeyForPaths(Registry.CurrentUser, @"AppEvents\Schemes\Apps", -1, false, true, listItems, "Invalid System settings items", "System settings that refer to missing files.");
            ScanKeyForPaths(Registry.CurrentUser, @"Control Panel\Cursors", 1, false, true, listItems, "Invalid System settings items", "System settings that refer to missing files.");
        } });

        /// <summary>Class keys of file extensions that hold nothing.</summary>
        private List<Thread> ScanInvalidClassKeyItems(List<RegistryGridItem> listItems) => StartThreads(new Action[] { () =>
        {
            List<RegistryGridItem> scanItems = new();
            // Only HKEY_CURRENT_USER\SOFTWARE\Classes is searched, in one thread.
            SearchForEmptyFileExtensions(Registry.CurrentUser.VSOpenKey(@"SOFTWARE\Classes", false, true), scanItems);
            FillItems(scanItems, listItems, "Invalid Class keys items", "Class keys that are empty or not used.");
        } });

        /// <summary>Uninstall entries whose files or folders are missing.</summary>
        private List<Thread> ScanInvalidUninstallerData(List<RegistryGridItem> listItems)
        {
            List<Action> jobs = new List<Action>();
            // All three keys are opened on the calling thread before any job starts; each job then
            // searches just the key it captured.
            foreach (RegistryKey key in new[] { Registry.LocalMachine.VSOpenKey(UNINSTALL_KEY, false, true), Registry.LocalMachine.VSOpenKey(@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall", false, true), Registry.CurrentUser.VSOpenKey(UNINSTALL_KEY, false, true) })
                jobs.Add(() =>
                {
                    List<RegistryGridItem> scanItems = new();
                    SearchMsiPaths(key, scanItems);
                    FillItems(scanItems, listItems, "Invalid Uninstaller Data", "Uninstall entries of programs whose files are missing.");
                });
            return StartThreads(jobs);
        }

        /// <summary>
        /// Reports the values of root, and of its subkeys nDepth levels down (-1: all; 1: root
        /// alone), whose name (bCheckValueNames) or string data (bCheckValueData) is a path that
        /// IsInvalidPath flags. Subkeys named in listToSkip (in any case, as registry names go) are passed over, and so are values
        /// starting with one of its entries. With bMarkWholeFirstKey the direct child of the first
        /// root holding the hit is reported once as a whole key, else each value on its own.
        /// </summary>
        public void SearchRecursivePath(RegistryKey root, RegistryKey regRootKey, List<RegistryGridItem> arResults, List<string> listToSkip, string strKeyName, int nDepth,
            bool bCheckValueNames, bool bCheckValueData, int nSubKeyStartIndex, int nSubKeyEndIndex, bool bMajorThread, bool bMarkWholeFirstKey,
            List<string> listAddedKeys, bool bFirstCall, string strCurrKey, bool bIs32bits, ScanCategories category,
            List<string> arKeysToIgnore = null, List<string> listFound = null, bool bDoNotRecurse = false)
        {
            // A key that failed to open comes in as null and adds nothing, both for the first call
            // and for each subkey.
            if (root == null || bCancelScan)
                return;

            foreach (string strValueName in root.GetValueNames())
            {
                if (bCancelScan)
                    return;

                string strPath = "";
                // The && chain stops early: a name is tested only with bCheckValueNames, when no
                // skip prefix matches and IsValidPath accepts it. IsInvalidPath also writes the
                // bLastPathFound field on each test.
                bool bFound = bCheckValueNames && !IsSkipped(strValueName, listToSkip) && IsValidPath(strValueName) && IsInvalidPath(strValueName, out strPath, listLogicalDrives, out bLastPathFound);
                // Data is read only when the name gave no hit. DoNotExpandEnvironmentNames keeps
                // "%SystemRoot%\x.dll" unexpanded, and the pattern match drops non-string data
                // such as DWORDs and multi-strings (string[]). Skip prefixes are matched on the
                // raw data, the path check on the data after stripInvalidCharsFromRegistryStr.
                if (!bFound && bCheckValueData && root.GetValue(strValueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames) is string strValue && !IsSkipped(strValue, listToSkip))
                    bFound = IsInvalidPath(stripInvalidCharsFromRegistryStr(strValue), out strPath, listLogicalDrives, out bLastPathFound);
                if (!bFound)
                    continue;

                // regRootKey is null in the top call, so hits among the first root's own values
                // are reported as single values even in whole-key mode. Below it, regRootKey is
                // the first root's direct child: a hit in A\B\C with A as first root reports A\B
                // as a whole key.
                if (bMarkWholeFirstKey && regRootKey != null)
                {
                    // The return ends this key's walk, both its remaining values and its subkeys;
                    // a sibling that hits later finds the item and returns here too, so A\B
                    // appears once.
                    if (arResults.Exists(x => x.strRegKeyPath == regRootKey.Name))
                        return;
                    RegistryGridItem keyItem = new RegistryGridItem { strRegKeyPath = regRootKey.Name, strOnlyPath = strPath, Value = strPath, bIsKey = true };
                    AddWholeKey(regRootKey, keyItem);
                    arResults.Add(keyItem);
                    // After the first hit the key is already reported whole, so nothing under this
                    // key is examined further.
                    return;
                }
                // Value mode: one item per bad value, with the flagged path kept in strOnlyPath.
                RegistryGridItem item = new RegistryGridItem { strRegKeyPath = root.Name, strValueName = strValueName };
                item.FormatAndSaveValueData(root);
                item.strOnlyPath = strPath;
                arResults.Add(item);
            }

            // Depth 1 ends after the values; with nDepth 2 the children are called with 1 and read
            // only their own values, while -1 is passed down unchanged and reaches every level.
            if (nDepth == 1 || bDoNotRecurse)
                return;
            foreach (string strSubKey in VSGetSubKeyNames(root))
            {
                if (bCancelScan)
                    return;
                // Subkeys are skipped only by an exact name match, ignoring case, whereas values
                // are skipped by prefix in IsSkipped.
                if (listToSkip != null && listToSkip.Exists(s => string.Equals(s, strSubKey, StringComparison.OrdinalIgnoreCase)))
                    continue;
                RegistryKey subKey = VSOpenKey(root, strSubKey, false, true);
                // bFirstCall is true only in the top call, so each direct child becomes regRootKey
                // and is handed unchanged to all its descendants; the sub-key range indexes and
                // bMajorThread are reset for the nested calls.
                SearchRecursivePath(subKey, bFirstCall ? subKey : regRootKey, arResults, listToSkip, strSubKey, nDepth < 0 ? -1 : nDepth - 1, bCheckValueNames, bCheckValueData,
                    -1, -1, false, bMarkWholeFirstKey, listAddedKeys, false, strCurrKey, bIs32bits, category, arKeysToIgnore, listFound);
            }
        }

        /// <summary>
        /// Prefix match that ignores case; a null list skips nothing. For example, a "C:\Windows"
        /// entry skips "c:\windows\notepad.exe".
        /// </summary>
        private static bool IsSkipped(string str, List<string> listToSkip) =>
            listToSkip != null && listToSkip.Exists(s => str.StartsWith(s, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Reports each value of root and of its subkeys (nDepth as in SearchRecursivePath) whose
        /// name or string data equals an entry of listToSearchFor.
        /// </summary>
        public void SearchValuesInListRecursive(RegistryKey root, List<RegistryGridItem> arResults, List<string> listToSearchFor, int nDepth)
        {
            // The cancel flag is checked only on entry to each key, so a key already being read
            // finishes its values.
            if (root == null || bCancelScan)
                return;
            foreach (string strValueName in root.GetValueNames())
            {
                // List.Contains compares with ordinal, case-sensitive equality, and data is read
                // with environment names expanded, so only an exact match of the expanded string
                // counts.
                if (listToSearchFor.Contains(strValueName) || root.GetValue(strValueName) is string strData && listToSearchFor.Contains(strData))
                {
                    RegistryGridItem item = new RegistryGridItem { strRegKeyPath = root.Name, strValueName = strValueName };
                    item.FormatAndSaveValueData(root);
                    arResults.Add(item);
                }
            }
            // Same depth rule as SearchRecursivePath: 1 stops at root, -1 walks everything.
            if (nDepth == 1)
                return;
            foreach (string strSubKey in VSGetSubKeyNames(root))
                SearchValuesInListRecursive(VSOpenKey(root, strSubKey, false, true), arResults, listToSearchFor, nDepth < 0 ? -1 : nDepth - 1);
        }

        /// <summary>
        /// Installer folders (value names) under the Folders sections, and the data of the
        /// product entries under Installer\Products of HKEY_CLASSES_ROOT.
        /// </summary>
        public void SearchRecursiveForInstallerEntriesMissingFile(List<RegistryGridItem> arResults, int iInstallerType, RegistryKey root, string strRootName)
        {
            // The Win32 installer type searches the data of all values at any depth below
            // Installer\Products; any other type checks only the value names of root itself, at
            // depth 1.
            if (iInstallerType == (int)RegistryGridItem.InstallerTypes.eitWin32)
                SearchRecursivePath(VSOpenKey(root, @"Installer\Products", false, true), null, arResults, null, "", -1, false, true, -1, -1, false, false, null, true, "", false, ScanCategories.escInvalid_MSI_paths, null, null);
            else
                SearchRecursivePath(root, null, arResults, null, "", 1, true, false, -1, -1, false, false, null, true, "", false, ScanCategories.escInvalid_MSI_paths, null, null);
        }

        /// <summary>
        /// Walks root for keys with "MRU" in their name and reports their values that name
        /// missing files.
        /// </summary>
        public void SearchRecursiveForOpenFileHistory(RegistryKey root, string strPath, string strRootName, List<RegistryGridItem> arResults)
        {
            // Only keys whose names contain MRU are searched for paths; every other key is
            // descended until one is found.
            if (root == null || bCancelScan)
                return;
            foreach (string strSubKey in VSGetSubKeyNames(root))
            {
                RegistryKey subKey = VSOpenKey(root, strSubKey, false, true);
                // The name match ignores case, so "OpenSaveMRU" and "LastVisitedPidlMRU" both
                // qualify; such a key is searched by data to full depth, which also covers any MRU
                // keys below it.
                if (strSubKey.IndexOf("MRU", StringComparison.OrdinalIgnoreCase) >= 0)
                    SearchRecursivePath(subKey, null, arResults, null, "", -1, false, true, -1, -1, false, false, null, true, "", false, ScanCategories.escMost_Recently_used_and_history_lists, null, null);
                else
                    SearchRecursiveForOpenFileHistory(subKey, strPath + "\\" + strSubKey, strRootName, arResults);
            }
        }

        /// <summary>
        /// These wrappers forward only root and arResults; their path and root-name arguments are
        /// not passed on.
        /// </summary>
        public void SearchRecursiveForUnusedFileTypes(RegistryKey root, string strPath, List<RegistryGridItem> arResults) => SearchUnusedFileExtAndMarkWholeKey(root, arResults);
        public void SearchRecursiveForUnusedFileTypesMIME(RegistryKey root, string strPath, List<RegistryGridItem> arResults) => SearchForInvalidFileExtByCLSID(root, arResults);
        public void SearchRecursiveForInvalidFirewallPaths(RegistryKey root, string strPath, string strRootName, List<RegistryGridItem> arResults) => SearchInvalidFirewallRules(root, arResults);
        public void SearchRecursiveForInvalidServiceEntries(RegistryKey root, string strPath, string strRootName, List<RegistryGridItem> arResults) => SearchInvalidWindowsServices(root, arResults);
        public void SearchRecursiveForInvalidContextMenuCLSIDEntries(RegistryKey root, string strPath, string strRootName, List<RegistryGridItem> arResults) => SearchInvalidContextMenuCmds(root, arResults);
        /// <summary>
        /// listCLSIDs is the list that SearchCOM_and_ActiveX fills.
        /// </summary>
        public void SearchRecursiveForInvalidContextMenuPathEntries(RegistryKey root, string strSubItems, string strPath, string strRootName, List<RegistryGridItem> arResults) =>
            SearchInvalidContextMenuCmdsByCLSID(root, arResults, strSubItems, listCLSIDs);

        /// <summary>
        /// MSI paths are checked with the same search as the App Paths key.
        /// </summary>
        public void SearchMsiPaths(RegistryKey root, List<RegistryGridItem> arResults) => SearchAppPaths(root, arResults);
        public void SearchForUnusedFileExtensions(RegistryKey root, string[] arrCommonUninstallKeyValues, List<RegistryGridItem> arResults) => SearchUnusedFileExtAndMarkWholeKey(root, arResults);
        public void SearchForUnusedFileExtensions_CLASSES_ROOT(RegistryKey root, string[] arrCommonUninstallKeyValues, List<RegistryGridItem> arResults) => SearchForEmptyFileExtensions(root, arResults);
        /// <summary>Authorized applications lists: the value names are the program paths.</summary>
        public void SearchInvalidFirewallItems(RegistryKey root, List<RegistryGridItem> arResults) =>
            SearchRecursivePath(root, null, arResults, null, "", 1, true, false, -1, -1, false, false, null, true, "", false, ScanCategories.escInvalid_Firewall_Rules, null, null);
        /// <summary>
        /// Starts the MRU walk at root with an empty path and root name.
        /// </summary>
        public void SearchRegistryForMostRecentlyUsedList(RegistryKey root, List<RegistryGridItem> arResults) => SearchRecursiveForOpenFileHistory(root, "", "", arResults);
    }
}
