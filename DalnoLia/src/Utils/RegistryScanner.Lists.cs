using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using Microsoft.Win32;
using static DalnoLia.Utils.Utils;

namespace DalnoLia.Utils
{
    public partial class RegistryScanner
    {
        /// <summary>
        /// Root names ("C:\") of the drives present when a scan with bExcludeExternalDrives set
        /// started; IsInvalidPath does not report paths on other drives. Null until such a scan.
        /// </summary>
        private List<string> listLogicalDrives = null;
        /// <summary>
        /// SIDs of the users whose hives under HKEY_USERS the category scans also read, separated
        /// by ";" (see Utils.ScanTempKeys). Empty: no other users.
        /// </summary>
        public string m_sUserSIDsToScan = "";

        /// <summary>Subkeys of a CLSID key whose values name the component's files.</summary>
        private static class Locator
        {
            public static readonly List<string> PathsToCheck = new List<string> { "InprocServer32", "InprocServer", "InprocHandler32", "InprocHandler", "LocalServer32", "LocalServer", "DefaultIcon" };
        }

        /// <summary>
        /// The Fill step behind the helpers below: labels each raw hit from the resources named
        /// strTypeResName and strDescriptionResName, drops excluded or whitelisted ones and those
        /// whose Name is already in listItems (a key with two bad values is one row), and appends the
        /// rest to listItems under a lock. Nothing is added once the scan is cancelled.
        /// </summary>
        private void FillItems(List<RegistryGridItem> scanItems, List<RegistryGridItem> listItems, string strTypeResName, string strDescriptionResName)
        {
            if (bCancelScan) return;
            lock (listItems)
            {
                foreach (RegistryGridItem item in scanItems)
                {
                    try
                    {
                        item.bChecked = false;
                        item.Name = item.strValueName.Length > 0 ? item.strRegKeyPath + RegistryGridItem.VALUE_SEPARATOR + item.strValueName : item.strRegKeyPath;
                        item.strTypeResName = strTypeResName;
                        item.strType = (string)Application.Current.Resources[strTypeResName];
                        item.strDescriptionResName = strDescriptionResName;
                        item.strDescription = (string)Application.Current.Resources[strDescriptionResName];
                        if (IsItemInList(listExcludeList, item) || bExcludeWindowsDefaults && WhiteLists.IsInWhitelist(item))
                            continue;
                        if (listItems.Exists(x => x.Name == item.Name))
                            continue;
                        listItems.Add(item);
                    }
                    catch (Exception e)
                    {
                        appLog.Write(MethodBase.GetCurrentMethod().Name + "\n" + e.Message + "\n" + e.StackTrace, LogLevel.LogOnlyErrors);
                    }
                }
            }
        }

        /// <summary>Application path hits.</summary>
        private void FillListItems(List<RegistryGridItem> scanItems, List<RegistryGridItem> listItems) =>
            FillItems(scanItems, listItems, "Invalid applications paths", "Entries that point to missing applications, files or folders.");

        /// <summary>Start-up (Run key) hits.</summary>
        private void FillStartupListItems(List<RegistryGridItem> scanItems, List<RegistryGridItem> listItems) =>
            FillItems(scanItems, listItems, "Invalid Run at Windows Start-up items", "Start-up entries whose program file does not exist.");

        /// <summary>Empty-key hits.</summary>
        private void FillEmptyKeyListItems(List<RegistryGridItem> scanItems, List<RegistryGridItem> listItems) =>
            FillItems(scanItems, listItems, "Empty keys", "Registry keys that hold neither values nor subkeys.");

        /// <summary>CLSID and shell extension hits, labelled as COM and ActiveX items.</summary>
        private void FillMarkedListForCLSIDs(List<RegistryGridItem> scanItems, List<RegistryGridItem> listItems)
        {
            lock (listItems) ExtractInvalidItemsToList(scanItems, listItems);
        }

        /// <summary>COM hits that other scans may have found already.</summary>
        private void AddUniqueItems(List<RegistryGridItem> scanItems, List<RegistryGridItem> listItems) =>
            FillItems(scanItems, listItems, "COM and ActiveX missing components/invalid paths", "Invalid registrations of COM and ActiveX components where file and related data is missing.");

        /// <summary>
        /// Lists key into list: with bSubKeys each direct subkey as a whole-key item, with bValues
        /// each of its values as a value item. A null key adds nothing.
        /// </summary>
        private void RegistryKeyToList(RegistryKey key, bool bSubKeys, bool bValues, List<RegistryGridItem> list)
        {
            if (key == null) return;
            if (bSubKeys)
                foreach (string strSubKey in VSGetSubKeyNames(key))
                {
                    RegistryKey subKey = VSOpenKey(key, strSubKey);
                    if (subKey == null) continue;
                    RegistryGridItem item = new RegistryGridItem { strRegKeyPath = subKey.Name, Value = strSubKey, bIsKey = true };
                    AddWholeKey(subKey, item);
                    list.Add(item);
                }
            if (bValues)
                foreach (string strValueName in key.GetValueNames())
                {
                    RegistryGridItem item = new RegistryGridItem { strRegKeyPath = key.Name, strValueName = strValueName };
                    item.FormatAndSaveValueData(key);
                    list.Add(item);
                }
        }
    }
}
