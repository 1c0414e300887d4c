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
        private bool bStopWork = false;

        private bool bExcpludeWindowsDefaults = false;
        private bool bHashListRead = false;
        private HashSet<string> dictHash;

        private bool bQuickScanChecked = false;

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
                SearchRecursiveForString(rkContentTypes, "", listTemp, category: ScanCategories.escUnused_file_extensions);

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
