/*
 * Runs registry scan categories on background threads and gathers their findings into one shared
 * result list. Each Scan method starts its threads before returning them, and each thread reads
 * one or more registry locations into its own temporary list. The thread then passes that list to
 * a category-specific Fill method, which labels every hit, drops the excluded ones and appends the
 * rest to listItems. The Fill methods all follow the same steps: clear the checked flag, build
 * Name from key path and value name, set type and description from application resources, then
 * apply the exclude list and the optional whitelist. listItems is complete only after every
 * returned thread has finished.
 */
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
        /// <summary>
        /// Read once at the top of each Fill method. When it is true, that call returns without
        /// adding anything. A Fill call that is already looping through its items is not
        /// interrupted and finishes them.
        /// </summary>
        private bool bStopWork = false;


        private bool bQuickScanChecked = false;

        #region Installer paths, file extensions and firewall rules
        /// <summary>
        /// Starts three workers, one for each installer root under HKLM: the native Uninstall key,
        /// the WOW6432Node Uninstall key and Installer\Products. Each worker fills its own
        /// listTemp, so the SearchMsiPaths calls never share a scratch list. All three append their
        /// results to the same listItems through FillInvalidMSIpaths.
        /// </summary>
        List<Thread> ScanInvalidMSIpathsInProductKeys(List<RegistryGridItem> listItems)
        {
            List<Thread> listThreads = new List<Thread> { new Thread(FormWorkerInvalidMSIpathsUninstall) };
            // Count - 1 always indexes the thread just added, so each thread starts right after it
            // is put in the list, before the next one is created.
            listThreads[listThreads.Count - 1].Start();
            listThreads.Add(new Thread(FormWorkerInvalidMSIpathsUninstallWow64));
            listThreads[listThreads.Count - 1].Start();
            listThreads.Add(new Thread(FormWorkerInvalidMSIpathsInstallerProducts));
            listThreads[listThreads.Count - 1].Start();

            return listThreads;

            // The local functions take no parameters so they can serve as thread entry points.
            // They reach listItems by capturing it from the enclosing method.
            void FormWorkerInvalidMSIpathsUninstall()
            {
                List<RegistryGridItem> listTemp = new List<RegistryGridItem>();
                SearchMsiPaths(VSOpenKey(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", false), listTemp);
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
        /// Turns raw MSI path hits into displayable grid items. Each item is mutated in place and
        /// then either appended to listItems or skipped.
        /// </summary>
        void FillInvalidMSIpaths(List<RegistryGridItem> scanItems, List<RegistryGridItem> listItems)
        {
            if (bStopWork)
                return;


            for (int i = 0; i < scanItems.Count; i++)
            {
                RegistryGridItem item = scanItems[i];
                try
                {
                    // Hits start unselected in the grid.
                    item.bChecked = false;

                    // Name is the key path alone when there is no value name. Otherwise it is the
                    // key path, then VALUE_SEPARATOR, then the value name. For example, a hit with
                    // key path K and value name InstallSource gets the Name K + VALUE_SEPARATOR +
                    // InstallSource.
                    if (scanItems[i].strValueName.Length > 0)
                        item.Name = scanItems[i].strRegKeyPath + RegistryGridItem.VALUE_SEPARATOR + scanItems[i].strValueName;
                    else
                        item.Name = scanItems[i].strRegKeyPath;

                    // Only this category falls back to the value name when no value data was
                    // recorded, so the Value column is not blank.
                    if (item.Value == null || item.Value.Length == 0)
                        item.Value = item.strValueName;


                    item.strTypeResName = "Invalid MSI paths";
                    // The English text stored in strTypeResName is also the key looked up in
                    // Application.Current.Resources. The displayed strType is therefore whatever
                    // resource that key maps to.
                    item.strType = (string)Application.Current.Resources[item.strTypeResName];
                    item.strDescriptionResName = "Missing files and folders related to Microsoft software installer based installations.";
                    item.strDescription = (string)Application.Current.Resources[item.strDescriptionResName];

                    // The exclude list is checked first. Either match skips the item through
                    // continue, so it never reaches listItems.
                    if (Utils.IsItemInList(listExcludeList, item))
                        continue;
                    // The whitelist of Windows defaults is consulted only when
                    // bExcludeWindowsDefaults is set.
                    if (bExcludeWindowsDefaults && WhiteLists.IsInWhitelist(item))
                        continue;

                    listItems.Add(item);
                }
                catch (Exception ex)
                {
                    // An exception on one item is logged with the method name, message and stack
                    // trace at LogOnlyErrors level. That item is dropped, and the loop carries on
                    // with the next one.
                    appLog.Write(MethodBase.GetCurrentMethod().Name + "\n" + ex.Message + "\n" + ex.StackTrace, LogLevel.LogOnlyErrors);
                }
            }

            return;
        }

        /// <summary>
        /// Starts two fixed workers, one worker per SID when bScanForAllUsers is set, and two
        /// content-type workers. With all-users on and three SIDs in listUsersSids, it returns 2 +
        /// 3 + 2 = 7 running threads.
        /// </summary>
        List<Thread> ScanUnusedFileExtensions(List<RegistryGridItem> listItems)
        {
            // These are used to find file extensions associated with uninstall commands only. Sadly most of these are not available in HKEY_CLASSES_ROOT
            string[] arrCommonUninstallKeyValues = new string[] { "\\shell\\uninstall", "\\shell\\change", "\\shell\\changeinstall", "\\shell\\repair" };

            List<Thread> listThreads = new List<Thread>();


            Thread threadFileExts = new Thread(FormWorkerUnusedFileExtensions);
            threadFileExts.Start();      // subkey "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\FileExts"
            listThreads.Add(threadFileExts);

            Thread threadClassesRoot = new Thread(FormWorkerUnusedFileExtensions_CLASSES_ROOT);
            threadClassesRoot.Start();
            listThreads.Add(threadClassesRoot);

            // The per-user threads are started only for the SIDs already in listUsersSids at this
            // point.
            if (bScanForAllUsers)
            {
                foreach (string sidUser in listUsersSids)
                {
                    // The lambda passes sidUser to the worker. A foreach variable is a fresh copy
                    // in every iteration, so each thread gets its own SID rather than the last
                    // one.
                    Thread threadUser = new Thread(() => FormWorkerUserUnusedFileExtensions(sidUser));
                    threadUser.Start();
                    listThreads.Add(threadUser);
                }

            }

            Thread threadContentTypes = new Thread(FormWorkerKnownContentTypes);
            threadContentTypes.Start();      // subkey "SOFTWARE\\Classes\\MIME\\Database\\Content Type"
            listThreads.Add(threadContentTypes);

            // Reads the same Content Type key as threadContentTypes, but runs a string search instead of listing
            // the key.
            Thread threadContentTypeSearch = new Thread(SearchKnownContentTypes);
            threadContentTypeSearch.Start();     // subkey "SOFTWARE\\Classes\\MIME\\Database\\Content Type"
            listThreads.Add(threadContentTypeSearch);

            return listThreads;

            // Scans the current user's Explorer FileExts key, using the shell verb suffixes above
            // to recognise uninstall-related associations.
            void FormWorkerUnusedFileExtensions()
            {
                List<RegistryGridItem> listTemp = new List<RegistryGridItem>();

                RegistryKey rkFileExtensions = VSOpenKey(Registry.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\FileExts", false);
                SearchForUnusedFileExtensions(rkFileExtensions, arrCommonUninstallKeyValues, listTemp);

                FillUnusedFileExtensions(listTemp, listItems);
            }

            // Scans the same FileExts path under one user's hive in HKEY_USERS. The null check
            // skips the search when the key cannot be opened. Fill still runs with an empty list
            // and so adds nothing.
            void FormWorkerUserUnusedFileExtensions(string sidUser)
            {
                string strSubKeyName = sidUser + @"\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\FileExts";
                RegistryKey rkFileExtensions = VSOpenKey(Registry.Users, strSubKeyName, false);

                List<RegistryGridItem> listTemp = new List<RegistryGridItem>();
                if(rkFileExtensions != null)
                    SearchForUnusedFileExtensions(rkFileExtensions, arrCommonUninstallKeyValues, listTemp);
                FillUnusedFileExtensions(listTemp, listItems);
            }

            // Reads HKCU\SOFTWARE\Classes instead of the merged HKEY_CLASSES_ROOT view, and hands
            // it to the CLASSES_ROOT-specific search.
            void FormWorkerUnusedFileExtensions_CLASSES_ROOT()
            {
                List<RegistryGridItem> listTemp = new List<RegistryGridItem>();

                RegistryKey rkClassesRoot = VSOpenKey(Registry.CurrentUser, @"SOFTWARE\Classes", false);
                SearchForUnusedFileExtensions_CLASSES_ROOT(rkClassesRoot, arrCommonUninstallKeyValues, listTemp);

                FillUnusedFileExtensions(listTemp, listItems);
            }

            void FormWorkerKnownContentTypes()
            {
                List<RegistryGridItem> listTemp = new List<RegistryGridItem>();

                RegistryKey rkContentTypes = VSOpenKey(Registry.CurrentUser, @"SOFTWARE\Classes\MIME\Database\Content Type", false);
                // Lists the contents of the Content Type key into listTemp. The results are
                // labelled as unused file extensions.
                RegistryKeyToList(rkContentTypes, true, true, listTemp);

                FillUnusedFileExtensions(listTemp, listItems);
            }

            void SearchKnownContentTypes()
            {
                List<RegistryGridItem> listTemp = new List<RegistryGridItem>();

                RegistryKey rkContentTypes = VSOpenKey(Registry.CurrentUser, @"SOFTWARE\Classes\MIME\Database\Content Type", false);
                // Hits are tagged with the escUnused_file_extensions category, so they share a
                // label with the listing worker's results.
                SearchRecursiveForString(rkContentTypes, "", listTemp, category: ScanCategories.escUnused_file_extensions);

                FillUnusedFileExtensions(listTemp, listItems);
            }

        }

        /// <summary>
        /// Uses the same labelling steps as the other Fill methods, but it also skips null entries
        /// in scanItems. Unlike the MSI variant, it does not copy the value name into an empty
        /// Value.
        /// </summary>
        void FillUnusedFileExtensions(List<RegistryGridItem> scanItems, List<RegistryGridItem> listItems)
        {
            if (bStopWork)
                return;

            for (int i = 0; i < scanItems.Count; i++)
            {
                RegistryGridItem item = scanItems[i];
                if (item != null)
                {
                    try
                    {
                        item.bChecked = false;

                        if (scanItems[i].strValueName.Length > 0)
                            item.Name = scanItems[i].strRegKeyPath + RegistryGridItem.VALUE_SEPARATOR + scanItems[i].strValueName;
                        else
                            item.Name = scanItems[i].strRegKeyPath;

                        item.strTypeResName = "Unused file extensions";
                        item.strType = (string)Application.Current.Resources[item.strTypeResName];
                        item.strDescriptionResName = "File extensions that are not associated with any program.";
                        item.strDescription = (string)Application.Current.Resources[item.strDescriptionResName];

                        if (Utils.IsItemInList(listExcludeList, item))
                            continue;
                        if (bExcludeWindowsDefaults && WhiteLists.IsInWhitelist(item))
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

        /// <summary>
        /// Uses a single thread that reads the Domain, Public and Standard firewall profile lists
        /// one after another into one listTemp. FillInvalidFirewallItems is then called once with
        /// all three profiles' hits.
        /// </summary>
        List<Thread> ScanInvalidFirewallItems(List<RegistryGridItem> listItems)
        {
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

        /// <summary>
        /// Labels firewall hits as invalid firewall rules. The exclude and whitelist filtering is
        /// the same as in the other Fill methods.
        /// </summary>
        void FillInvalidFirewallItems(List<RegistryGridItem> scanItems, List<RegistryGridItem> listItems)
        {
            if (bStopWork)
                return;


            for (int i = 0; i < scanItems.Count; i++)
            {
                RegistryGridItem item = scanItems[i];
                try
                {
                    item.bChecked = false;

                    if (scanItems[i].strValueName.Length > 0)
                        item.Name = scanItems[i].strRegKeyPath + RegistryGridItem.VALUE_SEPARATOR + scanItems[i].strValueName;
                    else
                        item.Name = scanItems[i].strRegKeyPath;

                    item.strTypeResName = "Invalid Firewall Rules";
                    item.strType = (string)Application.Current.Resources[item.strTypeResName];
                    item.strDescriptionResName = "Firewall rules related to missing files or invalid paths.";
                    item.strDescription = (string)Application.Current.Resources[item.strDescriptionResName];

                    if (Utils.IsItemInList(listExcludeList, item))
                        continue;
                    if (bExcludeWindowsDefaults && WhiteLists.IsInWhitelist(item))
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

        /// <summary>
        /// Returns one thread for the current user. When bScanForAllUsers is set, it also returns a
        /// second thread that walks every SID in turn, so the result holds one or two threads.
        /// </summary>
        List<Thread> ScanMostRecentlyUsedList(List<RegistryGridItem> listItems)
        {
            List<Thread> listThreads = new List<Thread>();

            Thread threadMRU = new Thread(FormWorkerMRU);
            threadMRU.Start();
            listThreads.Add(threadMRU);
            if (bScanForAllUsers)
            {
                Thread threadMRUallUsers = new Thread(FormWorkerMRUallUsers);
                threadMRUallUsers.Start();
                listThreads.Add(threadMRUallUsers);
            }

            return listThreads;

            // Passes the current user's Explorer key to SearchRegistryForMostRecentlyUsedList and
            // fills the results from that search.
            void FormWorkerMRU()
            {
                List<RegistryGridItem> listTemp = new List<RegistryGridItem>();

                RegistryKey rkExplorer = VSOpenKey(Registry.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer", false);
                SearchRegistryForMostRecentlyUsedList(rkExplorer, listTemp);

                FillMostRecentlyUsedList(listTemp, listItems);
            }

            // Handles all SIDs on one thread, collecting every user's hits into one listTemp
            // before a single Fill call.
            void FormWorkerMRUallUsers()
            {
                List<RegistryGridItem> listTemp = new List<RegistryGridItem>();

                foreach (string sid in listUsersSids)
                {
                    // The key is opened under HKEY_USERS as the SID, a backslash, then the
                    // Explorer subkey path.
                    RegistryKey rkExplorer = VSOpenKey(Registry.Users, sid + @"\" + @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer", false);
                    SearchRegistryForMostRecentlyUsedList(rkExplorer, listTemp);
                }

                FillMostRecentlyUsedList(listTemp, listItems);
            }

        }

        /// <summary>
        /// Labels most-recently-used and history hits. The filtering is the same as in the other
        /// categories.
        /// </summary>
        void FillMostRecentlyUsedList(List<RegistryGridItem> scanItems, List<RegistryGridItem> listItems)
        {
            if (bStopWork)
                return;


            for (int i = 0; i < scanItems.Count; i++)
            {
                RegistryGridItem item = scanItems[i];
                try
                {
                    item.bChecked = false;

                    if (scanItems[i].strValueName.Length > 0)
                        item.Name = scanItems[i].strRegKeyPath + RegistryGridItem.VALUE_SEPARATOR + scanItems[i].strValueName;
                    else
                        item.Name = scanItems[i].strRegKeyPath;

                    item.strTypeResName = "Most Recently used and history lists";
                    item.strType = (string)Application.Current.Resources[item.strTypeResName];
                    item.strDescriptionResName = "History of recently accessed files, visited paths etc in common Windows dialogs and programs.";
                    item.strDescription = (string)Application.Current.Resources[item.strDescriptionResName];

                    if (Utils.IsItemInList(listExcludeList, item))
                        continue;
                    if (bExcludeWindowsDefaults && WhiteLists.IsInWhitelist(item))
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

        /// <summary>
        /// No Scan method for this category appears here. Callers supply already-collected context
        /// menu hits, and this method labels and filters them like the other Fill methods.
        /// </summary>
        void FillContextMenu(List<RegistryGridItem> scanItems, List<RegistryGridItem> listItems)
        {
            if (bStopWork)
                return;


            for (int i = 0; i < scanItems.Count; i++)
            {
                RegistryGridItem item = scanItems[i];
                try
                {
                    item.bChecked = false;

                    if (scanItems[i].strValueName.Length > 0)
                        item.Name = scanItems[i].strRegKeyPath + RegistryGridItem.VALUE_SEPARATOR + scanItems[i].strValueName;
                    else
                        item.Name = scanItems[i].strRegKeyPath;

                    item.strTypeResName = "Corrupted Context menu commands";
                    item.strType = (string)Application.Current.Resources[item.strTypeResName];
                    item.strDescriptionResName = "Context menu commands that will not work due to not existing related file/folder.";
                    item.strDescription = (string)Application.Current.Resources[item.strDescriptionResName];

                    if (Utils.IsItemInList(listExcludeList, item))
                        continue;
                    if (bExcludeWindowsDefaults && WhiteLists.IsInWhitelist(item))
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

        /// <summary>
        /// Labels hits as unavailable Windows services. As in the other Fill methods, an item is
        /// added only if neither the exclude list nor the optional whitelist matches it.
        /// </summary>
        void FillInvalidWindowsServices(List<RegistryGridItem> scanItems, List<RegistryGridItem> listItems)
        {
            if (bStopWork)
                return;


            for (int i = 0; i < scanItems.Count; i++)
            {
                RegistryGridItem item = scanItems[i];
                try
                {
                    item.bChecked = false;

                    if (scanItems[i].strValueName.Length > 0)
                        item.Name = scanItems[i].strRegKeyPath + RegistryGridItem.VALUE_SEPARATOR + scanItems[i].strValueName;
                    else
                        item.Name = scanItems[i].strRegKeyPath;

                    item.strTypeResName = "Unavailable Windows Services";
                    item.strType = (string)Application.Current.Resources[item.strTypeResName];
                    item.strDescriptionResName = "Corrupted Windows services due to missing files.";
                    item.strDescription = (string)Application.Current.Resources[item.strDescriptionResName];

                    if (Utils.IsItemInList(listExcludeList, item))
                        continue;
                    if (bExcludeWindowsDefaults && WhiteLists.IsInWhitelist(item))
                        continue;

                    listItems.Add(item);
                }
                catch (Exception ex)
                {
                    // A failure on one service item is logged and skipped, and the remaining items
                    // are still processed.
                    appLog.Write(MethodBase.GetCurrentMethod().Name + "\n" + ex.Message + "\n" + ex.StackTrace, LogLevel.LogOnlyErrors);
                }
            }

            return;
        }
        #endregion
    }
}
