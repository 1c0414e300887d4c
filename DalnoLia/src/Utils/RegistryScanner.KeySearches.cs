/*
 * Scans registry subtrees for leftover entries and collects each finding as a RegistryGridItem in
 * a list the caller supplies. Each Search method walks the subkeys of the key it is given, opening
 * children through VSGetSubKeyNames and VSOpenKey. It then tests value data or key names with
 * IsInvalidPath, with list lookups, or by checking whether matching Classes keys exist under HKLM
 * and HKCU. Findings that stand for a whole key get bIsKey set and go through AddWholeKey before
 * they are added; value-level findings keep their value name. Every loop returns early whenever bCancelScan
 * is true, and the depth-limited recursive searches restore their depth counter after each child.
 * Only ExtractInvalidItemsToList and SearchSharedDLLs filter through the exclusion list and
 * whitelist; the other searches add every hit they find.
 */
using Microsoft.Win32;
using DalnoLia.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Media;
using System.Reflection;
using System.Security.Principal;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using static DalnoLia.Utils.Utils;

namespace DalnoLia.Utils
{
    public partial class RegistryScanner
    {
        /// <summary>
        /// Copies each item of origList into listItems after giving it a display name, a type and a
        /// description. Items that match the exclusion list are dropped, and so are items on the
        /// whitelist when bExcludeWindowsDefaults is true. Example: key path "HKEY_LOCAL_MACHINE\SOFTWARE\Foo" with
        /// value name "Bar" gets the name "HKEY_LOCAL_MACHINE\SOFTWARE\Foo | Bar"; with an empty
        /// value name, the name is the key path alone. Every item gets the same COM/ActiveX type
        /// and description, whichever search produced it.
        /// </summary>
        private void ExtractInvalidItemsToList(List<RegistryGridItem> origList, List<RegistryGridItem> listItems)
        {
            // Nothing is copied when bCancelScan is true, so listItems is left exactly as passed in.
            if (bCancelScan)
                return;

            for (int i = 0; i < origList.Count; i++)
            {
                RegistryGridItem item = origList[i];
                try
                {
                    // Items start unchecked.
                    item.bChecked = false;

                    // strValueName is read without a null test, so a null value name throws here;
                    // the catch below logs the error and the item is not added.
                    if (origList[i].strValueName.Length > 0)
                        item.Name = origList[i].strRegKeyPath + " | " + origList[i].strValueName;
                    else
                        item.Name = origList[i].strRegKeyPath;

                    // The English text serves as a resource key: the localized string from the
                    // application resources is what is shown, and the key itself is kept in
                    // strTypeResName.
                    item.strTypeResName = "COM and ActiveX missing components/invalid paths";
                    item.strType = (string)Application.Current.Resources[item.strTypeResName];

                    item.strDescriptionResName = "Invalid registrations of COM and ActiveX components where file and related data is missing.";
                    item.strDescription = (string)Application.Current.Resources[item.strDescriptionResName];

                    // The exclusion test runs before the whitelist test, and an excluded item is
                    // never added.
                    if (IsItemInList(listExcludeList, item, true))
                        continue;

                    if (bExcludeWindowsDefaults && WhiteLists.IsInWhitelist(item))
                    {
                        continue;
                    }
                    listItems.Add(item);
                }
                catch (Exception ex)
                {
                    // A failure on one item is logged with the method name, message and stack
                    // trace, and the loop goes on with the next item.
                    Utils.appLog.Write(MethodBase.GetCurrentMethod().Name + '\n' + ex.Message + "\n" + ex.StackTrace, LogLevel.LogOnlyErrors);
                }

            }

        }

        /// <summary>
        /// Reports, as a whole key, each top-level subkey of root under which a string value points
        /// to a missing path. Depth example: with nDepth 1 only the direct children of root are
        /// examined. With nDepth 2 their children are examined too, because each recursive call
        /// receives nDepth minus one and a level that reaches 0 does not recurse. When
        /// bCheckValueNames is true, each value's name is also tested as a path.
        /// </summary>
        public void SearchAppPaths(RegistryKey root, List<RegistryGridItem> arResults, bool bCheckValueNames = false, int nDepth = -1, RegistryKey regRootKey = null, bool bFirstCall = true) // nDepth limits the depth of the search; -1 searches all levels
        {
            if (root == null)
                return;

            if (bCancelScan)
                return;

            foreach (string subKeyName in VSGetSubKeyNames(root))
            {
                if (bCancelScan)
                    return;

                RegistryKey subKey = VSOpenKey(root, subKeyName, false);
                if (subKey != null)
                {
                    // On the outermost call each direct child of root becomes regRootKey, and
                    // deeper calls receive it unchanged. Every finding is therefore reported
                    // against the top-level ancestor rather than against the subkey holding the
                    // value. Example: a bad value in root\App\Sub is reported as root\App.
                    if (bFirstCall)
                        regRootKey = subKey;

                    foreach (string subValueName in subKey.GetValueNames())
                    {
                        if (bCancelScan)
                            return;

                        if (bCheckValueNames)
                        {
                            string sRetPath;

                            // A value name is tested only if IsValidPath accepts it; the path that
                            // IsInvalidPath returns in sRetPath is stored as both the item's path
                            // and its value.
                            if (IsValidPath(subValueName) && IsInvalidPath(subValueName, out sRetPath, listLogicalDrives, out bLastPathFound))
                            {
                                RegistryGridItem itemToAdd = new RegistryGridItem();
                                itemToAdd.strOnlyPath = sRetPath;
                                // Each hit adds its own item, so a key with several bad values
                                // yields several items for the same regRootKey.
                                itemToAdd.strRegKeyPath = regRootKey.Name;
                                itemToAdd.strValueName = "";
                                itemToAdd.Value = sRetPath;
                                itemToAdd.bIsKey = true;
                                AddWholeKey(regRootKey, itemToAdd);
                                arResults.Add(itemToAdd);
                            }
                        }

                        // Only String and ExpandString values are tested; DWORD, binary and
                        // multi-string data are passed over.
                        if (subKey.GetValueKind(subValueName) == RegistryValueKind.String || subKey.GetValueKind(subValueName) == RegistryValueKind.ExpandString)
                        {
                            // DoNotExpandEnvironmentNames keeps %NAME% tokens in ExpandString data
                            // as stored, so the raw text reaches stripInvalidCharsFromRegistryStr
                            // and IsInvalidPath.
                            String
                                valueString = (string)subKey.GetValue(subValueName, "", RegistryValueOptions.DoNotExpandEnvironmentNames);

                            string strToCheck4InvalidPath = stripInvalidCharsFromRegistryStr(valueString);

                            string sOutPath = "";
                            if (IsInvalidPath(strToCheck4InvalidPath, out sOutPath, listLogicalDrives, out bLastPathFound))
                            {
                                RegistryGridItem itemToAdd = new RegistryGridItem();
                                itemToAdd.strRegKeyPath = regRootKey.Name;
                                itemToAdd.strOnlyPath = sOutPath;
                                itemToAdd.strValueName = "";
                                itemToAdd.Value = sOutPath;
                                itemToAdd.bIsKey = true;
                                AddWholeKey(regRootKey, itemToAdd);
                                arResults.Add(itemToAdd);
                            }
                        }
                    }
                }

                // Depth trace: with nDepth 2, the child call receives 1, the grandchildren see 0
                // and stop, and the increment after the call restores 2 for the next sibling. With
                // -1 the first decrement is skipped and the child gets -1. The increment then
                // makes it 0, and the next sibling's decrement brings it back to -1 before its
                // call.
                if (nDepth >= 0)
                {
                    nDepth--;
                }

                if (nDepth != 0)
                {
                    // The recursive call is made even when subKey is null; that call returns at
                    // once on its null check.
                    SearchAppPaths(subKey, arResults, bCheckValueNames, nDepth, regRootKey, false);
                }

                nDepth++;
            }
        }

        /// <summary>
        /// Treats every value name under root as a file path. Names that IsInvalidPath flags become
        /// "Missing Shared Files" findings. Otherwise, in custom scan mode with that category
        /// enabled, a name whose DWORD data is 0 becomes a "Not Used Shared Files" finding. Each
        /// finding is a single value, not a whole key. It is dropped if it matches the exclusion
        /// list, or the whitelist when bExcludeWindowsDefaults is true.
        /// </summary>
        public void SearchSharedDLLs(RegistryKey root, List<string> arValueNamesToContain, List<RegistryGridItem> arResults)
        {
            if (root == null)
                return;

            if (bCancelScan)
                return;

            bool bPathFound = false;

            foreach (string subValueName in root.GetValueNames())
            {
                if (bCancelScan)
                    return;

                // The initial value of sOutPath is overwritten by the out parameter of
                // IsInvalidPath.
                string sOutPath = subValueName;

                if (IsInvalidPath(subValueName, out sOutPath, listLogicalDrives, out bPathFound))
                {
                    if (scanMode == ScanModes.esmCustom && dictCustomScanCategories[ScanCategories.escMissing_Shared_Dlls] || scanMode >= ScanModes.esmSafe)
                    {
                        RegistryGridItem itemToAdd = new RegistryGridItem();
                        itemToAdd.strRegKeyPath = root.Name;
                        itemToAdd.strOnlyPath = sOutPath;
                        itemToAdd.strValueName = subValueName;
                        itemToAdd.strTypeResName = "Missing Shared Files";
                        itemToAdd.strType = (string)Application.Current.Resources[itemToAdd.strTypeResName];
                        itemToAdd.strDescriptionResName = "Shared files that do not exist.";
                        itemToAdd.strDescription = (string)Application.Current.Resources[itemToAdd.strDescriptionResName];
                        itemToAdd.Name = root.Name;
                        itemToAdd.bChecked = false;
                        itemToAdd.Value = subValueName;
                        // The kind is recorded as DWord, and objValueNative holds the raw data
                        // read from root, so the item carries the value's original data alongside
                        // its name.
                        itemToAdd.valueKind = RegistryValueKind.DWord;
                        itemToAdd.objValueNative = root.GetValue(subValueName);

                        if (!IsItemInList(listExcludeList, itemToAdd, true) && (!bExcludeWindowsDefaults || !WhiteLists.IsInWhitelist(itemToAdd)))
                        {
                            lock (arResults)
                                arResults.Add(itemToAdd);
                        }
                    }

                }
                else
                {
                    if (scanMode == ScanModes.esmCustom && dictCustomScanCategories[ScanCategories.escNot_Used_Shared_Dlls])
                    {
                        if (scanMode != ScanModes.esmCustom || dictCustomScanCategories[ScanCategories.escNot_Used_Shared_Dlls])
                        {
                            // The kind test runs first, so the (int) cast only ever sees DWORD
                            // data. Example: a value named "C:\Lib\a.dll" with data 0 is reported,
                            // while the same value with data 3 is not.
                            if (root.GetValueKind(subValueName) == RegistryValueKind.DWord && (int)root.GetValue(subValueName) == 0)
                            {
                                RegistryGridItem itemToAdd = new RegistryGridItem();
                                itemToAdd.strRegKeyPath = root.Name;
                                itemToAdd.strValueName = subValueName;
                                itemToAdd.strTypeResName = "Not Used Shared Files";
                                itemToAdd.strType = (string)Application.Current.Resources[itemToAdd.strTypeResName];
                                itemToAdd.strDescriptionResName = "Shared dynamic-link libraries which usage counter is set to 0";
                                itemToAdd.strDescription = (string)Application.Current.Resources[itemToAdd.strDescriptionResName];
                                itemToAdd.Name = root.Name;
                                itemToAdd.bChecked = false;
                                itemToAdd.Value = subValueName;
                                itemToAdd.valueKind = RegistryValueKind.DWord;
                                itemToAdd.objValueNative = root.GetValue(subValueName);

                                if (!IsItemInList(listExcludeList, itemToAdd, true))
                                {
                                    if (!bExcludeWindowsDefaults || !WhiteLists.IsInWhitelist(itemToAdd))
                                        lock (arResults)
                                            arResults.Add(itemToAdd);
                                }
                            }

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads each REG_SZ value under root as a firewall rule and takes the text between "App="
        /// and the next "|" as the program path. It expands %NAME% tokens in that path and reports
        /// the value when IsInvalidPath flags the result. Rules with no "App=" or no closing "|"
        /// are skipped. Exceptions are swallowed, whether they arise while parsing one rule or
        /// while enumerating the values.
        /// </summary>
        public void SearchInvalidFirewallRules(RegistryKey root, List<RegistryGridItem> arResults)
        {
            if (root == null)
                return;

            if (bCancelScan)
                return;

            try
            {
                foreach (string subValueName in root.GetValueNames())
                {
                    if (bCancelScan)
                        return;

                    // Only plain String data is read here; ExpandString rule values are not
                    // examined.
                    if (root.GetValueKind(subValueName) == RegistryValueKind.String)
                    {
                        String
                            valueString = (string)root.GetValue(subValueName, "", RegistryValueOptions.DoNotExpandEnvironmentNames);

                        if (valueString != null)
                        {
                            Int32 iOffset = 0;

                            iOffset = valueString.IndexOf("App=");

                            try
                            {
                                if (iOffset >= 0)
                                {
                                    // The search for "|" starts past the start of "App=", so the
                                    // bar found is the one that ends the path.
                                    int iEnd = valueString.IndexOf("|", iOffset + 1);

                                    if (iEnd >= 0)
                                    {
                                        // Example: in "Action=Allow|App=C:\a.exe|", iOffset is 13
                                        // and iEnd is 25, so Substring(17, 8) gives "C:\a.exe";
                                        // the 4 skips the text "App=".
                                        String
                                            itemDataFullPath = valueString.Substring(iOffset + 4, iEnd - iOffset - 4);

                                        Int32 iStartPathVarNs = itemDataFullPath.IndexOf("%");


                                        // Each %NAME% pair is expanded with
                                        // Environment.ExpandEnvironmentVariables and replaced
                                        // throughout the path. A lone "%" with no partner ends the
                                        // loop, and an unknown variable stays as written because
                                        // the expansion returns it unchanged.
                                        while (iStartPathVarNs >= 0)
                                        {
                                            int iEndPathVarNs = itemDataFullPath.IndexOf("%", iStartPathVarNs + 1);

                                            if (iEndPathVarNs < 0)
                                                break;

                                            string sPathVarNs = itemDataFullPath.Substring(iStartPathVarNs, iEndPathVarNs - iStartPathVarNs + 1);
                                            string sFullPath = Environment.ExpandEnvironmentVariables(sPathVarNs);
                                            itemDataFullPath = itemDataFullPath.Replace(sPathVarNs, sFullPath);

                                            iStartPathVarNs = itemDataFullPath.IndexOf("%", iStartPathVarNs + sFullPath.Length);
                                        }

                                        string sOutPath = "";

                                        if (IsInvalidPath(itemDataFullPath, out sOutPath, listLogicalDrives, out bLastPathFound))
                                        {
                                            RegistryGridItem itemToAdd = new RegistryGridItem();
                                            // The finding is the single rule value: strValueName
                                            // names it and bIsKey is left unset, unlike the
                                            // whole-key findings elsewhere.
                                            itemToAdd.strRegKeyPath = root.Name;
                                            itemToAdd.strOnlyPath = sOutPath;
                                            itemToAdd.Name = root.Name;
                                            itemToAdd.strValueName = subValueName;
                                            itemToAdd.FormatAndSaveValueData(root);

                                            arResults.Add(itemToAdd);

                                        }
                                    }
                                }
                            }
                            catch
                            { }
                        }

                    }
                }

            }
            catch
            { }
        }

        /// <summary>
        /// Returns true when root has no values and each of its subkeys is, recursively, empty as
        /// well. With bIsSubKeyData true, any subkey at all makes the key non-empty, so only a key
        /// with neither values nor subkeys passes. With false, a tree of keys holding no values
        /// anywhere counts as empty. Example: A\B\C with no values anywhere is empty for false and
        /// not empty for true. A null root counts as non-empty.
        /// </summary>
        public bool IsKeyEmpty(RegistryKey root, bool bIsSubKeyData)
        {

            if (root == null)
                return false;

            // Any value makes the key non-empty, including a default value that has been set,
            // since that appears as the name "".
            if (root.GetValueNames().Length > 0)
                return false;

            string[] subKeys = VSGetSubKeyNames(root);

            if (bIsSubKeyData && subKeys.Length > 0)
                return false;

            // With bIsSubKeyData true, this loop only runs when subKeys is empty, so the recursion
            // matters only for false.
            foreach (string subKeyName in subKeys)
            {
                // A subkey that VSOpenKey returns as null fails the recursive test, so it makes
                // the whole key count as non-empty.
                RegistryKey subKey = VSOpenKey(root, subKeyName, false);

                if (!IsKeyEmpty(subKey, bIsSubKeyData))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// For each subkey of root, first checks that a string CLSID value names a key under one of
        /// six Classes\CLSID locations in HKLM and HKCU. Next it checks that a string Extension
        /// value names a key under one of six Classes locations. The subkey is reported as a whole
        /// key when its CLSID is found nowhere. Failing that, it is reported when its Extension is
        /// found nowhere. An exception for one subkey is swallowed and the loop continues.
        /// </summary>
        public void SearchForInvalidFileExtByCLSID(RegistryKey root, List<RegistryGridItem> arResults)
        {
            if (root == null)
                return;

            if (bCancelScan)
                return;

            foreach (string subKeyName in VSGetSubKeyNames(root))
            {
                if (bCancelScan)
                    return;
                try
                {
                    RegistryKey subKey = VSOpenKey(root, subKeyName, false);

                    if (subKey != null)
                    {
                        // bClsidMissing stays true only while no CLSID key has been found; the first
                        // location that opens clears it, and the remaining checks are then
                        // skipped.
                        bool bClsidMissing = true;


                        object objVal = subKey.GetValue("CLSID");

                        if (objVal != null)
                        {
                            // A CLSID stored as a non-string type fails this cast and goes
                            // straight to the Extension check.
                            string sClsid = objVal as string;

                            if (sClsid != null)
                            {
                                //Check CLSID
                                if (VSOpenKey(Registry.LocalMachine, "SOFTWARE\\WOW6432Node\\Classes\\CLSID\\" + sClsid, false) != null)//clsid exists "HKLM\SOFTWARE\WOW6432Node\Classes\CLSID\"
                                {
                                    bClsidMissing = false;
                                }

                                if (bClsidMissing && VSOpenKey(Registry.LocalMachine, "SOFTWARE\\Classes\\WOW6432Node\\CLSID\\" + sClsid, false) != null)//clsid exists "HKLM\SOFTWARE\Classes\WOW6432Node\CLSID\"
                                {
                                    bClsidMissing = false;
                                }

                                if (bClsidMissing && VSOpenKey(Registry.LocalMachine, "SOFTWARE\\Classes\\CLSID\\" + sClsid, false) != null)//clsid exists "HKLM\SOFTWARE\Classes\CLSID\"
                                {
                                    bClsidMissing = false;
                                }

                                if (bClsidMissing && VSOpenKey(Registry.CurrentUser, "SOFTWARE\\WOW6432Node\\Classes\\CLSID\\" + sClsid, false) != null)//clsid exists "HKCU\SOFTWARE\WOW6432Node\Classes\CLSID\"
                                {
                                    bClsidMissing = false;
                                }

                                if (bClsidMissing && VSOpenKey(Registry.CurrentUser, "SOFTWARE\\Classes\\WOW6432Node\\CLSID\\" + sClsid, false) != null)//clsid exists "HKCU\SOFTWARE\Classes\WOW6432Node\CLSID\"
                                {
                                    bClsidMissing = false;
                                }

                                if (bClsidMissing && VSOpenKey(Registry.CurrentUser, "SOFTWARE\\Classes\\CLSID\\" + sClsid, false) != null)//clsid exists "HKCU\SOFTWARE\Classes\CLSID\"
                                {
                                    bClsidMissing = false;
                                }

                                if (bClsidMissing)//sClsid doesn't exist when we reach this point
                                {
                                    //invalid registrry
                                    RegistryGridItem itemToAdd = new RegistryGridItem();
                                    itemToAdd.strRegKeyPath = subKey.Name;
                                    itemToAdd.Name = subKey.Name;
                                    itemToAdd.bIsKey = true;
                                    itemToAdd.strValueName = "";
                                    itemToAdd.Value = subKeyName;
                                    itemToAdd.objValueNative = itemToAdd.Value;
                                    AddWholeKey(subKey, itemToAdd);
                                    arResults.Add(itemToAdd);

                                    continue;//go to next subkey, even if the following may be nulls.
                                }
                            }
                        }


                        // Reached when there is no CLSID value, when it is not a string, or when
                        // the CLSID was found. A missing or non-string Extension leaves the subkey
                        // unreported.
                        objVal = subKey.GetValue("Extension");

                        if (objVal == null)
                            continue;

                        string sExtension = objVal as string;

                        if (sExtension == null)
                            continue;

                        // If any one of these six locations exists, the subkey is kept, with HKLM
                        // tried before HKCU. Example: an Extension ".foo" whose only key is
                        // HKCU\SOFTWARE\Classes\.foo is kept.
                        if (VSOpenKey(Registry.LocalMachine, "SOFTWARE\\WOW6432Node\\Classes\\" + sExtension, false) != null)
                            continue;

                        if (VSOpenKey(Registry.LocalMachine, "SOFTWARE\\Classes\\WOW6432Node\\" + sExtension, false) != null)
                            continue;

                        if (VSOpenKey(Registry.LocalMachine, "SOFTWARE\\Classes\\" + sExtension, false) != null)
                            continue;

                        if (VSOpenKey(Registry.CurrentUser, "SOFTWARE\\WOW6432Node\\Classes\\" + sExtension, false) != null)
                            continue;

                        if (VSOpenKey(Registry.CurrentUser, "SOFTWARE\\Classes\\WOW6432Node\\" + sExtension, false) != null)
                            continue;

                        if (VSOpenKey(Registry.CurrentUser, "SOFTWARE\\Classes\\" + sExtension, false) != null)
                            continue;

                        // The whole subkey is reported, with its own name as the value.
                        RegistryGridItem extensionItem = new RegistryGridItem();
                        extensionItem.strRegKeyPath = subKey.Name;
                        extensionItem.Name = subKey.Name;
                        extensionItem.bIsKey = true;
                        extensionItem.strValueName = "";
                        extensionItem.Value = subKeyName;
                        extensionItem.objValueNative = extensionItem.Value;
                        AddWholeKey(subKey, extensionItem);
                        arResults.Add(extensionItem);
                    }

                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Reports each subkey of root whose whole tree holds no values, provided the same name
        /// under SOFTWARE\Classes in HKCU and HKLM is either absent or also empty. The HKCU and
        /// HKLM copies that exist are reported too, so one name yields up to three whole-key items.
        /// Example: an empty ".foo" under root with an empty HKCU copy and no HKLM copy gives two
        /// items.
        /// </summary>
        public void SearchForEmptyFileExtensions(RegistryKey root, List<RegistryGridItem> arResults)
        {
            if (root == null)
                return;

            if (bCancelScan)
                return;

            foreach (string subKeyName in VSGetSubKeyNames(root))
            {
                if (bCancelScan)
                    return;
                try
                {
                    RegistryKey subKey = VSOpenKey(root, subKeyName, false);

                    // IsKeyEmpty with false accepts a key whose subkeys carry no values; a null
                    // subKey counts as non-empty, so a key that cannot be opened is never
                    // reported.
                    if (IsKeyEmpty(subKey, false))
                    {
                        RegistryKey hkcu = VSOpenKey(Registry.CurrentUser, "SOFTWARE\\Classes\\" + subKeyName, false);

                        if (hkcu != null)
                        {
                            // A copy that holds data under HKCU or HKLM keeps the name out of the
                            // results altogether.
                            if (!IsKeyEmpty(hkcu, false))
                                continue;
                        }

                        RegistryKey hklm = VSOpenKey(Registry.LocalMachine, "SOFTWARE\\Classes\\" + subKeyName, false);

                        if (hklm != null)
                        {
                            if (!IsKeyEmpty(hklm, false))
                                continue;
                        }

                        RegistryGridItem itemToAdd = new RegistryGridItem();
                        itemToAdd.strRegKeyPath = subKey.Name;
                        itemToAdd.Name = subKey.Name;
                        itemToAdd.bIsKey = true;
                        itemToAdd.strValueName = "";
                        itemToAdd.Value = subKeyName;
                        itemToAdd.objValueNative = itemToAdd.Value;
                        AddWholeKey(subKey, itemToAdd);
                        arResults.Add(itemToAdd);

                        // The HKCU and HKLM copies become separate items, each carrying the same
                        // subkey name as its value.
                        if (hkcu != null)
                        {
                            RegistryGridItem hkcuItem = new RegistryGridItem();
                            hkcuItem.strRegKeyPath = hkcu.Name;
                            hkcuItem.Name = hkcu.Name;
                            hkcuItem.bIsKey = true;
                            hkcuItem.strValueName = "";
                            hkcuItem.Value = subKeyName;
                            hkcuItem.objValueNative = hkcuItem.Value;
                            AddWholeKey(hkcu, hkcuItem);
                            arResults.Add(hkcuItem);
                        }

                        if (hklm != null)
                        {
                            RegistryGridItem hklmItem = new RegistryGridItem();
                            hklmItem.strRegKeyPath = hklm.Name;
                            hklmItem.Name = hklm.Name;
                            hklmItem.bIsKey = true;
                            hklmItem.strValueName = "";
                            hklmItem.Value = subKeyName;
                            hklmItem.objValueNative = hklmItem.Value;
                            AddWholeKey(hklm, hklmItem);
                            arResults.Add(hklmItem);
                        }
                    }
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Reports each direct child of root that has neither values nor subkeys. An empty key
        /// nested deeper, or a parent holding only empty children, is not reported here. An
        /// exception for one child is swallowed.
        /// </summary>
        public void SearchForEmptyKeys(RegistryKey root, List<RegistryGridItem> arResults)
        {
            if (root == null)
                return;

            if (bCancelScan)
                return;

            foreach (string subKeyName in VSGetSubKeyNames(root))
            {
                if (bCancelScan)
                    return;
                try
                {
                    RegistryKey subKey = VSOpenKey(root, subKeyName, false);

                    if (IsKeyEmpty(subKey, true))
                    {
                        RegistryGridItem itemToAdd = new RegistryGridItem();
                        itemToAdd.strRegKeyPath = subKey.Name;
                        itemToAdd.Name = subKey.Name;
                        itemToAdd.bIsKey = true;
                        itemToAdd.strValueName = "";
                        itemToAdd.Value = subKeyName;
                        itemToAdd.objValueNative = itemToAdd.Value;
                        AddWholeKey(subKey, itemToAdd);
                        arResults.Add(itemToAdd);
                    }
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// For each subkey of root, looks at its OpenWithList values, and if that list is missing
        /// or empty, at the first value name under OpenWithProgids. When that ProgID has no key
        /// under SOFTWARE\Classes in HKLM or HKCU, the subkey is reported as a whole key with the
        /// ProgID as its value. Only the first ProgID is checked, and a subkey whose OpenWithList
        /// holds values is kept.
        /// </summary>
        public void SearchUnusedFileExtAndMarkWholeKey(RegistryKey root, List<RegistryGridItem> arResults)
        {
            if (root == null)
                return;

            if (bCancelScan)
                return;

            foreach (string subKeyName in VSGetSubKeyNames(root))
            {
                if (bCancelScan)
                    return;

                RegistryKey subKey = VSOpenKey(root, subKeyName, false);
                if (subKey != null)
                {
                    if (subKeyName.CompareTo("OpenWithList") == 0)
                    {
                        if (subKey.GetValueNames().Length > 0)
                            return;
                    }
                    else if (subKeyName.CompareTo("OpenWithProgids") == 0)
                    {
                        if (subKey.GetValueNames().Length > 0)
                            return;
                    }

                    RegistryKey openWithKey = VSOpenKey(subKey, "OpenWithList");

                    if (openWithKey == null || openWithKey.GetValueNames().Length == 0)
                    {
                        openWithKey = VSOpenKey(subKey, "OpenWithProgids");

                        if (openWithKey != null)
                        {
                            string[] subValueNames = openWithKey.GetValueNames();

                            if (subValueNames != null && subValueNames.Length > 0)
                            {
                                // HKLM is tried first, and HKCU only when the HKLM key is absent.
                                // Example: a ProgID "Foo.Doc" missing from both gives one item.
                                RegistryKey progIdKey = VSOpenKey(Registry.LocalMachine, "SOFTWARE\\Classes\\" + subValueNames[0], false);

                                if (progIdKey == null)
                                {
                                    progIdKey = VSOpenKey(Registry.CurrentUser, "SOFTWARE\\Classes\\" + subValueNames[0], false);
                                }

                                if (progIdKey == null)
                                {
                                    RegistryGridItem itemToAdd = new RegistryGridItem();
                                    itemToAdd.strRegKeyPath = subKey.Name;
                                    itemToAdd.strValueName = "";
                                    itemToAdd.Value = subValueNames[0];
                                    itemToAdd.bIsKey = true;
                                    AddWholeKey(subKey, itemToAdd);
                                    arResults.Add(itemToAdd);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Walks the subkeys of root and reports as a whole key each one whose name exactly matches
        /// an entry of listToSearchFor. List.Contains is case-sensitive, so "Foo" does not match
        /// "foo". Matched keys are still descended into, so a match nested inside another match is
        /// reported as well. nDepth works as in SearchAppPaths: 1 checks only the direct children
        /// of root.
        /// </summary>
        public void SearchForKeyNamesAndMarkWholeKeys(RegistryKey root, List<RegistryGridItem> arResults, List<string> listToSearchFor, int nDepth = -1)
        {
            if (root == null)
                return;

            if (bCancelScan)
                return;

            foreach (string subKeyName in VSGetSubKeyNames(root))
            {
                if (bCancelScan)
                    return;

                // When subKey is null, a name match is not reported and no recursion follows.
                RegistryKey subKey = VSOpenKey(root, subKeyName, false);

                if (listToSearchFor.Contains(subKeyName))
                {
                    if (subKey != null)
                    {
                        RegistryGridItem itemToAdd = new RegistryGridItem();
                        itemToAdd.strRegKeyPath = subKey.Name;
                        itemToAdd.strValueName = "";
                        itemToAdd.Value = "";
                        itemToAdd.bIsKey = true;
                        AddWholeKey(subKey, itemToAdd);
                        arResults.Add(itemToAdd);
                    }
                }

                // The counter is decremented before the call and restored after it, so each
                // sibling recurses with the same depth.
                if (subKey != null)
                {
                    if (nDepth >= 0)
                    {
                        nDepth--;
                    }

                    if (nDepth != 0)
                    {
                        SearchForKeyNamesAndMarkWholeKeys(subKey, arResults, listToSearchFor, nDepth);
                    }

                    nDepth++;
                }
            }
        }

        /// <summary>
        /// Treats each subkey of root as a service and each of its string values as a possible
        /// image path. After prefix rewriting, a value that does not mention system32 and that
        /// IsInvalidPath flags makes the service key a whole-key finding. Every device key listed
        /// under its Enum subkey is then reported as well. A service with several such values
        /// yields one finding per value.
        /// </summary>
        public void SearchInvalidWindowsServices(RegistryKey root, List<RegistryGridItem> arResults)
        {
            if (root == null)
                return;

            if (bCancelScan)
                return;

            foreach (string subKeyName in VSGetSubKeyNames(root))
            {
                if (bCancelScan)
                    return;

                RegistryKey subKey = VSOpenKey(root, subKeyName, false);

                if (subKey != null)
                {
                    foreach (string subValueName in subKey.GetValueNames())
                    {
                        if (bCancelScan)
                            return;

                        if (subKey.GetValueKind(subValueName) == RegistryValueKind.String || subKey.GetValueKind(subValueName) == RegistryValueKind.ExpandString)
                        {
                            string
                                valueString = (string)subKey.GetValue(subValueName, "", RegistryValueOptions.DoNotExpandEnvironmentNames);

                            string strToCheck4InvalidPath = stripInvalidCharsFromRegistryStr(valueString);

                            // The lowercase copy is used for the prefix tests, and the rewritten
                            // text is built from it, so only values that hit a prefix branch lose
                            // their original case.
                            string strLowerCase = strToCheck4InvalidPath.ToLower();

                            // Example: "\??\C:\Drivers\x.sys" becomes "c:\drivers\x.sys", and
                            // "\SystemRoot\Foo\x.sys" becomes "%SystemRoot%\foo\x.sys". Replace
                            // acts on every occurrence in the string, not only on the prefix.
                            if (strLowerCase.StartsWith("\\??\\"))
                            {
                                strToCheck4InvalidPath = strLowerCase.Replace("\\??\\", "");
                            }
                            else if (strLowerCase.StartsWith("\\systemroot"))
                            {
                                strToCheck4InvalidPath = strLowerCase.Replace("\\systemroot", "%SystemRoot%");
                            }
                            else if (strLowerCase.StartsWith("systemroot"))
                            {
                                strToCheck4InvalidPath = strLowerCase.Replace("systemroot", "%SystemRoot%");
                            }
                            else if (strLowerCase.StartsWith("\\system32"))
                            {
                                strToCheck4InvalidPath = strLowerCase.Replace("\\system32", "%System32%");
                            }
                            else if (strLowerCase.StartsWith("system32"))
                            {
                                strToCheck4InvalidPath = strLowerCase.Replace("system32", "%System32%");
                            }

                            // Any value containing system32, in any case, skips the path check.
                            // Example: "\SystemRoot\System32\drivers\x.sys" is rewritten to
                            // "%SystemRoot%\system32\drivers\x.sys" and then skipped here.
                            if (!strToCheck4InvalidPath.ToLower().Contains("system32"))
                            {
                                string sOutPath = "";

                                if (IsInvalidPath(strToCheck4InvalidPath, out sOutPath, listLogicalDrives, out bLastPathFound))
                                {
                                    RegistryGridItem itemToAdd = new RegistryGridItem();
                                    itemToAdd.strRegKeyPath = subKey.Name;
                                    itemToAdd.strOnlyPath = sOutPath;
                                    itemToAdd.strValueName = "";
                                    itemToAdd.Value = sOutPath;
                                    itemToAdd.bIsKey = true;
                                    AddWholeKey(subKey, itemToAdd);
                                    arResults.Add(itemToAdd);

                                    RegistryKey enumSubKey = VSOpenKey(subKey, "Enum");

                                    if (enumSubKey != null)
                                    {
                                        try
                                        {
                                            // Enum holds a Count and values named "0", "1" and so
                                            // on, each opened as a path relative to
                                            // HKLM\SYSTEM\CurrentControlSet\Enum. Each one that
                                            // opens is reported as a whole key, with the service
                                            // key name as its value. Example: a Count of 2 reads
                                            // the values "0" and "1".
                                            RegistryKey enumKey = VSOpenKey(Registry.LocalMachine, "SYSTEM\\CurrentControlSet\\Enum");

                                            // A missing Count or non-DWORD data makes this cast
                                            // throw; the empty catch then ends the Enum step for
                                            // this service only.
                                            int iCount = (int)enumSubKey.GetValue("Count");

                                            for (int i = 0; i < iCount; i++)
                                            {
                                                string sDevicePath = (string)enumSubKey.GetValue(i + "");
                                                RegistryKey deviceKey = VSOpenKey(enumKey, sDevicePath);

                                                if (deviceKey != null)
                                                {
                                                    RegistryGridItem deviceItem = new RegistryGridItem();
                                                    deviceItem.strRegKeyPath = deviceKey.Name;
                                                    deviceItem.strValueName = "";
                                                    deviceItem.Value = subKey.Name;
                                                    deviceItem.bIsKey = true;
                                                    AddWholeKey(deviceKey, deviceItem);
                                                    arResults.Add(deviceItem);
                                                }

                                            }

                                        }
                                        catch
                                        { }

                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For each subkey of root, opens the path formed by subKeyName followed by subItems. It
        /// then compares each child key's name, and its default string value, with every entry of
        /// listToSearchFor. Each exact match reports the child key as a whole key, with the matched
        /// entry as its value. A child whose name and default value both match is reported twice.
        /// </summary>
        public void SearchInvalidContextMenuCmdsByCLSID(RegistryKey root, List<RegistryGridItem> arResults, string subItems, List<string> listToSearchFor)
        {
            if (root == null)
                return;

            if (bCancelScan)
                return;

            foreach (string subKeyName in VSGetSubKeyNames(root))
            {
                if (bCancelScan)
                    return;

                RegistryKey subKey = VSOpenKey(root, subKeyName + subItems, false);//ex. HKEY_CLASSES_ROOT\batfile\ShellEx\ContextMenuHandlers\{1d27f844-3a1f-4410-85ac-14651078412d}
                if (subKey != null)
                {
                    foreach (string childKeyName in VSGetSubKeyNames(subKey))
                    {
                        RegistryKey childKey = VSOpenKey(subKey, childKeyName, false);

                        if (childKey != null)
                        {
                            lock (((ICollection)listToSearchFor).SyncRoot)
                                foreach (string sItemToSearchFor in listToSearchFor)
                                {
                                    // String.CompareTo is culture-aware and case-sensitive, so "{ABC}"
                                    // does not match "{abc}".
                                    if (sItemToSearchFor.CompareTo(childKeyName) == 0)
                                    {
                                        RegistryGridItem itemToAdd = new RegistryGridItem();
                                        itemToAdd.strRegKeyPath = childKey.Name;
                                        itemToAdd.strValueName = "";
                                        itemToAdd.Value = sItemToSearchFor;
                                        itemToAdd.bIsKey = true;
                                        AddWholeKey(childKey, itemToAdd);
                                        arResults.Add(itemToAdd);
                                    }
                                }

                            // GetValue("") reads the key's default value; non-string data yields
                            // null and skips the second comparison.
                            string stringVal = childKey.GetValue("") as string;

                            if (stringVal != null)
                            {
                                lock (((ICollection)listToSearchFor).SyncRoot)
                                    foreach (string sItemToSearchFor in listToSearchFor)
                                    {
                                        if (sItemToSearchFor.CompareTo(stringVal) == 0)
                                        {
                                            RegistryGridItem itemToAdd = new RegistryGridItem();
                                            itemToAdd.strRegKeyPath = childKey.Name;
                                            itemToAdd.strValueName = "";
                                            itemToAdd.Value = sItemToSearchFor;
                                            itemToAdd.bIsKey = true;
                                            AddWholeKey(childKey, itemToAdd);
                                            arResults.Add(itemToAdd);
                                        }
                                    }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For each class key under root, opens its shell key, or shellex when shell is absent. For
        /// each verb under it, reads the default value of the verb's command subkey. When
        /// IsInvalidPath flags that command, the verb key itself, not its command subkey, is
        /// reported as a whole key.
        /// </summary>
        public void SearchInvalidContextMenuCmds(RegistryKey root, List<RegistryGridItem> arResults)
        {
            if (root == null)
                return;

            if (bCancelScan)
                return;

            foreach (string subKeyName in VSGetSubKeyNames(root))//ex. HKEY_CLASSES_ROOT\batfile
            {
                if (bCancelScan)
                    return;

                RegistryKey subKey = VSOpenKey(root, subKeyName, false);
                if (subKey != null)
                {
                    RegistryKey shellKey = VSOpenKey(subKey, "shell", false);

                    if (shellKey == null)
                    {
                        shellKey = VSOpenKey(subKey, "shellex", false);// ex. HKEY_CLASSES_ROOT\batfile\shellex
                    }

                    if (shellKey != null)
                    {
                        foreach (string verbName in VSGetSubKeyNames(shellKey))
                        {
                            // The verb and its command subkey are opened in one step, so verbs
                            // without a command subkey are skipped.
                            RegistryKey commandKey = VSOpenKey(shellKey, verbName + "\\command", false);

                            if (commandKey != null)
                            {
                                // The default value goes through stripInvalidCharsFromRegistryStr
                                // before the null test below, and only non-null results are
                                // path-checked.
                                string stringVal = stripInvalidCharsFromRegistryStr(commandKey.GetValue("") as string);

                                string sOutPath = "";

                                if (stringVal != null && IsInvalidPath(stringVal, out sOutPath, listLogicalDrives, out bLastPathFound))
                                {
                                    // The verb key is reopened so the finding is rooted one level
                                    // above command.
                                    RegistryKey verbKey = VSOpenKey(shellKey, verbName, false);
                                    if (verbKey != null)
                                    {
                                        RegistryGridItem itemToAdd = new RegistryGridItem();
                                        itemToAdd.strRegKeyPath = verbKey.Name;
                                        itemToAdd.strOnlyPath = sOutPath;
                                        itemToAdd.strValueName = "";
                                        itemToAdd.Value = sOutPath;
                                        itemToAdd.bIsKey = true;
                                        AddWholeKey(verbKey, itemToAdd);
                                        arResults.Add(itemToAdd);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Searches the subkeys of root for string data, or for a value name when bCheckValueNames
        /// is true, that exactly equals an entry of listToSearchFor. It reports the top-level child
        /// of root containing the hit as a whole key. nDepthLevels is 0 on the outermost call,
        /// where each child becomes regRootKey, and one higher at each deeper level. nDepth limits
        /// recursion as in SearchAppPaths.
        /// </summary>
        public void SearchRecursiveAndMarkWholeFirstKey(RegistryKey root, List<RegistryGridItem> arResults, List<string> listToSearchFor, bool bCheckValueNames = false, int nDepth = -1, RegistryKey regRootKey = null, int nDepthLevels = 0) // nDepth limits the depth of the search; -1 searches all levels
        {
            if (root == null)
                return;

            if (bCancelScan)
                return;

            foreach (string subKeyName in VSGetSubKeyNames(root))
            {
                if (bCancelScan)
                    return;

                RegistryKey subKey = VSOpenKey(root, subKeyName, false);

                if (subKey != null)
                {
                    if (nDepthLevels == 0)
                        regRootKey = subKey;

                    foreach (string subValueName in subKey.GetValueNames())
                    {
                        if (bCancelScan)
                            return;

                        if (bCheckValueNames)
                        {
                            if (listToSearchFor.Contains(subValueName))
                            {
                                RegistryGridItem itemToAdd = new RegistryGridItem();
                                itemToAdd.strRegKeyPath = regRootKey.Name;
                                itemToAdd.strValueName = "";
                                itemToAdd.Value = subValueName;
                                itemToAdd.bIsKey = true;
                                AddWholeKey(regRootKey, itemToAdd);
                                arResults.Add(itemToAdd);
                                // After a hit the call returns at once, so no further values or
                                // sibling keys at this level are examined; a caller one level up
                                // carries on with its own next sibling.
                                // The outermost call goes on with the next child of root instead.
                                if (nDepthLevels == 0)
                                    goto nextSubKey;
                                return;
                            }
                        }

                        if (subKey.GetValueKind(subValueName) == RegistryValueKind.String || subKey.GetValueKind(subValueName) == RegistryValueKind.ExpandString)
                        {
                            String
                                valueString = (string)subKey.GetValue(subValueName, "", RegistryValueOptions.DoNotExpandEnvironmentNames);

                            // String and ExpandString data are compared unexpanded, with
                            // case-sensitive List.Contains. Example: data "%SystemRoot%\foo.exe"
                            // matches only that exact text.
                            if (listToSearchFor.Contains(valueString))
                            {
                                RegistryGridItem itemToAdd = new RegistryGridItem();
                                itemToAdd.strRegKeyPath = regRootKey.Name;
                                itemToAdd.strValueName = "";
                                itemToAdd.Value = valueString;
                                itemToAdd.bIsKey = true;
                                AddWholeKey(regRootKey, itemToAdd);
                                arResults.Add(itemToAdd);
                                if (nDepthLevels == 0)
                                    goto nextSubKey;
                                return;
                            }
                        }
                    }
                }

                // The depth counter works as in SearchAppPaths; the recursion also runs for a null
                // subKey, and that call returns at once.
                if (nDepth >= 0)
                {
                    nDepth--;
                }

                if (nDepth != 0)
                {
                    SearchRecursiveAndMarkWholeFirstKey(subKey, arResults, listToSearchFor, bCheckValueNames, nDepth, regRootKey, nDepthLevels + 1);
                }

                nDepth++;
            nextSubKey:;
            }
        }
    }
}
