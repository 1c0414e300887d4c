using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Reflection;
using System.Windows;
using System.Threading;
using System.Diagnostics;
using System.Linq;

using Microsoft.Win32;
using System.Security.Principal;
using System.IO;
using System.Web;
using System.Security.Cryptography;

using DalnoLia.Settings;
using static DalnoLia.Utils.Utils;

namespace DalnoLia.Utils
{
    public partial class RegistryScanner
    {
        public ScanModes scanMode;

        public bool bScanForAllUsers = false;

        public Dictionary<ScanCategories, bool> dictCustomScanCategories = new Dictionary<ScanCategories, bool>(); 

        public enum ScanCategories
        {
            escUndefined,
            escCOM_and_ActiveX_missing_compomnents,
            escInvalid_MSI_paths,
            escUnused_file_extensions,
            escEmpty_keys,
            escInvalid_applications_paths,
            escInvalid_Run_at_Windows_Start_up_items,
            escInvalid_Firewall_Rules,
            escMost_Recently_used_and_history_lists,
            escMissing_Shared_Dlls,
            escIncludeList,
            escNot_Used_Shared_Dlls,
            escInvalid_Cache_entries,
            escInvalid_Context_Menu_Commnads,
            escInvalid_Windows_Services,
            escInvalid_System_settings_items,
            escInvalid_Class_keys_items,
            escInvalid_Uninstaller_Data
        }

        private bool bStopWork = false;

        public List<RegistryGridItem> listExcludeList = null;

        // Cache
        public List<string> listCLSIDs = new List<string>();
        public List<string> listCLSIDsx86 = new List<string>();
        public List<string> listTypeLibs = new List<string>();

        public List<string> listLoadedHives = null;
        public List<string> listUsersSids = null;

        private bool bExcludeExternalDrives = false;
        private bool bExcpludeWindowsDefaults = false;
        private bool bHashListRead = false;
        private HashSet<string> dictHash;

        private bool bQuickScanChecked = false;

        public void CancelScan()
        {
            bStopWork = true;
        }

        public ForceScanParams objForceScanParams = new ForceScanParams();

        public List<RegistryGridItem> ScanRegistry(bool bAutoUnloadHives = true)
        {
            try
            {
                // Only one scan may run at a time; the mutex is shared through VSSettings. A
                // failed wait is ignored, so the scan goes ahead without holding the mutex in that
                // case.
                VSSettings.mutexRegScanner.WaitOne();
            }
            catch (Exception ex)
            {
            }
            // The CLSID and type-library caches are filled during a scan and must start empty, or
            // the lists left by the previous run would be reused.
            listCLSIDs.Clear();
            listCLSIDsx86.Clear();
            listTypeLibs.Clear();
            // Resets a cancel from the previous run. Without this, a scan started after CancelScan
            // would return at once with no results.
            bStopWork = false;
            // Reset for each run so no state from the last scan carries over into this one.
            bQuickScanChecked = false;
            long lTemp = 0;

            // The setting is stored as a number; only 1 turns the option on, and any other value
            // turns it off.
            VSSettings.VSGetSettings(@"Cleaner\", "Exclude paths from external drives", out lTemp, VSSettings.DEF_EXCLUDE_EXTERNAL_DRIVES);
            if (lTemp == 1)
                bExcludeExternalDrives = true;
            else
                bExcludeExternalDrives = false;

            // The drive list is rebuilt only when the option is on. When it is off,
            // listLogicalDrives keeps whatever it held before.
            if (bExcludeExternalDrives)
            {
                listLogicalDrives = new List<string>();
                DriveInfo[] arrDrives = DriveInfo.GetDrives();
                foreach (DriveInfo di in arrDrives)
                    listLogicalDrives.Add(di.Name);
            }

            VSSettings.VSGetSettings(@"Cleaner\", "Exclude Windows defaults", out lTemp, VSSettings.DEF_EXCLUDE_WINDOWS_DEAFULTS);
            if (lTemp == 1)
                bExcpludeWindowsDefaults = true;
            else
                bExcpludeWindowsDefaults = false;
            List<RegistryGridItem> listGridItems;
            List<string> listStrIncludeList;
            List<List<Thread>> listResult;

            // The exclude list is reloaded for every scan, so edits made in Options apply to the
            // next run without a restart.
            listExcludeList = Utils.LoadExcludeList();
            // Starts empty so that UnloadHives has nothing to unload when other users are not
            // scanned.
            listLoadedHives = new List<string>();
            if (bScanForAllUsers)
            {
                // The other users' hives must be loaded before any worker thread opens a key under
                // HKEY_USERS.
                listLoadedHives = Utils.VSLoadAllUserHives();

                RegistryKey rkProfileLists = Utils.VSOpenKey(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList", false);
                // Every subkey of ProfileList is taken as a user SID. These SIDs are prefixed to
                // paths opened under HKEY_USERS.
                listUsersSids = new List<string>(Utils.VSGetSubKeyNames(rkProfileLists));

                SecurityIdentifier sidCurr = System.Security.Principal.WindowsIdentity.GetCurrent().User; // SID of currect user
                // The current user is left out because the workers already scan that user through
                // HKEY_CURRENT_USER. Keeping it would report the same entries twice.
                listUsersSids.Remove(sidCurr.Value); // remove SID of current user
            }

            listGridItems = new List<RegistryGridItem>();

            listStrIncludeList = new List<string>();
            listResult = new List<List<Thread>>();
            
            // A forced scan replaces every category scan; none of the branches below run in this
            // mode.
            if (scanMode == ScanModes.esmForced)
            {
                listResult.Add(ScanForced(listGridItems));
            }
            else
            {
                // Each category runs when it is ticked in custom mode, or when the mode is at
                // least as deep as the category's level. The category test relies on ScanModes
                // being ordered from shallow to deep. The dictionary must hold a key for every
                // category checked in custom mode, or the lookup throws KeyNotFoundException.
                if (scanMode == ScanModes.esmCustom && dictCustomScanCategories[ScanCategories.escCOM_and_ActiveX_missing_compomnents] || scanMode >= ScanModes.esmThorough)
                {
                    listResult.Add(ScanCOMandActivex(listGridItems));
                }

                if (scanMode == ScanModes.esmCustom && dictCustomScanCategories[ScanCategories.escInvalid_MSI_paths] || scanMode >= ScanModes.esmThorough)
                {
                    listResult.Add(ScanInvalidMSIpaths(listGridItems));
                }

                if (scanMode == ScanModes.esmCustom && dictCustomScanCategories[ScanCategories.escUnused_file_extensions] || scanMode >= ScanModes.esmThorough)
                {
                    listResult.Add(ScanUnusedFileExtensions(listGridItems));
                }

                // Empty keys are included only from the MostThorough level up.
                if ((scanMode == ScanModes.esmCustom && dictCustomScanCategories[ScanCategories.escEmpty_keys]) || scanMode >= ScanModes.esmMostThorough)
                {
                    // This check repeats the outer condition, so it never changes the result.
                    if (scanMode != ScanModes.esmCustom || dictCustomScanCategories[ScanCategories.escEmpty_keys])
                    {
                        listResult.Add(ScanEmptyKeys(listGridItems));
                    }
                }

                if (scanMode == ScanModes.esmCustom && dictCustomScanCategories[ScanCategories.escInvalid_applications_paths] || scanMode >= ScanModes.esmMedium)
                {
                    listResult.Add(ScanInvalidAppPatsh(listGridItems));
                }

                if (scanMode == ScanModes.esmCustom && dictCustomScanCategories[ScanCategories.escInvalid_Run_at_Windows_Start_up_items] || scanMode >= ScanModes.esmMedium)
                {
                    listResult.Add(ScanInvalidRunAtStartupItems(listGridItems));
                }

                if (scanMode == ScanModes.esmCustom && dictCustomScanCategories[ScanCategories.escInvalid_Firewall_Rules] || scanMode >= ScanModes.esmMedium)
                {
                    listResult.Add(ScanInvalidFirewallItems(listGridItems));
                }

                // MRU and history lists are scanned only when picked in custom mode. No preset
                // depth includes them.
                if (scanMode == ScanModes.esmCustom && dictCustomScanCategories[ScanCategories.escMost_Recently_used_and_history_lists])
                {
                    listResult.Add(ScanMostRecentlyUsedList(listGridItems));
                }

                // In every non-custom mode, both shared-DLL keys are searched. Unlike the other
                // categories, this search and the include-list pass below run on the calling
                // thread, alongside the workers that have already started.
                if (scanMode != ScanModes.esmCustom || dictCustomScanCategories[ScanCategories.escMissing_Shared_Dlls] || dictCustomScanCategories[ScanCategories.escNot_Used_Shared_Dlls])
                {
                    // shared dlls
                    SearchSharedDLLs(Utils.VSOpenKey(Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\SharedDlls", false), listStrIncludeList, listGridItems);
                    SearchSharedDLLs(Utils.VSOpenKey(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\SharedDLLs", false), listStrIncludeList, listGridItems);
                }

                // Include list
                if (scanMode != ScanModes.esmCustom || dictCustomScanCategories[ScanCategories.escIncludeList])
                {
                    // Only include-list entries the user has ticked are turned into results. An
                    // entry whose key no longer exists is skipped without a message.
                    List<RegistryGridItem> listIncItems = Utils.LoadIncludeList();
                    foreach (RegistryGridItem item in listIncItems)
                    {
                        if (item.bCheckedExcInc == true)
                        {

                            RegistryKey rk = Utils.VSOpenKey(item.GetRoot(), item.GetPathWithoutRoot(), false);
                            if (rk != null)
                            {
                                if (item.bIsKey)
                                {
                                    // A key with subkeys is reported as a single item for the
                                    // whole key. A key without subkeys yields one item for each of
                                    // its values.
                                    if (item.bIncludeSubkeys)
                                    {
                                        RegistryGridItem itemNew = new RegistryGridItem();
                                        itemNew.strRegKeyPath = rk.Name;
                                        itemNew.Name = rk.Name;
                                        itemNew.bIsKey = true;
                                        itemNew.strValueName = "";
                                        itemNew.strTypeResName = "Include List";
                                        itemNew.strType = (string)Application.Current.Resources[itemNew.strTypeResName];
                                        itemNew.strDescriptionResName = "Items set in Options-> Registry Cleaner-> Include List.";
                                        itemNew.strDescription = (string)Application.Current.Resources[itemNew.strDescriptionResName];
                                        itemNew.Value = rk.Name;
                                        itemNew.objValueNative = itemNew.Value;

                                        // Whole-key items are tested against the exclude list and
                                        // the Windows-defaults whitelist before AddWholeKey reads
                                        // the key's contents.
                                        if (!Utils.IsItemInList(listExcludeList, itemNew) && ((!bExcpludeWindowsDefaults) || !WhiteLists.IsInWhitelist(itemNew)))
                                        {
                                            AddWholeKey(rk, itemNew);
                                            listGridItems.Add(itemNew);
                                        }
                                    }
                                    else
                                    {
                                        foreach (string strValueName in rk.GetValueNames())
                                        {
                                            RegistryGridItem itemNew = new RegistryGridItem();
                                            itemNew.strRegKeyPath = rk.Name;
                                            itemNew.Name = rk.Name + RegistryGridItem.VALUE_SEPARATOR + strValueName;
                                            itemNew.bIsKey = false;
                                            itemNew.strValueName = strValueName;
                                            itemNew.strTypeResName = "Include List";
                                            itemNew.strType = (string)Application.Current.Resources[itemNew.strTypeResName];
                                            itemNew.strDescriptionResName = "Items set in Options-> Registry Cleaner-> Include List.";
                                            itemNew.strDescription = (string)Application.Current.Resources[itemNew.strDescriptionResName];

                                            if (!Utils.IsItemInList(listExcludeList, itemNew))
                                            {
                                                if ((!bExcpludeWindowsDefaults) || !WhiteLists.IsInWhitelist(itemNew))
                                                {
                                                    itemNew.FormatAndSaveValueData(rk);
                                                    listGridItems.Add(itemNew);
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // A single included value is reported only if it still exists
                                    // in the key.
                                    if (rk.GetValue(item.strValueName) != null)
                                    {
                                        RegistryGridItem itemNew = new RegistryGridItem();
                                        itemNew.strRegKeyPath = rk.Name;
                                        itemNew.Name = rk.Name + RegistryGridItem.VALUE_SEPARATOR + item.strValueName;
                                        itemNew.bIsKey = false;
                                        itemNew.strValueName = item.strValueName;
                                        itemNew.strTypeResName = "Include List";
                                        itemNew.strType = (string)Application.Current.Resources[itemNew.strTypeResName];
                                        itemNew.strDescriptionResName = "Items set in Options-> Registry Cleaner-> Include List.";
                                        itemNew.strDescription = (string)Application.Current.Resources[itemNew.strDescriptionResName];

                                        if (!Utils.IsItemInList(listExcludeList, itemNew))
                                        {
                                            if ((!bExcpludeWindowsDefaults) || !WhiteLists.IsInWhitelist(itemNew))
                                            {
                                                itemNew.FormatAndSaveValueData(rk);
                                                listGridItems.Add(itemNew);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                if (scanMode == ScanModes.esmCustom && dictCustomScanCategories[ScanCategories.escInvalid_Cache_entries] || scanMode >= ScanModes.esmMedium)
                {            
                    listResult.Add(ScanCacheEntries(listGridItems));
                }

                if (scanMode == ScanModes.esmCustom && dictCustomScanCategories[ScanCategories.escInvalid_Context_Menu_Commnads] || scanMode >= ScanModes.esmThorough)
                {            
                    listResult.Add(ScanContextMenu(listGridItems));
                }

                if (scanMode == ScanModes.esmCustom && dictCustomScanCategories[ScanCategories.escInvalid_Windows_Services] || scanMode >= ScanModes.esmThorough)
                {
                    listResult.Add(ScanInvalidWindowsServices(listGridItems));
                }

                if (scanMode == ScanModes.esmCustom &&  dictCustomScanCategories[ScanCategories.escInvalid_System_settings_items] || scanMode >= ScanModes.esmMedium)
                {
                    listResult.Add(ScanInvalidSystemSettingsItems(listGridItems));
                }

                // Class keys are included only from the MostThorough level up.
                if ((scanMode == ScanModes.esmCustom &&dictCustomScanCategories[ScanCategories.escInvalid_Class_keys_items]) || scanMode >= ScanModes.esmMostThorough)
                {
                    listResult.Add(ScanInvalidClassItems(listGridItems));
                }

                if (scanMode == ScanModes.esmCustom && dictCustomScanCategories[ScanCategories.escInvalid_Uninstaller_Data] || scanMode >= ScanModes.esmThorough)
                {
                    listResult.Add(ScanInvalidUninstallerData(listGridItems));
                }
            }

         
            // Waits for every worker thread, including cancelled ones, before touching the hives
            // or releasing the mutex. Workers add to listGridItems until they finish.
            foreach (List<Thread> thr in listResult)
            {               
                foreach (Thread t in thr)
                {
                    t.Join();
                }
            }

            // Hives are unloaded here only when the caller asked not to auto-unload them. With the
            // default value of true, unloading is left to the caller through UnloadHives.
            if (bScanForAllUsers && !bAutoUnloadHives)
                    UnloadHives();
            
            // Released on every path that reaches this line. An exception thrown earlier in the
            // method leaves the mutex held.
            VSSettings.mutexRegScanner.ReleaseMutex();
            
            // A cancelled scan returns null, not a partial list; callers must check for this.
            if (bStopWork)
                return null;
            
            return listGridItems;
        }

       /// <summary>
       /// Unloads the hives loaded by the last all-users scan. It does nothing when none were
       /// loaded.
       /// </summary>
       public void UnloadHives()
        {
            if(listLoadedHives == null)
                return;

            if(listLoadedHives.Count == 0)
                return;
            
            Utils.VSUnLoadHives(listLoadedHives);

        }

        #region COM and Actvex
        /// <summary>
        /// Starts one thread for each installer key: 64-bit Uninstall, WOW6432Node Uninstall, and
        /// Installer\Products. Each thread returns at once and is joined in ScanRegistry.
        /// </summary>
        List<Thread> ScanInvalidMSIpaths(List<RegistryGridItem> listItems)
        {
            List<Thread> listThreads = new List<Thread> { new Thread(FormWorkerInvalidMSIpathsUninstall) };
            listThreads[listThreads.Count - 1].Start();
            listThreads.Add(new Thread(FormWorkerInvalidMSIpathsUninstallWow64));
            listThreads[listThreads.Count - 1].Start();
            listThreads.Add(new Thread(FormWorkerInvalidMSIpathsInstallerProducts));
            listThreads[listThreads.Count - 1].Start();

            return listThreads;

            void FormWorkerInvalidMSIpathsUninstall()
            {
                List<RegistryGridItem> listTemp = new List<RegistryGridItem>();
                SearchMsiPaths(VSOpenKey(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", false), listTemp);
                // Each thread collects into its own list and only then merges into the list shared
                // by all threads.
                FillInvalidMSIpaths(listTemp, listItems);
            }

            void FormWorkerInvalidMSIpathsUninstallWow64()
            {
                List<RegistryGridItem> listTemp = new List<RegistryGridItem>();
                SearchMsiPaths(VSOpenKey(Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall", false), listTemp);
                FillInvalidMSIpaths(listTemp, listItems);
            }

            void FormWorkerInvalidMSIpathsInstallerProducts()
            {
                List<RegistryGridItem> listTemp = new List<RegistryGridItem>();
                SearchMsiPaths(VSOpenKey(Registry.LocalMachine, @"SOFTWARE\Classes\Installer\Products", false), listTemp);
                FillInvalidMSIpaths(listTemp, listItems);
            }
        }

        /// <summary>
        /// Labels raw hits as invalid MSI paths, filters out excluded and whitelisted items, and
        /// appends the rest to listItems. Nothing is added once a cancel has been seen. An item
        /// that throws is logged and skipped, and the loop continues.
        /// </summary>
        void FillInvalidMSIpaths(List<RegistryGridItem> a, List<RegistryGridItem> listItems)
        {
            if (bStopWork)
                return;


            for (int i = 0; i < a.Count; i++)
            {
                RegistryGridItem item = a[i];
                try
                {
                    // Found items start unticked in the review grid.
                    item.bChecked = false;

                    // Name is used to match against the exclude list, so it must be set before
                    // IsItemInList. It takes the form key path, VALUE_SEPARATOR, value name, or
                    // just the key path for a hit on the key itself.
                    if (a[i].strValueName.Length > 0)
                        item.Name = a[i].strRegKeyPath + RegistryGridItem.VALUE_SEPARATOR + a[i].strValueName;
                    else
                        item.Name = a[i].strRegKeyPath;

                    // When no data is shown, the value name is used in its place, so the grid cell
                    // is never empty.
                    if (item.Value == null || item.Value.Length == 0)
                        item.Value = item.strValueName;


                    item.strTypeResName = "Invalid MSI paths";
                    // The type and description are looked up as WPF resources keyed by their
                    // English text. A missing key gives null.
                    item.strType = (string)Application.Current.Resources[item.strTypeResName];
                    item.strDescriptionResName = "Missing files and folders related to Microsoft software installer based installations.";
                    item.strDescription = (string)Application.Current.Resources[item.strDescriptionResName];

                    if (Utils.IsItemInList(listExcludeList, item))
                        continue;
                    if (bExcpludeWindowsDefaults && WhiteLists.IsInWhitelist(item))
                        continue;

                    // listItems is shared by several worker threads and is written here without a
                    // lock.
                    listItems.Add(item);
                }
                catch (Exception ex)
                {
                    appLog.Write(MethodBase.GetCurrentMethod().Name + "\n" + ex.Message + "\n" + ex.StackTrace, LogLevel.LogOnlyErrors);
                }
            }

            return;
        }

        List<Thread> ScanUnusedFileExtensions(List<RegistryGridItem> listItems)
        {
            // These are used to find file extensions associated with uninstall commands only. Sadly most of these are not available in HKEY_CLASSES_ROOT
            string[] arrCommonUninstallKeyValues = new string[] { "\\shell\\uninstall", "\\shell\\change", "\\shell\\changeinstall", "\\shell\\repair" };

            List<Thread> listThreads = new List<Thread>();


            Thread t = new Thread(FormWorker4UnusedFileExtensions);
            t.Start();      // subkey "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\FileExts"
            listThreads.Add(t);

            Thread t2 = new Thread(FormWorker4UnusedFileExtensions_CLASSES_ROOT);
            t2.Start();
            listThreads.Add(t2);

            // Starts one extra thread for each other user's FileExts key. Each lambda captures its
            // own loop variable, so each thread gets its own SID.
            if (bScanForAllUsers)
            {
                foreach (string sidUser in listUsersSids)
                {
                    Thread t3 = new Thread(() => SearchUnusedFileExtensions(sidUser));
                    t3.Start();
                    listThreads.Add(t3);
                }

            }

            Thread t5 = new Thread(FormWorker4KnownContentTypes);
            t5.Start();      // subkey "SOFTWARE\\Classes\\MIME\\Database\\Content Type"
            listThreads.Add(t5);

            // Reads the same Content Type key as t5, but runs a string search instead of listing
            // the key.
            Thread t6 = new Thread(SearchKnownContentTypes);
            t6.Start();     // subkey "SOFTWARE\\Classes\\MIME\\Database\\Content Type"
            listThreads.Add(t6);

            return listThreads;

            void FormWorker4UnusedFileExtensions()
            {
                List<RegistryGridItem> listTemp = new List<RegistryGridItem>();

                RegistryKey rkFileExtensions = VSOpenKey(Registry.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\FileExts", false);
                SearchForUnusedFileExtensions(rkFileExtensions, arrCommonUninstallKeyValues, listTemp);

                FillUnsedFileExtensions(listTemp, listItems);
            }

            void SearchUnusedFileExtensions(string sidUser)
            {
                string strSubKeyName = sidUser + @"\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\FileExts";
                RegistryKey rkFileExtensions = VSOpenKey(Registry.Users, strSubKeyName, false);

                List<RegistryGridItem> listTemp = new List<RegistryGridItem>();
                // A user's hive may lack this key, so the search is skipped for that user. The
                // fill step still runs and adds nothing.
                if(rkFileExtensions != null)
                    SearchForUnusedFileExtensions(rkFileExtensions, arrCommonUninstallKeyValues, listTemp);
                FillUnsedFileExtensions(listTemp, listItems);
            }

            void FormWorker4UnusedFileExtensions_CLASSES_ROOT()
            {
                List<RegistryGridItem> listTemp = new List<RegistryGridItem>();

                RegistryKey rkClassesRoot = VSOpenKey(Registry.CurrentUser, @"SOFTWARE\Classes", false);
                SearchForUnusedFileExtensions_CLASSES_ROOT(rkClassesRoot, arrCommonUninstallKeyValues, listTemp);

                FillUnsedFileExtensions(listTemp, listItems);
            }

            void FormWorker4KnownContentTypes()
            {
                List<RegistryGridItem> listTemp = new List<RegistryGridItem>();

                RegistryKey rkContetTypes = VSOpenKey(Registry.CurrentUser, @"SOFTWARE\Classes\MIME\Database\Content Type", false);
                RegistryKeyToList(rkContetTypes, true, true, listTemp);

                FillUnsedFileExtensions(listTemp, listItems);
            }

            void SearchKnownContentTypes()
            {
                List<RegistryGridItem> listTemp = new List<RegistryGridItem>();

                RegistryKey rkContentTypes = VSOpenKey(Registry.CurrentUser, @"SOFTWARE\Classes\MIME\Database\Content Type", false);
                SearchRecursiveForString(rkContentTypes, "", listTemp, typeOfSearch: ScanCategories.escUnused_file_extensions);

                FillUnsedFileExtensions(listTemp, listItems);
            }

        }

        /// <summary>
        /// Same filtering as FillInvalidMSIpaths. Null entries are skipped because some searches
        /// can leave nulls in the temp list.
        /// </summary>
        void FillUnsedFileExtensions(List<RegistryGridItem> a, List<RegistryGridItem> listItems)
        {
            if (bStopWork)
                return;

            for (int i = 0; i < a.Count; i++)
            {
                RegistryGridItem item = a[i];
                if (item != null)
                {
                    try
                    {
                        item.bChecked = false;

                        if (a[i].strValueName.Length > 0)
                            item.Name = a[i].strRegKeyPath + RegistryGridItem.VALUE_SEPARATOR + a[i].strValueName;
                        else
                            item.Name = a[i].strRegKeyPath;

                        item.strTypeResName = "Unused file extensions";
                        item.strType = (string)Application.Current.Resources[item.strTypeResName];
                        item.strDescriptionResName = "File extensions that are not associated with any program.";
                        item.strDescription = (string)Application.Current.Resources[item.strDescriptionResName];

                        if (Utils.IsItemInList(listExcludeList, item))
                            continue;
                        if (bExcpludeWindowsDefaults && WhiteLists.IsInWhitelist(item))
                            continue;

                        listItems.Add(item);
                    }
                    catch (Exception ex)
                    {
                        appLog.Write(MethodBase.GetCurrentMethod().Name + "\n" + ex.Message + "\n" + ex.StackTrace, LogLevel.LogOnlyErrors);
                    }
                }
            }

            return;
        }

        List<Thread> ScanInvalidFirewallItems(List<RegistryGridItem> listItems)
        {
            // All three firewall profiles are searched on one thread into a single temp list.
            List<Thread> listThreads = new List<Thread> { new Thread(FormWorkerInvalidFirewall) };
            listThreads[listThreads.Count - 1].Start();

            return listThreads;

            void FormWorkerInvalidFirewall()
            {
                List<RegistryGridItem> listTemp = new List<RegistryGridItem>();
                SearchInvalidFirewallItems(VSOpenKey(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\DomainProfile\AuthorizedApplications\List", false), listTemp);
                SearchInvalidFirewallItems(VSOpenKey(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\PublicProfile\AuthorizedApplications\List", false), listTemp);
                SearchInvalidFirewallItems(VSOpenKey(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\StandardProfile\AuthorizedApplications\List", false), listTemp);
                FillInvalidFirewallItems(listTemp, listItems);
            }
        }

        void FillInvalidFirewallItems(List<RegistryGridItem> a, List<RegistryGridItem> listItems)
        {
            if (bStopWork)
                return;


            for (int i = 0; i < a.Count; i++)
            {
                RegistryGridItem item = a[i];
                try
                {
                    item.bChecked = false;

                    if (a[i].strValueName.Length > 0)
                        item.Name = a[i].strRegKeyPath + RegistryGridItem.VALUE_SEPARATOR + a[i].strValueName;
                    else
                        item.Name = a[i].strRegKeyPath;

                    item.strTypeResName = "Invalid Firewall Rules";
                    item.strType = (string)Application.Current.Resources[item.strTypeResName];
                    item.strDescriptionResName = "Firewall rules related to missing files or invalid paths.";
                    item.strDescription = (string)Application.Current.Resources[item.strDescriptionResName];

                    if (Utils.IsItemInList(listExcludeList, item))
                        continue;
                    if (bExcpludeWindowsDefaults && WhiteLists.IsInWhitelist(item))
                        continue;


                    listItems.Add(item);
                }
                catch (Exception ex)
                {
                    appLog.Write(MethodBase.GetCurrentMethod().Name + "\n" + ex.Message + "\n" + ex.StackTrace, LogLevel.LogOnlyErrors);
                }
            }

            return;
        }
        #endregion

        #region ForceScan

        /// <summary>
        /// Scanning the entire registry starts six threads that all run FormWorker4ForcedScan.
        /// </summary>
        List<Thread> ScanForced(List<RegistryGridItem> listItems)
        {
            List<Thread> listThreads = new List<Thread>();
            if (objForceScanParams.bScanEntireRegistry)
            {
                Thread t = new Thread(FormWorker4ForcedScan);
                t.Start();
                listThreads.Add(t);

                Thread t2 = new Thread(FormWorker4ForcedScan);
                t2.Start();
                listThreads.Add(t2);

                Thread t3 = new Thread(FormWorker4ForcedScan);
                t3.Start();
                listThreads.Add(t3);

                Thread t4 = new Thread(FormWorker4ForcedScan);
                t4.Start();
                listThreads.Add(t4);

                Thread t5 = new Thread(FormWorker4ForcedScan);
                t5.Start();
                listThreads.Add(t5);

                Thread t51 = new Thread(FormWorker4ForcedScan);
                t51.Start();
                listThreads.Add(t51);
            }
            else
            {
                // A path scan runs on the calling thread, so the returned list is empty and the
                // join loop in ScanRegistry has nothing to wait for.
                List<RegistryGridItem> listTemp = new List<RegistryGridItem>();
                RegistryKey rkRoot = GetRegKeyRootFromString(objForceScanParams.strScanInPath);
                // An unknown root name ends the forced scan with no results.
                if (rkRoot == null)
                    return listThreads;
                string strKeyPath = GetPathWithoutRootFromString(objForceScanParams.strScanInPath);
                RegistryKey rkScanIn = rkRoot;
                // An empty path after the root means the whole root hive is searched.
                if (strKeyPath.Length > 0)
                    rkScanIn = rkRoot.OpenSubKey(strKeyPath);

                Stopwatch sw = new Stopwatch();
                sw.Start();
                SearchRecursiveForString(
                    rkScanIn,
                    objForceScanParams.strSearchTerm,
                    listTemp,
                    bCheckKeyName: objForceScanParams.bCheckKeyName,
                    bCheckValueName: objForceScanParams.bCheckValueName,
                    bCheckValueData: objForceScanParams.bCheckValueData,
                    bMatchWholeString: objForceScanParams.bMatchWholeString,
                    bMatchCase: objForceScanParams.bMatchCase,
                    bForceScan: true);

                FillForced(listTemp, listItems);

                listTemp.Clear();

                sw.Stop();
                TimeSpan ts = sw.Elapsed;
            }
            return listThreads;
        }

        void FillForced(List<RegistryGridItem> a, List<RegistryGridItem> listItems)
        {
            if (bStopWork)
                return;


            for (int i = 0; i < a.Count; i++)
            {
                RegistryGridItem item = a[i];
                try
                {
                    item.bChecked = false;

                    if (a[i].strValueName.Length > 0)
                        item.Name = a[i].strRegKeyPath + RegistryGridItem.VALUE_SEPARATOR + a[i].strValueName;
                    else
                        item.Name = a[i].strRegKeyPath;

                    item.strTypeResName = "Forced";
                    item.strType = (string)Application.Current.Resources[item.strTypeResName];
                    item.strDescriptionResName = "Found by forced scan";
                    item.strDescription = (string)Application.Current.Resources[item.strDescriptionResName];

                    if (Utils.IsItemInList(listExcludeList, item))
                        continue;
                    if (bExcpludeWindowsDefaults && WhiteLists.IsInWhitelist(item))
                        continue;

                    listItems.Add(item);
                }
                catch (Exception ex)
                {
                    appLog.Write(MethodBase.GetCurrentMethod().Name + "\n" + ex.Message + "\n" + ex.StackTrace, LogLevel.LogOnlyErrors);
                }

            }

            return;
        }

        #endregion

        #region Most Recently Used Lists and History Lists

        List<Thread> ScanMostRecentlyUsedList(List<RegistryGridItem> listItems)
        {
            List<Thread> listThreads = new List<Thread>();

            Thread t = new Thread(FormWorker4MRU);
            t.Start();
            listThreads.Add(t);
            if (bScanForAllUsers)
            {
                // All other users are handled one after another on a single thread into one temp
                // list.
                Thread t2 = new Thread(FormWorker4MRUallUsers);
                t2.Start();
                listThreads.Add(t2);
            }

            return listThreads;

            void FormWorker4MRU()
            {
                List<RegistryGridItem> listTemp = new List<RegistryGridItem>();

                RegistryKey rkExplorer = VSOpenKey(Registry.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer", false);
                SearchRegistryForMostRecentlyUsedList(rkExplorer, listTemp);

                FillMostRecentlyUsedList(listTemp, listItems);
            }

            void FormWorker4MRUallUsers()
            {
                List<RegistryGridItem> listTemp = new List<RegistryGridItem>();

                foreach (string sid in listUsersSids)
                {
                    RegistryKey rkExplorer = VSOpenKey(Registry.Users, sid + @"\" + @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer", false);
                    SearchRegistryForMostRecentlyUsedList(rkExplorer, listTemp);
                }

                FillMostRecentlyUsedList(listTemp, listItems);
            }

        }

        void FillMostRecentlyUsedList(List<RegistryGridItem> a, List<RegistryGridItem> listItems)
        {
            if (bStopWork)
                return;


            for (int i = 0; i < a.Count; i++)
            {
                RegistryGridItem item = a[i];
                try
                {
                    item.bChecked = false;

                    if (a[i].strValueName.Length > 0)
                        item.Name = a[i].strRegKeyPath + RegistryGridItem.VALUE_SEPARATOR + a[i].strValueName;
                    else
                        item.Name = a[i].strRegKeyPath;

                    item.strTypeResName = "Most Recently used and history lists";
                    item.strType = (string)Application.Current.Resources[item.strTypeResName];
                    item.strDescriptionResName = "History of recently accessed files, visited paths etc in common Windows dialogs and programs.";
                    item.strDescription = (string)Application.Current.Resources[item.strDescriptionResName];

                    if (Utils.IsItemInList(listExcludeList, item))
                        continue;
                    if (bExcpludeWindowsDefaults && WhiteLists.IsInWhitelist(item))
                        continue;

                    listItems.Add(item);
                }
                catch (Exception ex)
                {
                    appLog.Write(MethodBase.GetCurrentMethod().Name + "\n" + ex.Message + "\n" + ex.StackTrace, LogLevel.LogOnlyErrors);
                }
            }

            return;
        }

        #endregion

        #region ContextMenu

        List<Thread> ScanContextMenu(List<RegistryGridItem> listItems)
        {
            List<Thread> listThreads = new List<Thread>();

            // When COM/ActiveX is not ticked in custom mode, the CLSID command list is not built
            // by that scan. It is built here, before the threads start, because
            // SearchRecursiveForString needs it to check CLSIDs.
            if (scanMode == ScanModes.esmCustom && !dictCustomScanCategories[ScanCategories.escCOM_and_ActiveX_missing_compomnents])
                FormCommandList(listItems, false);      // we need this list in SearchRecursiveForString method to scan for CLSIDs


            Thread t = new Thread(FormWorker4ContextMenu);
            t.Start();      // subkey SOFTWARE\\Classes\\CLSID
            listThreads.Add(t);

            Thread t2 = new Thread(FormWorker4CLSIDmissingComponents);
            t2.Start();     // subkey HKEY_CLASSES_ROOT\CLSID
            listThreads.Add(t2);

            if (bScanForAllUsers)
            {
                Thread t3 = new Thread(FormWorker4ContextMenuAllUsers);
                t3.Start();     // subkey %SID%\Software\Classes\CLSID
                listThreads.Add(t3);

                Thread t31 = new Thread(FormWorker4CLSIDmissingComponentsAllUsers);
                t31.Start();     // subkey %SID%\Software\Classes\CLSID
                listThreads.Add(t31);
            }

            Thread t4 = new Thread(FormWorker_SOFTWARE_Classes_ContextMenuHandlers);
            t4.Start();     // subkey SOFTWARE\Classes\<ext>\shellex\ContextMenuHandlers
            listThreads.Add(t4);

            Thread t41 = new Thread(FormWorker_CLASSES_ROOT_ContextMenuHandlers);
            t41.Start();     // subkey CLASSES_ROOT\<ext>\shellex\ContextMenuHandlers
            listThreads.Add(t41);

            if (bScanForAllUsers)
            {
                Thread t5 = new Thread(FormWorker_SOFTWARE_Classes_ContextMenuHandlers_AllUsers);
                t5.Start();     // subkey SOFTWARE\Classes\<ext>\shellex\ContextMenuHandlers
                listThreads.Add(t5);

                Thread t51 = new Thread(FormWorker_User_Classes_ContextMenuHandlers_AllUsers);
                t51.Start();     // subkey %SID%\SOFTWARE\Classes\<ext>\shellex\ContextMenuHandlers
                listThreads.Add(t51);
            }

            return listThreads;

            void FormWorker4ContextMenu()
            {
                List<RegistryGridItem> listTemp = new List<RegistryGridItem>();

                RegistryKey rkContextMenu = VSOpenKey(Registry.ClassesRoot, @"SOFTWARE\Classes\CLSID", false);
                SearchRecursiveForString(rkContextMenu, "", listTemp, typeOfSearch: ScanCategories.escInvalid_Context_Menu_Commnads);

                FillContextMenu(listTemp, listItems);
            }

            void FormWorker4ContextMenuAllUsers()
            {
                List<RegistryGridItem> listTemp = new List<RegistryGridItem>();
                foreach (string sid in listUsersSids)
                {
                    string strSubKeyName = sid + @"\Software\Classes\CLSID";
                    RegistryKey rkContextMenu = VSOpenKey(Registry.Users, strSubKeyName, false);

                    SearchRecursiveForString(rkContextMenu, "", listTemp, typeOfSearch: ScanCategories.escInvalid_Context_Menu_Commnads);

                    // Fills and clears the list once per user, so each user's hits are added only
                    // once.
                    FillContextMenu(listTemp, listItems);

                    listTemp.Clear();
                }
            }

            void FormWorker4CLSIDmissingComponents()
            {
                List<RegistryGridItem> listTemp = new List<RegistryGridItem>();

                RegistryKey rkCLSID_CLASSES_ROOT = VSOpenKey(Registry.ClassesRoot, @"CLSID", false);
                SearchRecursiveForString(rkCLSID_CLASSES_ROOT, "", listTemp, typeOfSearch: ScanCategories.escCOM_and_ActiveX_missing_compomnents);

                FillCLSIDmissingComponents(listTemp, listItems);
            }

            void FormWorker4CLSIDmissingComponentsAllUsers()
            {
                List<RegistryGridItem> listTemp = new List<RegistryGridItem>();

                foreach (string sid in listUsersSids)
                {
                    string strSubKeyName = sid + @"\Software\Classes\CLSID";
                    RegistryKey rkCLSID_CLASSES_ROOT = VSOpenKey(Registry.Users, strSubKeyName, false);
                    SearchRecursiveForString(rkCLSID_CLASSES_ROOT, "", listTemp, typeOfSearch: ScanCategories.escCOM_and_ActiveX_missing_compomnents);
                }

                FillCLSIDmissingComponents(listTemp, listItems);
            }

            void FormWorker_SOFTWARE_Classes_ContextMenuHandlers()
            {
                List<RegistryGridItem> listTemp = new List<RegistryGridItem>();

                RegistryKey rkContextMenu = VSOpenKey(Registry.ClassesRoot, @"SOFTWARE\Classes", false);
                SearchRecursiveForString(rkContextMenu, "\\shellex\\ContextMenuHandlers", listTemp, typeOfSearch: ScanCategories.escInvalid_Context_Menu_Commnads);

                FillContextMenu(listTemp, listItems);
            }

            void FormWorker_CLASSES_ROOT_ContextMenuHandlers()
            {
                List<RegistryGridItem> listTemp = new List<RegistryGridItem>();

                RegistryKey rkContextMenu = VSOpenKey(Registry.ClassesRoot, "", false);
                string strSearchIn = "\\shellex\\ContextMenuHandlers";
                string strSearchTerm = "";
                int iKeysToSkip = 0;
                // Walks every top-level class key and searches only its
                // shellex\ContextMenuHandlers subkey.
                foreach (string strSubKeyName in rkContextMenu.GetSubKeyNames())
                {
                    if (bStopWork)
                        return;

                    // A key named HKEY_CLASSES_ROOT is swapped for the predefined
                    // Registry.ClassesRoot instance before subkeys are opened from it.
                    if (rkContextMenu.Name.Equals("HKEY_CLASSES_ROOT"))
                        rkContextMenu = Registry.ClassesRoot;

                    RegistryKey rk = VSOpenKey(rkContextMenu, strSubKeyName + strSearchIn);

                    if (rk == null)
                        continue;

                    SearchRecursiveForString(rk, strSearchTerm, listTemp, keysToSkip: iKeysToSkip, bCheckKeyName: true, typeOfSearch: ScanCategories.escInvalid_Context_Menu_Commnads);

                    FillContextMenu(listTemp, listItems);
                    // The temp list is cleared after each key, so hits are not added again on the
                    // next pass.
                    listTemp.Clear();
                }
            }

            void FormWorker_SOFTWARE_Classes_ContextMenuHandlers_AllUsers()
            {
                List<RegistryGridItem> listTemp = new List<RegistryGridItem>();

                foreach (string sid in listUsersSids)
                {
                    string strSubKeyName = sid + @"\SOFTWARE\Classes";
                    RegistryKey rkContextMenu = VSOpenKey(Registry.Users, strSubKeyName, false);

                    SearchRecursiveForString(rkContextMenu, "\\shellex\\ContextMenuHandlers", listTemp, typeOfSearch: ScanCategories.escInvalid_Context_Menu_Commnads);

                    FillContextMenu(listTemp, listItems);

                    listTemp.Clear();
                }
            }

            void FormWorker_User_Classes_ContextMenuHandlers_AllUsers()
            {
                List<RegistryGridItem> listTemp = new List<RegistryGridItem>();

                string strSearchIn = "\\shellex\\ContextMenuHandlers";
                string strSearchTerm = "";
                int iKeysToSkip = 0;
                foreach (string sidUser in listUsersSids)
                {
                    string strSubKeyName = sidUser + @"\SOFTWARE\Classes";
                    RegistryKey rk = VSOpenKey(Registry.Users, strSubKeyName, false);

                    if (rk == null)
                        continue;

                    foreach (string strSubKeyName2 in rk.GetSubKeyNames())
                    {
                        if (bStopWork)
                            return;

                        RegistryKey rk2 = VSOpenKey(rk, strSubKeyName2 + strSearchIn);

                        if (rk2 == null)
                            continue;

                        SearchRecursiveForString(rk2, strSearchTerm, listTemp, keysToSkip: iKeysToSkip, bCheckKeyName: true, typeOfSearch: ScanCategories.escInvalid_Context_Menu_Commnads);

                        FillContextMenu(listTemp, listItems);
                        listTemp.Clear();
                    }
                }
            }
        }

        void FillContextMenu(List<RegistryGridItem> a, List<RegistryGridItem> listItems)
        {
            if (bStopWork)
                return;


            for (int i = 0; i < a.Count; i++)
            {
                RegistryGridItem item = a[i];
                try
                {
                    item.bChecked = false;

                    if (a[i].strValueName.Length > 0)
                        item.Name = a[i].strRegKeyPath + RegistryGridItem.VALUE_SEPARATOR + a[i].strValueName;
                    else
                        item.Name = a[i].strRegKeyPath;

                    item.strTypeResName = "Corrupted Context menu commands";
                    item.strType = (string)Application.Current.Resources[item.strTypeResName];
                    item.strDescriptionResName = "Context menu commands that will not work due to not existing related file/folder.";
                    item.strDescription = (string)Application.Current.Resources[item.strDescriptionResName];

                    if (Utils.IsItemInList(listExcludeList, item))
                        continue;
                    if (bExcpludeWindowsDefaults && WhiteLists.IsInWhitelist(item))
                        continue;

                    listItems.Add(item);
                }
                catch (Exception ex)
                {
                    appLog.Write(MethodBase.GetCurrentMethod().Name + "\n" + ex.Message + "\n" + ex.StackTrace, LogLevel.LogOnlyErrors);
                }
            }


            return;
        }
        #endregion

        #region Windows Services

        List<Thread> ScanInvalidWindowsServices(List<RegistryGridItem> listItems)
        {
            List<Thread> listThreads = new List<Thread>();

            string strServicesKey = @"SYSTEM\CurrentControlSet\Services";

            Thread t = new Thread(FormWorkerInvalidWindowsServices);
            t.Start();
            listThreads.Add(t);

            return listThreads;


            void FormWorkerInvalidWindowsServices()
            {
                List<RegistryGridItem> listTemp = new List<RegistryGridItem>();

                RegistryKey rkContextMenu = VSOpenKey(Registry.LocalMachine, strServicesKey, false);
                string strSearchTerm = "";
                // keysToSkip of 1 is passed with the Services key as the starting point.
                int iKeysToSkip = 1;

                // Same swap to the predefined root instance as for HKEY_CLASSES_ROOT.
                if (rkContextMenu.Name.Equals("HKEY_LOCAL_MACHINE"))
                    rkContextMenu = Registry.LocalMachine;
                SearchRecursiveForString(rkContextMenu, strSearchTerm, listTemp, keysToSkip: iKeysToSkip, bCheckKeyName: true, typeOfSearch: ScanCategories.escInvalid_Windows_Services);


                FillInvalidWindowsServices(listTemp, listItems);
            }
        }

        /// <summary>
        /// Same labelling and filtering as the other Fill methods, using the Windows services type
        /// and description.
        /// </summary>
        void FillInvalidWindowsServices(List<RegistryGridItem> a, List<RegistryGridItem> listItems)
        {
            if (bStopWork)
                return;


            for (int i = 0; i < a.Count; i++)
            {
                RegistryGridItem item = a[i];
                try
                {
                    item.bChecked = false;

                    if (a[i].strValueName.Length > 0)
                        item.Name = a[i].strRegKeyPath + RegistryGridItem.VALUE_SEPARATOR + a[i].strValueName;
                    else
                        item.Name = a[i].strRegKeyPath;

                    item.strTypeResName = "Unavailable Windows Services";
                    item.strType = (string)Application.Current.Resources[item.strTypeResName];
                    item.strDescriptionResName = "Corrupted Windows services due to missing files.";
                    item.strDescription = (string)Application.Current.Resources[item.strDescriptionResName];

                    if (Utils.IsItemInList(listExcludeList, item))
                        continue;
                    if (bExcpludeWindowsDefaults && WhiteLists.IsInWhitelist(item))
                        continue;

                    listItems.Add(item);
                }
                catch (Exception ex)
                {
                    appLog.Write(MethodBase.GetCurrentMethod().Name + "\n" + ex.Message + "\n" + ex.StackTrace, LogLevel.LogOnlyErrors);
                }
            }

            return;
        }
        #endregion
    }
}
