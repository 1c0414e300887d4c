/*
 * Finds registry entries to list for cleaning, either through category scans chosen by a scan mode
 * or custom flags, or through a term search in forced mode. ScanRegistry holds a shared mutex,
 * reloads settings, the exclude list and optionally other users' hives, then calls one launcher
 * per enabled category. Most launchers start worker threads and return them. Each worker gathers
 * raw hits in its own list and hands them to a Finish or Fill method, which labels them from
 * application resources, drops excluded or whitelisted ones and appends the rest to one shared
 * output list. ScanRegistry joins every returned thread before releasing the mutex, and a set
 * cancel flag makes it return null.
 */
using Microsoft.Win32;
using DalnoLia.Settings;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using static DalnoLia.Utils.Utils;
using static DalnoLia.Utils.WhiteLists;
namespace DalnoLia.Utils
{
    public partial class RegistryScanner
    {
        /// <summary>
        /// Category keys for dictCustomScanCategories. In custom mode ScanRegistry reads that
        /// dictionary through the indexer, so every category it tests must have an entry, or a
        /// KeyNotFoundException is thrown out of ScanRegistry. Those categories are COM, MSI paths,
        /// file extensions, empty keys, application paths, start-up, firewall, recent lists, both
        /// shared-DLL kinds, include list, invalid cache entries, context menus, services, system
        /// settings, class keys and uninstaller data. Values jump from 21 to 98, 100 and 101, and
        /// NUM_CATEGORIES is 102, one above the highest member.
        /// </summary>
        public enum ScanCategories
        {
            escUndefined = 0,
            escBackup = 1,
            escCOM_and_ActiveX_missing_compomnents = 2,
            escInvalid_Uninstaller_Data = 3,
            escInvalid_MSI_paths = 4,
            escUnused_file_extensions = 5,
            escInvalid_applications_paths = 6,
            escCache_entries = 7,
            escHistory_and_MRU_lists = 8,
            escInvalid_Cache_entries = 9,
            escInvalid_Context_Menu_Commnads = 10,
            escInvalid_Windows_Services = 11,
            escInvalid_Run_at_Windows_Start_up_items = 12,
            escInvalid_Firewall_Rules = 13,
            escInvalid_System_settings_items = 14,
            escInvalid_Class_keys_items = 15,
            escMost_Recently_used_and_history_lists = 16,
            escMissing_Shared_Dlls = 17,
            escNot_Used_Shared_Dlls = 18,
            escEmpty_keys = 19,
            escObsolete_Microsoft_VC_Redistributables = 20,
            escInvalid_HotFix_Entries = 21,
            escForced = 98,
            escIncludeList = 100,
            escWhiteListed = 101,
            NUM_CATEGORIES = 102
        }
        public enum SearchMode
        {
            smKeyName = 0,
            smValueName = 1,
            smStringData = 2
        }
        /// <summary>
        /// Ordered scan depth. ScanRegistry compares against these numbers with &gt;=, so the order
        /// matters: esmSafe 0 &lt; esmModerate 1 &lt; esmAdvanced 2. esmForced 3 takes its own
        /// branch before any of those comparisons. esmCustom is -1, below every preset, so it
        /// meets no &gt;= test and custom scans read only their category flags.
        /// </summary>
        public enum ScanModes
        {
            esmSafe = 0,
            esmModerate = 1,
            esmAdvanced = 2,
            esmForced = 3,
            esmCustom = -1
        }

        /// <summary>
        /// Search settings for forced mode. ScanForced passes the term and the five check and match
        /// flags unchanged to SearchRecursiveForString. strScanInPath is read only when
        /// bScanEntireRegistry is false; Utils helpers then split it into a root key and the
        /// remaining path. The defaults search HKEY_CURRENT_USER with an empty term.
        /// </summary>
        public class ForceScanParams
        {
            public bool bScanEntireRegistry = false;
            public string strScanInPath = "HKEY_CURRENT_USER";
            public string strSearchTerm = "";
            public bool bCheckKeyName = true;
            public bool bCheckValueName = true;
            public bool bCheckValueData = true;
            public bool bMatchCase = false;
            public bool bMatchWholeString = false;


        }

        /// <summary>
        /// Read by ScanRegistry to pick launchers and by ScanContextMenu for its custom-mode COM
        /// check; esmForced skips every category scan and runs only the term search.
        /// </summary>
        public ScanModes scanMode = ScanModes.esmSafe;
        /// <summary>
        /// Per-category switches, read only when scanMode is esmCustom: each test checks the mode
        /// first and short-circuits, so in other modes the dictionary may be empty.
        /// </summary>
        public Dictionary<ScanCategories, bool> dictCustomScanCategories = new Dictionary<ScanCategories, bool>();
        /// <summary>
        /// When true, ScanRegistry loads other users' hives and fills listUsersSids, and the
        /// file-extension, recent-list and context-menu launchers start extra threads for the
        /// all-users case.
        /// </summary>
        public bool bScanForAllUsers = false;
        public ForceScanParams objForceScanParams = new ForceScanParams();
        /// <summary>
        /// Set by CancelScan and cleared at the start of ScanRegistry. Each Finish or Fill method
        /// checks it once before processing its batch. ScanRegistry checks it after joining all
        /// threads to choose between the result list and null.
        /// </summary>
        private bool bCancelScan = false;
        /// <summary>
        /// Null until the first ScanRegistry call loads it; from then on the worker threads and the
        /// include-list pass all read it through IsItemInList at the same time.
        /// </summary>
        public List<RegistryGridItem> listExcludeList = null;
        /// <summary>
        /// Cleared at the start of every ScanRegistry call, together with the two lists that
        /// follow, so an earlier scan's contents do not carry into the next one.
        /// </summary>
        public List<string> listCLSIDs = new List<string>();
        public List<string> listCLSIDsx86 = new List<string>();
        public List<string> listTypeLibs = new List<string>();
        /// <summary>
        /// Null before the first scan and reset to an empty list at each scan start. In an
        /// all-users scan it is replaced by the result of VSLoadAllUserHives; UnloadHives reads it.
        /// </summary>
        public List<string> listLoadedHives = null;
        /// <summary>
        /// Subkey names of the ProfileList key, minus the current user's SID. Assigned only in an
        /// all-users scan and iterated by ScanUnusedFiletypes in that case, so it must not be read
        /// before that assignment.
        /// </summary>
        public List<string> listUsersSids;
        private bool bHiveSearchCancelled = false;
        /// <summary>
        /// Taken from the "Exclude paths from external drives" setting at every scan; when on,
        /// listLogicalDrives is rebuilt from the drives present at that moment.
        /// </summary>
        private bool bExcludeExternalDrives = false;
        /// <summary>
        /// Taken from the "Exclude Windows defaults" setting at every scan. Every Finish and Fill
        /// method, and the include-list pass, call IsInWhitelist only when this is true, and they
        /// then drop a whitelisted item.
        /// </summary>
        private bool bExcludeWindowsDefaults = false;
        private HashSet<string> setProcessedPaths;
        private bool bLastPathFound = false;
        /// <summary>
        /// Only raises the flag; running threads are not interrupted. ScanRegistry still waits for
        /// all of them, and any Finish or Fill method that starts its batch after this adds
        /// nothing. The scan then returns null.
        /// </summary>
        public void CancelScan()
        {
            bCancelScan = true;
            bStopWork = true;
        }
        /// <summary>
        /// Runs one full scan and returns the items found, or null if CancelScan was called during
        /// the scan. The steps must stay in this order: take the mutex, reset state, read settings
        /// and lists, optionally load hives, launch the category scans, join every thread,
        /// optionally unload hives, release the mutex. bKeepHivesLoaded matters only in an
        /// all-users scan.
        /// </summary>
        public List<RegistryGridItem> ScanRegistry(bool bKeepHivesLoaded = true)
        {
            // Serialises scans through a mutex shared via VSSettings; any exception from WaitOne
            // is swallowed and the scan goes ahead anyway.
            try
            {
                VSSettings.mutexRegScanner.WaitOne();
            }
            catch
            {
            }
            try
            {
                listCLSIDs.Clear();
                listCLSIDsx86.Clear();
                listTypeLibs.Clear();
                // Reset so that a cancel left over from a previous scan does not abort this one;
                // CancelScan is the only other writer of this flag.
                bCancelScan = false;
                bStopWork = false;
                // Reset for each run so no state from the last scan carries over into this one.
                bQuickScanChecked = false;
                bHiveSearchCancelled = false;
                long lVal;
                // The setting is read as a number: 1 turns the exclusion on, and any other value,
                // including other non-zero ones, turns it off.
                VSSettings.VSGetSettings("Cleaner\\", "Exclude paths from external drives", out lVal, VSSettings.DEF_EXCLUDE_EXTERNAL_DRIVES);
                if (lVal == 1)
                {
                    bExcludeExternalDrives = true;
                }
                else
                {
                    bExcludeExternalDrives = false;
                }
                if (bExcludeExternalDrives)
                {
                    // Rebuilt from the drives present now, one root name per drive such as "C:\". When
                    // the setting is off the list is left unchanged from whatever set it before.
                    listLogicalDrives = new List<string>();
                    System.IO.DriveInfo[] drives = System.IO.DriveInfo.GetDrives();
                    foreach (System.IO.DriveInfo drive in drives)
                    {
                        listLogicalDrives.Add(drive.Name);
                    }
                }

                // The same rule applies: only the value 1 turns the whitelist filtering on.
                VSSettings.VSGetSettings("Cleaner\\", "Exclude Windows defaults", out lVal, VSSettings.DEF_EXCLUDE_WINDOWS_DEFAULTS);
                if (lVal == 1)
                {
                    bExcludeWindowsDefaults = true;
                }
                else
                {
                    bExcludeWindowsDefaults = false;
                }


                // Reloaded at every scan so edits to the exclude list take effect. It is assigned
                // before any thread starts, so all workers see the same list.
                listExcludeList = LoadExcludeList();
                // Reset to empty so that, after a scan without all users, UnloadHives finds a count of
                // zero and does nothing, instead of acting on hives from an earlier scan.
                listLoadedHives = new List<string>();
                if (bScanForAllUsers)
                {
                    // The list returned by VSLoadAllUserHives replaces the empty list and is what
                    // UnloadHives later hands to VSUnLoadHives.
                    listLoadedHives = VSLoadAllUserHives();
                    RegistryKey hklmProfListKey = VSOpenKey(Registry.LocalMachine, "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\ProfileList", false);
                    // Every profile under ProfileList becomes a candidate SID. The current user's SID
                    // is removed because that hive is already reached through the HKEY_CURRENT_USER
                    // threads. If the SID is not in the list, Remove returns false and nothing
                    // changes.
                    listUsersSids = new List<string>(VSGetSubKeyNames(hklmProfListKey));
                    SecurityIdentifier curSID = WindowsIdentity.GetCurrent().User;
                    listUsersSids.Remove(curSID.Value);
                }
                // The single result list that every worker and the include-list pass append to; it is
                // returned as it is.
                List<RegistryGridItem> listItems = new List<RegistryGridItem>();

                // Passed to both SearchSharedDLLs calls, so whatever the first call records there is
                // visible to the second.
                List<string> listSharedDLLsVerified = new List<string>();
                // Collects each launcher's thread list so that all threads can be joined in one place
                // after every launcher has started.
                List<List<Thread>> listScanThreadsList = new List<List<Thread>>();
                // Forced mode replaces all category scans: nothing in the else-branch runs, including
                // the shared-DLL and include-list passes.
                if (scanMode == ScanModes.esmForced)
                {
                    // ScanForced either returns six started threads or completes its single-path
                    // search before returning.
                    listScanThreadsList.Add(ScanForced(listItems));
                }
                else
                {
                    // && binds tighter than ||, so this reads as (custom mode and the COM flag set) or
                    // a mode of at least esmModerate; the same shape repeats for the other categories.
                    // Each launcher starts its threads before returning, so categories run side by
                    // side while later launchers are still being called.
                    if (scanMode == ScanModes.esmCustom && dictCustomScanCategories[ScanCategories.escCOM_and_ActiveX_missing_compomnents] || scanMode >= ScanModes.esmModerate) //ActiveX and COM invalid entries removal - Moderate mode
                    {
                        listScanThreadsList.Add(ScanCOM_and_ActiveX(listItems));
                    }

                    if (scanMode == ScanModes.esmCustom && dictCustomScanCategories[ScanCategories.escInvalid_MSI_paths] || scanMode >= ScanModes.esmModerate) //Missing MSI paths - Moderate mode
                    {
                        listScanThreadsList.Add(ScanInvalidMSIPaths(listItems));
                    }

                    if (scanMode == ScanModes.esmCustom && dictCustomScanCategories[ScanCategories.escUnused_file_extensions] || scanMode >= ScanModes.esmModerate) //Unused file type cleanup - Moderate mode
                    {
                        listScanThreadsList.Add(ScanUnusedFiletypes(listItems));
                    }

                    // Empty-key scanning starts at esmAdvanced.
                    if (scanMode == ScanModes.esmCustom && dictCustomScanCategories[ScanCategories.escEmpty_keys] || scanMode >= ScanModes.esmAdvanced) //Empty keys removal - Advanced mode
                    {
                        if (scanMode != ScanModes.esmCustom || dictCustomScanCategories[ScanCategories.escEmpty_keys])
                        {
                            listScanThreadsList.Add(ScanEmptyKeysThreads(listItems));
                        }
                    }

                    // esmSafe is 0, the lowest preset, so the second half of this test holds in every
                    // preset mode that reaches this branch, as in the other esmSafe tests that follow.
                    if (scanMode == ScanModes.esmCustom && dictCustomScanCategories[ScanCategories.escInvalid_applications_paths] || scanMode >= ScanModes.esmSafe) //Many invalid entries - Safe mode
                    {
                        listScanThreadsList.Add(ScanInvalidAppPaths(listItems));
                    }

                    if (scanMode == ScanModes.esmCustom && dictCustomScanCategories[ScanCategories.escInvalid_Run_at_Windows_Start_up_items] || scanMode >= ScanModes.esmSafe) //x32 and x64 start-up
                    {
                        listScanThreadsList.Add(ScanInvalidWindowsStartup(listItems));
                    }

                    if (scanMode == ScanModes.esmCustom && dictCustomScanCategories[ScanCategories.escInvalid_Firewall_Rules] || scanMode >= ScanModes.esmSafe)
                    {
                        listScanThreadsList.Add(ScanWindowsFirewallRules(listItems));
                    }

                    // Unlike the other categories, recent-file lists have no mode threshold: they are
                    // scanned only in custom mode with escMost_Recently_used_and_history_lists set.
                    if (scanMode == ScanModes.esmCustom && dictCustomScanCategories[ScanCategories.escMost_Recently_used_and_history_lists])//Open File history cleanup
                    {
                        listScanThreadsList.Add(ScanOpenFilesHistoryLists(listItems));
                    }

                    // Runs on the calling thread while the workers already started keep going. It runs
                    // in any non-custom mode, or in custom mode when either shared-DLL flag is set.
                    // The 32-bit view under WOW6432Node is searched first, then the native key, and
                    // both write into listItems.
                    if (scanMode != ScanModes.esmCustom || dictCustomScanCategories[ScanCategories.escMissing_Shared_Dlls] || dictCustomScanCategories[ScanCategories.escNot_Used_Shared_Dlls]) //Missing shared DLLs
                    {
                        RegistryKey hkShared = VSOpenKey(Registry.LocalMachine, "SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\SharedDlls", false);
                        SearchSharedDLLs(hkShared, listSharedDLLsVerified, listItems);
                        hkShared = VSOpenKey(Registry.LocalMachine, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\SharedDLLs", false);
                        SearchSharedDLLs(hkShared, listSharedDLLsVerified, listItems);
                    }

                    // Include-list pass, also on the calling thread. Only entries with bCheckedExcInc
                    // set are used, and an entry whose key no longer opens is skipped without notice.
                    if (scanMode != ScanModes.esmCustom || dictCustomScanCategories[ScanCategories.escIncludeList]) //Include list
                    {
                        List<RegistryGridItem> listIncEntries = LoadIncludeList();
                        foreach (RegistryGridItem item in listIncEntries)
                        {
                            if (item.bCheckedExcInc)
                            {
                                RegistryKey hkIncListItem = VSOpenKey(item.GetRoot(), item.GetPathWithoutRoot(), false);
                                if (hkIncListItem != null)
                                {
                                    // An include entry takes one of three shapes. A key with
                                    // bIncludeSubkeys becomes one whole-key item; a key without it
                                    // turns each of its values into an item; an entry that is not a
                                    // key names a single value by strValueName.
                                    if (item.bIsKey)
                                    {
                                        if (item.bIncludeSubkeys)
                                        {
                                            RegistryGridItem newItem = new RegistryGridItem();
                                            newItem.strRegKeyPath = hkIncListItem.Name;
                                            newItem.Name = hkIncListItem.Name;
                                            newItem.bIsKey = true;
                                            newItem.strValueName = "";
                                            newItem.strTypeResName = "Include List";
                                            newItem.strType = (string)Application.Current.Resources[newItem.strTypeResName];
                                            newItem.strDescriptionResName = "Items set in Options-> Registry Cleaner-> Include List.";
                                            newItem.strDescription = (string)Application.Current.Resources[newItem.strDescriptionResName];
                                            // The key's full path serves as both the displayed Value
                                            // and the native value of a whole-key item.
                                            newItem.Value = hkIncListItem.Name;
                                            newItem.objValueNative = newItem.Value;
                                            // The exclude and whitelist checks come before
                                            // AddWholeKey, so an excluded or whitelisted key is never
                                            // expanded.
                                            if (!IsItemInList(listExcludeList, newItem) && (!bExcludeWindowsDefaults || !IsInWhitelist(newItem)))
                                            {
                                                // AddWholeKey receives the open key together with the
                                                // new item, and only afterwards is the item put into
                                                // the output list.
                                                AddWholeKey(hkIncListItem, newItem);
                                                lock (listItems)
                                                    listItems.Add(newItem);
                                            }
                                        }
                                        else
                                        {
                                            // Only the values directly on this key are listed, not
                                            // those in its subkeys. Each value is filtered on its own,
                                            // so excluding one value leaves its siblings in. A key
                                            // with no values adds nothing.
                                            string[] valueNames = hkIncListItem.GetValueNames();
                                            foreach (string valueName in valueNames)
                                            {
                                                RegistryGridItem newItem = new RegistryGridItem();
                                                newItem.strRegKeyPath = hkIncListItem.Name;
                                                // Value items are named "key path | value name", the
                                                // same form the Finish methods use.
                                                newItem.Name = hkIncListItem.Name + " | " + valueName;
                                                newItem.bIsKey = false;
                                                newItem.strValueName = valueName;
                                                newItem.strTypeResName = "Include List";
                                                newItem.strType = (string)Application.Current.Resources[newItem.strTypeResName];
                                                newItem.strDescriptionResName = "Items set in Options-> Registry Cleaner-> Include List.";
                                                newItem.strDescription = (string)Application.Current.Resources[newItem.strDescriptionResName];
                                                if (!IsItemInList(listExcludeList, newItem))
                                                {
                                                    if (!bExcludeWindowsDefaults || !IsInWhitelist(newItem))
                                                    {
                                                        // Value data is read from the open key only for
                                                        // items that passed both filters.
                                                        newItem.FormatAndSaveValueData(hkIncListItem);
                                                        lock (listItems)
                                                            listItems.Add(newItem);
                                                    }
                                                }
                                            }

                                        }
                                    }
                                    else
                                    {
                                        // GetValue returns null when the named value does not exist,
                                        // so an include entry for a missing value adds nothing.
                                        if (hkIncListItem.GetValue(item.strValueName) != null)
                                        {
                                            RegistryGridItem newItem = new RegistryGridItem();
                                            newItem.strRegKeyPath = hkIncListItem.Name;
                                            newItem.Name = hkIncListItem.Name + " | " + item.strValueName;
                                            newItem.bIsKey = false;
                                            newItem.strValueName = item.strValueName;
                                            newItem.strTypeResName = "Include List";
                                            newItem.strType = (string)Application.Current.Resources[newItem.strTypeResName];
                                            newItem.strDescriptionResName = "Items set in Options-> Registry Cleaner-> Include List.";
                                            newItem.strDescription = (string)Application.Current.Resources[newItem.strDescriptionResName];
                                            if (!IsItemInList(listExcludeList, newItem))
                                            {
                                                if (!bExcludeWindowsDefaults || !IsInWhitelist(newItem))
                                                {
                                                    newItem.FormatAndSaveValueData(hkIncListItem);
                                                    lock (listItems)
                                                        listItems.Add(newItem);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    if (scanMode == ScanModes.esmCustom && dictCustomScanCategories[ScanCategories.escInvalid_Cache_entries] || scanMode >= ScanModes.esmSafe) //Cache entries - Safe mode
                    {
                        listScanThreadsList.Add(ScanInvalidCacheEntries(listItems));
                    }

                    // Context-menu scanning starts at esmModerate. ScanContextMenu may first run a COM
                    // search on this thread before starting its own workers.
                    if (scanMode == ScanModes.esmCustom && dictCustomScanCategories[ScanCategories.escInvalid_Context_Menu_Commnads] || scanMode >= ScanModes.esmModerate) //Corrupted Context menus - Moderate mode
                    {
                        listScanThreadsList.Add(ScanContextMenu(listItems));
                    }

                    if (scanMode == ScanModes.esmCustom && dictCustomScanCategories[ScanCategories.escInvalid_Windows_Services] || scanMode >= ScanModes.esmModerate)//Windows services - Moderate mode
                    {
                        listScanThreadsList.Add(ScanInvalidWindowsServices(listItems));
                    }

                    if (scanMode == ScanModes.esmCustom && dictCustomScanCategories[ScanCategories.escInvalid_System_settings_items] || scanMode >= ScanModes.esmSafe) //System Settings - safe mode
                    {
                        listScanThreadsList.Add(ScanInvalidSystemSettingsItems(listItems));
                    }

                    // Class-key scanning starts at esmAdvanced.
                    if (scanMode == ScanModes.esmCustom && dictCustomScanCategories[ScanCategories.escInvalid_Class_keys_items] || scanMode >= ScanModes.esmAdvanced)//Class items in registry - Advanced mode
                    {
                        listScanThreadsList.Add(ScanInvalidClassKeyItems(listItems));
                    }


                    // Uninstaller data is the last launcher; its threads are joined with all the rest.
                    if (scanMode == ScanModes.esmCustom && dictCustomScanCategories[ScanCategories.escInvalid_Uninstaller_Data] || scanMode >= ScanModes.esmModerate) // uninstall infos - Moderate mode
                    {
                        listScanThreadsList.Add(ScanInvalidUninstallerData(listItems));
                    }
                }

                // Waits for the threads in launch order; a slow thread delays the return but not the
                // other threads. ScanForced's single-path search returns an empty list here, since its
                // work already ran on this thread.
                foreach (List<Thread> listThreads in listScanThreadsList)
                {
                    foreach (Thread thread in listThreads)
                    {
                        thread.Join();
                    }
                }

                // Hives are unloaded here only when the caller passes false for bKeepHivesLoaded. With
                // the default true they stay loaded, and listLoadedHives keeps them for a later
                // UnloadHives call.
                if (bScanForAllUsers)
                {
                    if (!bKeepHivesLoaded)
                    {
                        UnloadHives();
                    }


                }





                // A cancelled scan returns null rather than a partial list, even though items may
                // already be in listItems. Callers must tell null apart from an empty list, which
                // means nothing was found.
                if (bCancelScan)
                {
                    return null;
                }
                return listItems;
            }
            finally
            {
                // Released only after every thread has been joined, so a second scan cannot start
                // while workers still append to listItems. Mutex ownership belongs to a thread, so
                // ReleaseMutex must be called on the thread that called WaitOne.
                // A scan that throws releases it too, so later scans do not wait for ever.
                VSSettings.mutexRegScanner.ReleaseMutex();
            }
        }

        /// <summary>
        /// Unloads the hives recorded by the last all-users scan. Null means no scan has run yet
        /// and an empty list means the last scan loaded none; in both cases it returns without
        /// calling VSUnLoadHives.
        /// </summary>
        public void UnloadHives()
        {
            if (listLoadedHives == null)
            {
                return;
            }
            if (listLoadedHives.Count == 0)
            {
                return;
            }
            VSUnLoadHives(listLoadedHives);
        }
        /// <summary>
        /// Starts three installer-path searches, one per installer type: HKEY_CLASSES_ROOT from its
        /// top, and two HKEY_LOCAL_MACHINE sections named by VSSettings constants. Each thread
        /// keeps its own raw list and touches the shared output only through
        /// FinishAppPathsScanOfInstallerSection.
        /// </summary>
        private List<Thread> ScanInvalidMSIPaths(List<RegistryGridItem> listItems)
        {

            //1
            List<Thread> listThreads = new List<Thread>();
            listThreads.Add(new Thread(delegate ()
            {

                List<RegistryGridItem> listInstallerAppPaths = new List<RegistryGridItem>();
                // eitWin32 goes with the walk over the whole of HKEY_CLASSES_ROOT.
                int iInstallerType = (int)RegistryGridItem.InstallerTypes.eitWin32;

                SearchRecursiveForInstallerEntriesMissingFile(
                    listInstallerAppPaths,
                    iInstallerType,
                    VSOpenKey(Registry.ClassesRoot, ""),
                    "HKEY_CLASSES_ROOT");

                FinishAppPathsScanOfInstallerSection(
                    listInstallerAppPaths,
                    listItems);


            }));
            // Each thread is started right after it is added, so Count - 1 always refers to the
            // one just created; the list goes back to ScanRegistry only so it can join the
            // threads.
            listThreads[listThreads.Count - 1].Start();


            listThreads.Add(new Thread(delegate ()
            {
                List<RegistryGridItem> listInstallerAppPaths = new List<RegistryGridItem>();
                // eitWin64 pairs with INSTALLER_FOLDERS_SECTION_WIN64.
                int iInstallerType = (int)RegistryGridItem.InstallerTypes.eitWin64;

                SearchRecursiveForInstallerEntriesMissingFile(
                    listInstallerAppPaths,
                    iInstallerType,
                    VSOpenKey(Registry.LocalMachine, VSSettings.INSTALLER_FOLDERS_SECTION_WIN64),
                    "HKEY_LOCAL_MACHINE");

                FinishAppPathsScanOfInstallerSection(
                    listInstallerAppPaths,
                    listItems);


            }));
            listThreads[listThreads.Count - 1].Start();

            listThreads.Add(new Thread(delegate ()
            {
                List<RegistryGridItem> listInstallerAppPaths = new List<RegistryGridItem>();
                // eitWin64_6432 pairs with INSTALLER_FOLDERS_SECTION_WIN64_6432.
                int iInstallerType = (int)RegistryGridItem.InstallerTypes.eitWin64_6432;

                SearchRecursiveForInstallerEntriesMissingFile(
                    listInstallerAppPaths,
                    iInstallerType,
                    VSOpenKey(Registry.LocalMachine, VSSettings.INSTALLER_FOLDERS_SECTION_WIN64_6432, false),
                    "HKEY_LOCAL_MACHINE");

                FinishAppPathsScanOfInstallerSection(
                    listInstallerAppPaths,
                    listItems);


            }));
            listThreads[listThreads.Count - 1].Start();

            return listThreads;
        }

        /// <summary>
        /// Labels raw installer-path hits and moves those that pass the filters into the output. It
        /// returns without adding anything when the scan is cancelled or there are no hits. Each
        /// item has its own try, so a failing item is logged and the rest continue.
        /// </summary>
        private void FinishAppPathsScanOfInstallerSection(List<RegistryGridItem> listInstallerAppPaths, List<RegistryGridItem> listOutput)
        {
            if (bCancelScan) return;
            if (listInstallerAppPaths.Count == 0) return;
            for (int i = 0; i < listInstallerAppPaths.Count; i++)
            {
                RegistryGridItem item = listInstallerAppPaths[i];
                try
                {
                    // Found items start unticked.
                    item.bChecked = false;
                    // Name is "key path | value name" for a value, or the key path alone when
                    // strValueName is empty. For example, strRegKeyPath "HKEY_LOCAL_MACHINE\X"
                    // with value "Y" gives "HKEY_LOCAL_MACHINE\X | Y".
                    if (listInstallerAppPaths[i].strValueName.Length > 0)
                    {
                        item.Name = listInstallerAppPaths[i].strRegKeyPath + " | " + listInstallerAppPaths[i].strValueName;
                    }
                    else
                    {
                        item.Name = listInstallerAppPaths[i].strRegKeyPath;
                    }
                    // An item with no Value text shows its value name instead; for example, Value
                    // "" with strValueName "Y" becomes Value "Y".
                    if (item.Value == null || item.Value.Length == 0)
                    {
                        item.Value = item.strValueName;
                    }
                    // The resource key is stored on the item next to the text looked up with it. A
                    // resource that is not a string makes the cast throw; the catch then logs the
                    // error and the item is not added.
                    item.strTypeResName = "Invalid MSI paths";
                    item.strType = (string)Application.Current.Resources[item.strTypeResName];
                    item.strDescriptionResName = "Missing files and folders related to Microsoft software installer based installations.";
                    item.strDescription = (string)Application.Current.Resources[item.strDescriptionResName];
                    // Excluded items are dropped first; the whitelist is consulted only when
                    // bExcludeWindowsDefaults is on.
                    if (!IsItemInList(listExcludeList, item))
                    {
                        if (!bExcludeWindowsDefaults || !IsInWhitelist(item))
                        {
                            lock (listOutput)
                                listOutput.Add(item);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Logs the method name, message and stack trace at error level, then moves on
                    // to the next item.
                    appLog.Write(MethodBase.GetCurrentMethod().Name + "\n" + e.Message + "\n" + e.StackTrace, LogLevel.LogOnlyErrors);
                }
            }
        }
        /// <summary>
        /// Starts the file-extension workers: FileExts under HKEY_CURRENT_USER and
        /// HKEY_LOCAL_MACHINE, one FileExts worker per SID in an all-users scan, and two MIME
        /// content-type workers (native and WOW6432Node). With n other users that makes 4 + n
        /// threads; with 3 users, seven.
        /// </summary>
        private List<Thread> ScanUnusedFiletypes(List<RegistryGridItem> listItems)
        {
            List<Thread> listThreads = new List<Thread>();
            //1
            listThreads.Add(new Thread(delegate ()
            {
                string regpath = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\FileExts";
                RegistryKey regkey = VSOpenKey(Registry.CurrentUser, regpath, false);

                List<RegistryGridItem> listUnusedFiletypes = new List<RegistryGridItem>();
                SearchRecursiveForUnusedFileTypes(
                    regkey,
                    regpath,
                    listUnusedFiletypes);

                FinishUnusedFileTypesScan(
                    listUnusedFiletypes,
                    listItems);


            }));
            listThreads[listThreads.Count - 1].Start();
            //2
            listThreads.Add(new Thread(delegate ()
            {
                string regpath = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\FileExts";
                RegistryKey regkey = VSOpenKey(Registry.LocalMachine, regpath, false);

                List<RegistryGridItem> listUnusedFiletypes = new List<RegistryGridItem>();
                SearchRecursiveForUnusedFileTypes(
                    regkey,
                    regpath,
                    listUnusedFiletypes);

                FinishUnusedFileTypesScan(
                    listUnusedFiletypes,
                    listItems);


            }));
            listThreads[listThreads.Count - 1].Start();
            if (bScanForAllUsers)
            {
                // Since C# 5 a foreach variable is fresh on each iteration, so each delegate
                // captures its own sidStr rather than the last one.
                foreach (string sidStr in listUsersSids)
                {
                    //3
                    listThreads.Add(new Thread(delegate ()
                    {
                        string regpath = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\FileExts";
                        // This VSOpenKey call takes the SID string as its first argument in place
                        // of a root key.
                        RegistryKey regkey = VSOpenKey(sidStr, regpath, false, true);

                        List<RegistryGridItem> listUnusedFiletypes = new List<RegistryGridItem>();
                        SearchRecursiveForUnusedFileTypes(
                            regkey,
                            regpath,
                            listUnusedFiletypes);
                        FinishUnusedFileTypesScan(
                            listUnusedFiletypes,
                            listItems);


                    }));
                    listThreads[listThreads.Count - 1].Start();
                }
            }


            //4
            listThreads.Add(new Thread(delegate ()
            {
                // MIME keys are walked by SearchRecursiveForUnusedFileTypesMIME instead of the
                // FileExts search, but their hits go through the same Finish step.
                string regpath = "SOFTWARE\\Classes\\MIME\\Database\\Content Type";
                RegistryKey regkey = VSOpenKey(Registry.LocalMachine, regpath, false);

                List<RegistryGridItem> listUnusedFiletypes = new List<RegistryGridItem>();
                SearchRecursiveForUnusedFileTypesMIME(
                    regkey,
                    regpath,
                    listUnusedFiletypes);

                FinishUnusedFileTypesScan(
                    listUnusedFiletypes,
                    listItems);


            }));
            listThreads[listThreads.Count - 1].Start();
            //5
            listThreads.Add(new Thread(delegate ()
            {
                string regpath = "SOFTWARE\\WOW6432Node\\Classes\\MIME\\Database\\Content Type";
                RegistryKey regkey = VSOpenKey(Registry.LocalMachine, regpath, false);


                List<RegistryGridItem> listUnusedFiletypes = new List<RegistryGridItem>();
                SearchRecursiveForUnusedFileTypesMIME(
                    regkey,
                    regpath,
                    listUnusedFiletypes);

                FinishUnusedFileTypesScan(
                    listUnusedFiletypes,
                    listItems);


            }));
            listThreads[listThreads.Count - 1].Start();






            return listThreads;
        }

        /// <summary>
        /// Uses the same labelling and filtering as the other Finish methods, and also skips null
        /// entries in the raw list.
        /// </summary>
        private void FinishUnusedFileTypesScan(List<RegistryGridItem> listUnusedFiletypes, List<RegistryGridItem> listOutput)
        {
            if (bCancelScan) return;
            if (listUnusedFiletypes.Count == 0) return;
            for (int i = 0; i < listUnusedFiletypes.Count; i++)
            {
                RegistryGridItem item = listUnusedFiletypes[i];
                if (item != null)
                {
                    try
                    {
                        item.bChecked = false;
                        if (item.strValueName.Length > 0)
                        {
                            item.Name = item.strRegKeyPath + " | " + item.strValueName;
                        }
                        else
                        {
                            item.Name = item.strRegKeyPath;
                        }
                        item.strTypeResName = "Unused file extensions";
                        item.strType = (string)Application.Current.Resources[item.strTypeResName];
                        item.strDescriptionResName = "File extensions that are not associated with any program.";
                        item.strDescription = (string)Application.Current.Resources[item.strDescriptionResName];
                        if (!IsItemInList(listExcludeList, item))
                        {
                            if (!bExcludeWindowsDefaults || !IsInWhitelist(item))
                            {
                                lock (listOutput)
                                    listOutput.Add(item);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        appLog.Write(MethodBase.GetCurrentMethod().Name + "\n" + e.Message + "\n" + e.StackTrace, LogLevel.LogOnlyErrors);
                    }

                }
            }
        }
        /// <summary>
        /// A single worker walks the firewall rules section under HKEY_LOCAL_MACHINE.
        /// </summary>
        private List<Thread> ScanWindowsFirewallRules(List<RegistryGridItem> listItems)
        {
            List<Thread> listThreads = new List<Thread>();
            listThreads.Add(new Thread(delegate ()
            {
                List<RegistryGridItem> listCorruptedFirewallRules = new List<RegistryGridItem>();
                SearchRecursiveForInvalidFirewallPaths(
                    VSOpenKey(Registry.LocalMachine, VSSettings.FIREWALL_POLICY_RULES_SECTION, false),
                    VSSettings.FIREWALL_POLICY_RULES_SECTION,
                    "HKEY_LOCAL_MACHINE",
                    listCorruptedFirewallRules);

                FinishWindowsRulesScan(
                    listCorruptedFirewallRules,
                    listItems);
            }));
            listThreads[listThreads.Count - 1].Start();
            return listThreads;
        }

        /// <summary>
        /// Labels firewall-rule hits as "Invalid Firewall Rules" and filters them like the other
        /// Finish methods. It returns early on cancel or on an empty list.
        /// </summary>
        private void FinishWindowsRulesScan(List<RegistryGridItem> listCorruptedFirewallRules, List<RegistryGridItem> listOutput)
        {
            if (bCancelScan) return;
            if (listCorruptedFirewallRules.Count == 0) return;
            for (int i = 0; i < listCorruptedFirewallRules.Count; i++)
            {
                RegistryGridItem item = listCorruptedFirewallRules[i];
                try
                {
                    item.bChecked = false;
                    if (listCorruptedFirewallRules[i].strValueName.Length > 0)
                    {
                        item.Name = listCorruptedFirewallRules[i].strRegKeyPath + " | " + listCorruptedFirewallRules[i].strValueName;
                    }
                    else
                    {
                        item.Name = listCorruptedFirewallRules[i].strRegKeyPath;
                    }
                    item.strTypeResName = "Invalid Firewall Rules";
                    item.strType = (string)Application.Current.Resources[item.strTypeResName];
                    item.strDescriptionResName = "Firewall rules related to missing files or invalid paths.";
                    item.strDescription = (string)Application.Current.Resources[item.strDescriptionResName];
                    if (!IsItemInList(listExcludeList, item))
                    {
                        if (!bExcludeWindowsDefaults || !IsInWhitelist(item))
                        {
                            lock (listOutput)
                                listOutput.Add(item);
                        }
                    }
                }
                catch (Exception e)
                {
                    appLog.Write(MethodBase.GetCurrentMethod().Name + "\n" + e.Message + "\n" + e.StackTrace, LogLevel.LogOnlyErrors);
                }
            }
        }
        /// <summary>
        /// Forced term search. With bScanEntireRegistry set it starts six threads, one per root
        /// hive (LocalMachine, CurrentUser, ClassesRoot, Users, CurrentConfig, PerformanceData),
        /// and returns them. Otherwise it searches only strScanInPath on the calling thread and
        /// returns an empty list. The argument lists are identical apart from the root key and the
        /// starting path.
        /// </summary>
        private List<Thread> ScanForced(List<RegistryGridItem> listItems)
        {
            List<Thread> listThreads = new List<Thread>();

            if (objForceScanParams.bScanEntireRegistry)
            {
                listThreads.Add(new Thread(delegate ()
                {
                    // regpath stays null for a whole-hive walk; the single-path branch passes ""
                    // instead.
                    string regpath = null;
                    RegistryKey regkey = VSOpenKey(Registry.LocalMachine, null);
                    List<RegistryGridItem> listScanItems = new List<RegistryGridItem>();
                    SearchRecursiveForString(
                        regkey,
                        objForceScanParams.strSearchTerm,
                        listScanItems,
                        regpath,
                        null,
                        -1,
                        objForceScanParams.bCheckKeyName,
                        objForceScanParams.bCheckValueName,
                        objForceScanParams.bCheckValueData,
                        objForceScanParams.bMatchWholeString,
                        objForceScanParams.bMatchCase,
                        -1,
                        -1,
                        false,
                        -1,
                        -1,
                        false,
                        10000,
                        true
                        );

                    // Hits go through FillForced into the shared list. Clearing the local list
                    // afterwards does not remove them from listItems, which holds references to
                    // the same objects.
                    FillForced(listScanItems, listItems);
                    listScanItems.Clear();
                }));
                listThreads[listThreads.Count - 1].Start();

                listThreads.Add(new Thread(delegate ()
                {
                    string regpath = null;
                    RegistryKey regkey = VSOpenKey(Registry.CurrentUser, null);
                    List<RegistryGridItem> listScanItems = new List<RegistryGridItem>();
                    SearchRecursiveForString(
                        regkey,
                        objForceScanParams.strSearchTerm,
                        listScanItems,
                        regpath,
                        null,
                        -1,
                        objForceScanParams.bCheckKeyName,
                        objForceScanParams.bCheckValueName,
                        objForceScanParams.bCheckValueData,
                        objForceScanParams.bMatchWholeString,
                        objForceScanParams.bMatchCase,
                        -1,
                        -1,
                        false,
                        -1,
                        -1,
                        false,
                        10000,
                        true
                        );

                    FillForced(listScanItems, listItems);
                    listScanItems.Clear();
                }));
                listThreads[listThreads.Count - 1].Start();

                listThreads.Add(new Thread(delegate ()
                {
                    string regpath = null;
                    RegistryKey regkey = VSOpenKey(Registry.ClassesRoot, null);
                    List<RegistryGridItem> listScanItems = new List<RegistryGridItem>();
                    SearchRecursiveForString(
                        regkey,
                        objForceScanParams.strSearchTerm,
                        listScanItems,
                        regpath,
                        null,
                        -1,
                        objForceScanParams.bCheckKeyName,
                        objForceScanParams.bCheckValueName,
                        objForceScanParams.bCheckValueData,
                        objForceScanParams.bMatchWholeString,
                        objForceScanParams.bMatchCase,
                        -1,
                        -1,
                        false,
                        -1,
                        -1,
                        false,
                        10000,
                        true
                        );

                    FillForced(listScanItems, listItems);
                    listScanItems.Clear();
                }));
                listThreads[listThreads.Count - 1].Start();

                listThreads.Add(new Thread(delegate ()
                {
                    string regpath = null;
                    RegistryKey regkey = VSOpenKey(Registry.Users, null);
                    List<RegistryGridItem> listScanItems = new List<RegistryGridItem>();
                    SearchRecursiveForString(
                        regkey,
                        objForceScanParams.strSearchTerm,
                        listScanItems,
                        regpath,
                        null,
                        -1,
                        objForceScanParams.bCheckKeyName,
                        objForceScanParams.bCheckValueName,
                        objForceScanParams.bCheckValueData,
                        objForceScanParams.bMatchWholeString,
                        objForceScanParams.bMatchCase,
                        -1,
                        -1,
                        false,
                        -1,
                        -1,
                        false,
                        10000,
                        true
                        );

                    FillForced(listScanItems, listItems);
                    listScanItems.Clear();
                }));
                listThreads[listThreads.Count - 1].Start();

                listThreads.Add(new Thread(delegate ()
                {
                    string regpath = null;
                    RegistryKey regkey = VSOpenKey(Registry.CurrentConfig, null);
                    List<RegistryGridItem> listScanItems = new List<RegistryGridItem>();
                    SearchRecursiveForString(
                        regkey,
                        objForceScanParams.strSearchTerm,
                        listScanItems,
                        regpath,
                        null,
                        -1,
                        objForceScanParams.bCheckKeyName,
                        objForceScanParams.bCheckValueName,
                        objForceScanParams.bCheckValueData,
                        objForceScanParams.bMatchWholeString,
                        objForceScanParams.bMatchCase,
                        -1,
                        -1,
                        false,
                        -1,
                        -1,
                        false,
                        10000,
                        true
                        );

                    FillForced(listScanItems, listItems);
                    listScanItems.Clear();
                }));
                listThreads[listThreads.Count - 1].Start();

                listThreads.Add(new Thread(delegate ()
                {
                    string regpath = null;
                    RegistryKey regkey = VSOpenKey(Registry.PerformanceData, null);
                    List<RegistryGridItem> listScanItems = new List<RegistryGridItem>();
                    SearchRecursiveForString(
                        regkey,
                        objForceScanParams.strSearchTerm,
                        listScanItems,
                        regpath,
                        null,
                        -1,
                        objForceScanParams.bCheckKeyName,
                        objForceScanParams.bCheckValueName,
                        objForceScanParams.bCheckValueData,
                        objForceScanParams.bMatchWholeString,
                        objForceScanParams.bMatchCase,
                        -1,
                        -1,
                        false,
                        -1,
                        -1,
                        false,
                        10000,
                        true
                        );

                    FillForced(listScanItems, listItems);
                    listScanItems.Clear();
                }));
                listThreads[listThreads.Count - 1].Start();
            }
            else
            {
                List<RegistryGridItem> listScanItems = new List<RegistryGridItem>();
                // An unrecognised root in strScanInPath ends forced mode here, with no threads and
                // no items.
                RegistryKey mainRootKey = Utils.GetRegKeyRootFromString(objForceScanParams.strScanInPath);
                if (mainRootKey == null)
                {
                    return listThreads;
                }
                string strScanInSubPath = Utils.GetPathWithoutRootFromString(objForceScanParams.strScanInPath);
                RegistryKey rootKey = mainRootKey;
                // An empty sub-path means the search starts at the hive root itself.
                if (strScanInSubPath.Length > 0)
                {
                    rootKey = mainRootKey.OpenSubKey(strScanInSubPath);
                }
                Stopwatch watch = new Stopwatch();
                watch.Start();
                SearchRecursiveForString(
                    rootKey,
                    objForceScanParams.strSearchTerm,
                    listScanItems,
                    "",
                    null,
                    -1,
                    objForceScanParams.bCheckKeyName,
                    objForceScanParams.bCheckValueName,
                    objForceScanParams.bCheckValueData,
                    objForceScanParams.bMatchWholeString,
                    objForceScanParams.bMatchCase,
                    -1,
                    -1,
                    false,
                    -1,
                    -1,
                    false,
                    10000,
                    true
                    );

                FillForced(listScanItems, listItems);
                listScanItems.Clear();

                watch.Stop();
            }
            return listThreads;
        }
        /// <summary>
        /// Labels forced-search hits as "Forced" and filters them like the category results. It has
        /// no empty-list shortcut; with no hits the loop simply does nothing.
        /// </summary>
        private void FillForced(List<RegistryGridItem> listScanItems, List<RegistryGridItem> listItems)
        {
            if (bCancelScan) return;

            for (int i = 0; i < listScanItems.Count; i++)
            {
                RegistryGridItem newItem = listScanItems[i];
                try
                {
                    newItem.bChecked = false;
                    if (listScanItems[i].strValueName.Length > 0)
                    {
                        newItem.Name = listScanItems[i].strRegKeyPath + " | " + listScanItems[i].strValueName;
                    }
                    else
                    {
                        newItem.Name = listScanItems[i].strRegKeyPath;
                    }
                    newItem.strTypeResName = "Forced";
                    newItem.strType = (string)Application.Current.Resources[newItem.strTypeResName];
                    newItem.strDescriptionResName = "Found by forced scan";
                    newItem.strDescription = (string)Application.Current.Resources[newItem.strDescriptionResName];

                    if (!IsItemInList(listExcludeList, newItem))
                    {
                        if (!bExcludeWindowsDefaults || !IsInWhitelist(newItem))
                        {
                            lock (listItems)
                                listItems.Add(newItem);
                        }
                    }

                }
                catch (Exception ex)
                {
                    appLog.Write(MethodBase.GetCurrentMethod().Name + "\n" + ex.Message + "\n" + ex.StackTrace, LogLevel.LogOnlyErrors);
                }
            }
        }
        /// <summary>
        /// Recent-file workers: one walks HKEY_CURRENT_USER\SOFTWARE, and in an all-users scan a
        /// second walks the HKEY_LOCAL_MACHINE key named by USER_ASSIST_KEY.
        /// </summary>
        private List<Thread> ScanOpenFilesHistoryLists(List<RegistryGridItem> listItems)
        {
            List<Thread> listThreads = new List<Thread>();
            listThreads.Add(new Thread(delegate ()
            {
                List<RegistryGridItem> listFileHistoryItems = new List<RegistryGridItem>();
                SearchRecursiveForOpenFileHistory(
                    VSOpenKey(Registry.CurrentUser, "SOFTWARE", false),
                    "SOFTWARE",
                    "HKEY_CURRENT_USER",
                    listFileHistoryItems);

                FinishOpenFilesHistoryScan(
                    listFileHistoryItems,
                    listItems);
            }));
            listThreads[listThreads.Count - 1].Start();

            if (bScanForAllUsers)
            {
                listThreads.Add(new Thread(delegate ()
                {
                    List<RegistryGridItem> listFileHistoryItems = new List<RegistryGridItem>();
                    SearchRecursiveForOpenFileHistory(
                        VSOpenKey(Registry.LocalMachine, VSSettings.USER_ASSIST_KEY, false),
                        VSSettings.USER_ASSIST_KEY,
                        "HKEY_LOCAL_MACHINE",
                        listFileHistoryItems);

                    FinishOpenFilesHistoryScan(
                        listFileHistoryItems,
                        listItems);
                }));
                listThreads[listThreads.Count - 1].Start();
            }
            return listThreads;
        }

        /// <summary>
        /// Labels and filters recent-list hits; an empty list passes through the loop with no
        /// effect.
        /// </summary>
        private void FinishOpenFilesHistoryScan(List<RegistryGridItem> listFileHistoryItems, List<RegistryGridItem> listItems)
        {
            if (bCancelScan) return;
            for (int i = 0; i < listFileHistoryItems.Count; i++)
            {
                RegistryGridItem newItem = listFileHistoryItems[i];
                try
                {
                    newItem.bChecked = false;
                    if (listFileHistoryItems[i].strValueName.Length > 0)
                    {
                        newItem.Name = listFileHistoryItems[i].strRegKeyPath + " | " + listFileHistoryItems[i].strValueName;
                    }
                    else
                    {
                        newItem.Name = listFileHistoryItems[i].strRegKeyPath;
                    }
                    newItem.strTypeResName = "Most Recently used and history lists";
                    newItem.strType = (string)Application.Current.Resources[newItem.strTypeResName];
                    newItem.strDescriptionResName = "History of recently accessed files, visited paths etc in common Windows dialogs and programs.";
                    newItem.strDescription = (string)Application.Current.Resources[newItem.strDescriptionResName];

                    if (!IsItemInList(listExcludeList, newItem))
                    {
                        if (!bExcludeWindowsDefaults || !IsInWhitelist(newItem))
                        {
                            lock (listItems)
                                listItems.Add(newItem);
                        }
                    }

                }
                catch (Exception ex)
                {
                    appLog.Write(MethodBase.GetCurrentMethod().Name + "\n" + ex.Message + "\n" + ex.StackTrace, LogLevel.LogOnlyErrors);
                }
            }
        }
        /// <summary>
        /// Context-menu workers. In custom mode with the COM category off,
        /// SearchCOM_and_ActiveX(listItems, false) runs first on the calling thread and finishes
        /// before any worker starts. Then two CLSID walks (native and Wow6432Node) and two
        /// ContextMenuHandlers walks run; in an all-users scan the same four are repeated against
        /// HKEY_LOCAL_MACHINE. That makes 4 threads, or 8.
        /// </summary>
        private List<Thread> ScanContextMenu(List<RegistryGridItem> listItems)
        {
            List<Thread> listThreads = new List<Thread>();
            if (scanMode == ScanModes.esmCustom && !dictCustomScanCategories[ScanCategories.escCOM_and_ActiveX_missing_compomnents])
            {
                SearchCOM_and_ActiveX(listItems, false);
            }
            listThreads.Add(new Thread(delegate ()
            {
                List<RegistryGridItem> listContMenuCLSIDCommand = new List<RegistryGridItem>();
                SearchRecursiveForInvalidContextMenuCLSIDEntries(
                    VSOpenKey(Registry.ClassesRoot, "CLSID", false),
                    "CLSID",
                    "HKEY_CLASSES_ROOT",
                    listContMenuCLSIDCommand);


                FinishContextMenuScan(
                    listContMenuCLSIDCommand,
                    listItems);

            }));
            listThreads[listThreads.Count - 1].Start();

            listThreads.Add(new Thread(delegate ()
            {
                List<RegistryGridItem> listContMenuCLSIDCommand = new List<RegistryGridItem>();
                SearchRecursiveForInvalidContextMenuCLSIDEntries(
                    VSOpenKey(Registry.ClassesRoot, "Wow6432Node\\CLSID", false),
                    "Wow6432Node\\CLSID",
                    "HKEY_CLASSES_ROOT",
                    listContMenuCLSIDCommand);

                FinishContextMenuScan(
                    listContMenuCLSIDCommand,
                    listItems);

            }));
            listThreads[listThreads.Count - 1].Start();
            if (bScanForAllUsers)
            {
                listThreads.Add(new Thread(delegate ()
                {
                    List<RegistryGridItem> listContMenuCLSIDCommand = new List<RegistryGridItem>();
                    SearchRecursiveForInvalidContextMenuCLSIDEntries(
                        VSOpenKey(Registry.LocalMachine, "SOFTWARE\\Classes\\CLSID", false),
                        "SOFTWARE\\Classes\\CLSID",
                        "HKEY_LOCAL_MACHINE",
                        listContMenuCLSIDCommand);


                    FinishContextMenuScan(
                        listContMenuCLSIDCommand,
                        listItems);

                }));
                listThreads[listThreads.Count - 1].Start();

                listThreads.Add(new Thread(delegate ()
                {
                    List<RegistryGridItem> listContMenuCLSIDCommand = new List<RegistryGridItem>();
                    SearchRecursiveForInvalidContextMenuCLSIDEntries(
                        VSOpenKey(Registry.LocalMachine, "SOFTWARE\\Wow6432Node\\Classes\\CLSID", false),
                        "SOFTWARE\\Wow6432Node\\Classes\\CLSID",
                        "HKEY_LOCAL_MACHINE",
                        listContMenuCLSIDCommand);

                    FinishContextMenuScan(
                        listContMenuCLSIDCommand,
                        listItems);

                }));
                listThreads[listThreads.Count - 1].Start();
            }

            listThreads.Add(new Thread(delegate () //4
            {
                List<RegistryGridItem> listContMenuItems = new List<RegistryGridItem>();
                // The path-entry walks take "\shellex\ContextMenuHandlers" as an extra argument
                // next to the Classes key; the CLSID walks take no such suffix.
                SearchRecursiveForInvalidContextMenuPathEntries(
                    VSOpenKey(Registry.ClassesRoot, "", false),
                    "\\shellex\\ContextMenuHandlers",
                    "",
                    "HKEY_CLASSES_ROOT",
                    listContMenuItems);

                FinishContextMenuScan(
                    listContMenuItems,
                    listItems);

            }));
            listThreads[listThreads.Count - 1].Start();
            listThreads.Add(new Thread(delegate () //5
            {
                List<RegistryGridItem> listContMenuItems = new List<RegistryGridItem>();
                SearchRecursiveForInvalidContextMenuPathEntries(
                    VSOpenKey(Registry.ClassesRoot, "Wow6432Node", false),
                    "\\shellex\\ContextMenuHandlers",
                    "Wow6432Node",
                    "HKEY_CLASSES_ROOT",
                    listContMenuItems);

                FinishContextMenuScan(
                    listContMenuItems,
                    listItems);

            }));
            listThreads[listThreads.Count - 1].Start();
            if (bScanForAllUsers)
            {
                listThreads.Add(new Thread(delegate () //6
                {
                    List<RegistryGridItem> listContMenuItems = new List<RegistryGridItem>();
                    SearchRecursiveForInvalidContextMenuPathEntries(
                        VSOpenKey(Registry.LocalMachine, "SOFTWARE\\Classes", false),
                        "\\shellex\\ContextMenuHandlers",
                        "SOFTWARE\\Classes",
                        "HKEY_LOCAL_MACHINE",
                        listContMenuItems);

                    FinishContextMenuScan(
                        listContMenuItems,
                        listItems);

                }));
                listThreads[listThreads.Count - 1].Start();
                listThreads.Add(new Thread(delegate () //7
                {
                    List<RegistryGridItem> listContMenuItems = new List<RegistryGridItem>();
                    SearchRecursiveForInvalidContextMenuPathEntries(
                        VSOpenKey(Registry.LocalMachine, "SOFTWARE\\WOW6432Node\\Classes", false),
                        "\\shellex\\ContextMenuHandlers",
                        "SOFTWARE\\WOW6432Node\\Classes",
                        "HKEY_LOCAL_MACHINE",
                        listContMenuItems);

                    FinishContextMenuScan(
                        listContMenuItems,
                        listItems);

                }));
                listThreads[listThreads.Count - 1].Start();
            }
            return listThreads;
        }
        /// <summary>
        /// Labels context-menu hits as "Corrupted Context menu commands" and filters them. Up to
        /// eight workers call it at once, each with its own input list but the same output list.
        /// </summary>
        private void FinishContextMenuScan(List<RegistryGridItem> listContMenuItems, List<RegistryGridItem> listItems)
        {
            if (bCancelScan) return;
            for (int i = 0; i < listContMenuItems.Count; i++)
            {
                RegistryGridItem newItem = listContMenuItems[i];
                try
                {
                    newItem.bChecked = false;
                    if (listContMenuItems[i].strValueName.Length > 0)
                    {
                        newItem.Name = listContMenuItems[i].strRegKeyPath + " | " + listContMenuItems[i].strValueName;
                    }
                    else
                    {
                        newItem.Name = listContMenuItems[i].strRegKeyPath;
                    }
                    newItem.strTypeResName = "Corrupted Context menu commands";
                    newItem.strType = (string)Application.Current.Resources[newItem.strTypeResName];
                    newItem.strDescriptionResName = "Context menu commands that will not work due to not existing related file/folder.";
                    newItem.strDescription = (string)Application.Current.Resources[newItem.strDescriptionResName];
                    if (!IsItemInList(listExcludeList, newItem))
                    {
                        if (!bExcludeWindowsDefaults || !IsInWhitelist(newItem))
                        {
                            lock (listItems)
                                listItems.Add(newItem);
                        }
                    }

                }
                catch (Exception ex)
                {
                    appLog.Write(MethodBase.GetCurrentMethod().Name + "\n" + ex.Message + "\n" + ex.StackTrace, LogLevel.LogOnlyErrors);
                }
            }
        }
        /// <summary>
        /// One worker walks SYSTEM\CurrentControlSet\Services under HKEY_LOCAL_MACHINE; this
        /// launcher starts no per-user threads.
        /// </summary>
        private List<Thread> ScanInvalidWindowsServices(List<RegistryGridItem> listItems)
        {
            List<Thread> listThreads = new List<Thread>();

            listThreads.Add(new Thread(delegate ()
            {
                List<RegistryGridItem> listInvalidServices = new List<RegistryGridItem>();
                SearchRecursiveForInvalidServiceEntries(
                    VSOpenKey(Registry.LocalMachine, "SYSTEM\\CurrentControlSet\\Services", false),
                    "SYSTEM\\CurrentControlSet\\Services",
                    "HKEY_LOCAL_MACHINE",
                    listInvalidServices);

                FinishServiceScan(
                    listInvalidServices,
                    listItems);

            }));
            listThreads[listThreads.Count - 1].Start();
            return listThreads;
        }

        /// <summary>
        /// Labels service hits as "Unavailable Windows Services" and filters them like the other
        /// Finish methods, returning early if the scan was cancelled.
        /// </summary>
        private void FinishServiceScan(List<RegistryGridItem> listInvalidServices, List<RegistryGridItem> listItems)
        {
            if (bCancelScan) return;
            for (int i = 0; i < listInvalidServices.Count; i++)
            {
                RegistryGridItem newItem = listInvalidServices[i];
                try
                {
                    newItem.bChecked = false;
                    if (listInvalidServices[i].strValueName.Length > 0)
                    {
                        newItem.Name = listInvalidServices[i].strRegKeyPath + " | " + listInvalidServices[i].strValueName;
                    }
                    else
                    {
                        newItem.Name = listInvalidServices[i].strRegKeyPath;
                    }
                    newItem.strTypeResName = "Unavailable Windows Services";
                    newItem.strType = (string)Application.Current.Resources[newItem.strTypeResName];
                    newItem.strDescriptionResName = "Corrupted Windows services due to missing files.";
                    newItem.strDescription = (string)Application.Current.Resources[newItem.strDescriptionResName];
                    if (!IsItemInList(listExcludeList, newItem))
                    {
                        if (!bExcludeWindowsDefaults || !IsInWhitelist(newItem))
                        {
                            lock (listItems)
                                listItems.Add(newItem);
                        }
                    }

                }
                catch (Exception ex)
                {
                    appLog.Write(MethodBase.GetCurrentMethod().Name + "\n" + ex.Message + "\n" + ex.StackTrace, LogLevel.LogOnlyErrors);
                }
            }
        }
    }
}
