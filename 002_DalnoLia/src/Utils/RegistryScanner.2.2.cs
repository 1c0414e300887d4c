using Microsoft.Win32;
using DalnoLia;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using static System.Windows.Forms.VisualStyles.VisualStyleElement;

namespace DalnoLia.Utils
{
    public partial class RegistryScanner
    {
        /// <summary>
        /// Fills in the display name, type and description for each local result and adds it to
        /// listItems unless it is excluded or whitelisted. bChecked is always cleared, so nothing
        /// starts out selected.
        /// </summary>
        private void ___addResultToList(List<RegistryGridItem> arLocalResults, List<RegistryGridItem> listItems)
        {
            if (er)
            {
                return;
            }
            for (int i = 0; i < arLocalResults.Count; i++)
            {
                RegistryGridItem ri = arLocalResults[i];
                try
                {
                    ri.bChecked = false;
                    // Value-level items show "key | value". Key-level items, which have an empty
                    // strValueName, show only the key path.
                    if (arLocalResults[i].strValueName.Length > 0)
                    {
                        ri.Name = arLocalResults[i].strRegKeyPath + " | " + arLocalResults[i].strValueName;
                    }
                    else
                    {
                        ri.Name = arLocalResults[i].strRegKeyPath;
                    }

                    ri.strTypeResName = "COM and ActiveX missing components/invalid paths";
                    // The English text serves as the resource key. A key not found in the
                    // application resources gives a null strType.
                    ri.strType = (string)System.Windows.Application.Current.Resources[ri.strTypeResName];
                    ri.strDescriptionResName = "Invalid registrations of COM and ActiveX components where file and related data is missing.";
                    ri.strDescription = (string)System.Windows.Application.Current.Resources[ri.strDescriptionResName];

                    if (Utils.IsItemInList(listExcludeList, ri, true))
                    {
                        continue;
                    }

                    // The whitelist only applies while eu is set. The exclude list always applies.
                    if (eu && WhiteLists.IsInWhitelist(ri))
                    {
                        continue;
                    }

                    listItems.Add(ri);
                }
                catch (Exception e)
                {
                    Utils.appLog.Write(MethodBase.GetCurrentMethod().Name + "\n" + e.Message + "\n" + e.StackTrace, LogLevel.LogOnlyErrors);
                }
            }
        }

        /// <summary>
        /// Recursively scans the subkeys of root for path-like value names or string data that
        /// IsInvalidPath rejects. Each hit is added to arResults against the first-level subkey it
        /// belongs to.
        /// </summary>
        public void SearchAppPaths(RegistryKey root, List<RegistryGridItem> arResults, bool bCheckValueNames = false, int nDepth = -1, RegistryKey regRootKey = null, bool bFirstCall = true)
        {
            if (root == null)
            {
                return;
            }

            if (er)
            {
                return;
            }

            string[] asSubKeyNames = Utils.VSGetSubKeyNames(root);
            foreach (string asSubKeyName in asSubKeyNames)
            {
                if (er)
                {
                    return;
                }

                RegistryKey subItem = Utils.VSOpenKey(root, asSubKeyName);
                if (subItem != null)
                {
                    // Only the top-level call picks the reporting key. Every match found deeper is
                    // reported against the first-level subkey that contains it, and that whole
                    // subkey is marked through AddWholeKey.
                    if (bFirstCall)
                    {
                        regRootKey = subItem;
                    }

                    string[] asValueNames = subItem.GetValueNames();
                    foreach (string valueName in asValueNames)
                    {
                        if (er)
                        {
                            return;
                        }

                        // With bCheckValueNames the value name itself is treated as a path, as
                        // well as the value data.
                        if (bCheckValueNames)
                        {
                            string str1 = valueName;
                            string outPath;
                            if (Utils.IsValidPath(str1) && Utils.IsInvalidPath(str1, out outPath, et, out ew))
                            {
                                RegistryGridItem regGridItem = new RegistryGridItem();
                                regGridItem.strOnlyPath = outPath;
                                regGridItem.strRegKeyPath = regRootKey.Name;
                                regGridItem.strValueName = "";
                                regGridItem.Value = outPath;
                                regGridItem.bIsKey = true;
                                AddWholeKey(regRootKey, regGridItem);

                                arResults.Add(regGridItem);
                            }
                        }

                        // Only REG_SZ and REG_EXPAND_SZ data is checked, because the cast to
                        // string below would throw for any other kind.
                        if (subItem.GetValueKind(valueName) == RegistryValueKind.String || subItem.GetValueKind(valueName) == RegistryValueKind.ExpandString)
                        {
                            string outPath;
                            // The data is read without expanding environment variables, so
                            // IsInvalidPath gets the raw string with stray characters stripped. If
                            // one value name matches in both checks, two items are added.
                            bool res = Utils.IsInvalidPath(stripInvalidCharsFromRegistryStr((string)subItem.GetValue(valueName, "", RegistryValueOptions.DoNotExpandEnvironmentNames)), out outPath, et, out ew);
                            if (res)
                            {
                                RegistryGridItem regGridItem = new RegistryGridItem();
                                regGridItem.strRegKeyPath = regRootKey.Name;
                                regGridItem.strOnlyPath = outPath;
                                regGridItem.strValueName = "";
                                regGridItem.Value = outPath;
                                regGridItem.bIsKey = true;
                                AddWholeKey(regRootKey, regGridItem);

                                arResults.Add(regGridItem);
                            }
                        }
                    }
                }
                // A negative nDepth is never decremented. A positive nDepth counts the levels
                // still to scan, so the subkeys of this key's children are only visited while the
                // count has not reached zero.
                if (nDepth >= 0)
                {
                    nDepth--;
                }
                if (nDepth != 0)
                {
                    SearchAppPaths(subItem, arResults, bCheckValueNames, nDepth, regRootKey, false);
                }
                // This restores nDepth after the child's visit, so every sibling at this level
                // starts from the same depth budget.
                nDepth++;
            }
        }

        /// <summary>
        /// In root, each value name is a file path. A name that IsInvalidPath rejects is reported
        /// as a missing shared DLL. A name for an existing file whose DWORD data is 0 is reported
        /// as unused.
        /// </summary>
        public void SearchSharedDLLs(RegistryKey root, List<string> arValueNamesToContain, List<RegistryGridItem> arResults)
        {
            if (root == null)
            {
                return;
            }

            if (er)
            {
                return;
            }

            string[] valueNames = root.GetValueNames();
            foreach (string valueName in valueNames)
            {
                if (er)
                {
                    return;
                }

                bool _bCLSIDAppID = false;
                string str1 = valueName;
                string outPath;
                // IsInvalidPath reports its last flag into a local here, so ew keeps its value
                // from other scans.
                if (Utils.IsInvalidPath(str1, out outPath, et, out _bCLSIDAppID))
                {
                    if (scanMode == ScanModes.esmCustom && dictCustomScanCategories[ScanCategories.escMissing_Shared_Dlls] || scanMode >= 0)
                    {
                        RegistryGridItem regGridItem = new RegistryGridItem();

                        regGridItem.strRegKeyPath = root.Name;
                        regGridItem.strOnlyPath = outPath;
                        regGridItem.strValueName = valueName;
                        regGridItem.strTypeResName = "Missing Shared DLLs";
                        regGridItem.strType = (string)System.Windows.Application.Current.Resources[regGridItem.strTypeResName];
                        regGridItem.strDescriptionResName = "Shared dynamic-link libraries that do not exist.";
                        regGridItem.strDescription = (string)System.Windows.Application.Current.Resources[regGridItem.strDescriptionResName];
                        regGridItem.Name = root.Name;
                        regGridItem.bChecked = false;
                        regGridItem.Value = valueName;
                        regGridItem.valueKind = RegistryValueKind.DWord;
                        regGridItem.objValueNative = root.GetValue(valueName);

                        // An item is dropped if it is in the exclude list, or if it is whitelisted
                        // while eu is set.
                        if (!Utils.IsItemInList(listExcludeList, regGridItem, true) &&
                            (!eu || !WhiteLists.IsInWhitelist(regGridItem)))
                            arResults.Add(regGridItem);
                    }
                }
                else
                {
                    // Unused shared DLLs are only reported in custom scan mode, when their
                    // category is switched on.
                    if (scanMode == ScanModes.esmCustom && dictCustomScanCategories[ScanCategories.escNot_Used_Shared_Dlls])
                    {
                        if (scanMode == ScanModes.esmCustom && dictCustomScanCategories[ScanCategories.escNot_Used_Shared_Dlls] || scanMode != ScanModes.esmCustom)
                        {
                            // Only DWORD data is read as a counter, because the int cast below
                            // would throw for other kinds.
                            if (root.GetValueKind(valueName) == RegistryValueKind.DWord)
                            {
                                if (((int)root.GetValue(valueName) == 0))
                                {
                                    RegistryGridItem regGridItem = new RegistryGridItem();

                                    regGridItem.strRegKeyPath = root.Name;
                                    regGridItem.strValueName = valueName;
                                    regGridItem.strTypeResName = "Not Used Shared DLLs";
                                    regGridItem.strType = (string)System.Windows.Application.Current.Resources[regGridItem.strTypeResName];
                                    regGridItem.strDescriptionResName = "Shared dynamic-link libraries which usage counter is set to 0";
                                    regGridItem.strDescription = (string)System.Windows.Application.Current.Resources[regGridItem.strDescriptionResName];
                                    regGridItem.Name = root.Name;
                                    regGridItem.bChecked = false;
                                    regGridItem.Value = valueName;
                                    regGridItem.valueKind = RegistryValueKind.DWord;
                                    regGridItem.objValueNative = root.GetValue(valueName);

                                    if (!Utils.IsItemInList(listExcludeList, regGridItem, true) &&
                                        (!eu || !WhiteLists.IsInWhitelist(regGridItem)))
                                        arResults.Add(regGridItem);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each string value under root is one firewall rule. A rule whose App path, after its
        /// variables are expanded, is rejected by IsInvalidPath is reported as a single value, not
        /// as a whole key.
        /// </summary>
        public void SearchInvalidFirewallRules(RegistryKey root, List<RegistryGridItem> arResults)
        {
            if (root == null)
            {
                return;
            }

            if (er)
            {
                return;
            }

            try
            {
                string[] valueNames = root.GetValueNames();
                foreach (string valueName in valueNames)
                {
                    if (er)
                    {
                        return;
                    }

                    // Only REG_SZ rules are read. REG_EXPAND_SZ and other kinds are skipped.
                    if (root.GetValueKind(valueName) == RegistryValueKind.String)
                    {
                        string _currentValueData = (string)root.GetValue(valueName, "", RegistryValueOptions.DoNotExpandEnvironmentNames);

                        if (_currentValueData != null)
                        {
                            // A rule string with no "App=" field, or with no "|" after it, is
                            // never reported.
                            int nAppStart = _currentValueData.IndexOf("App=");
                            try
                            {
                                if (nAppStart >= 0)
                                {
                                    int nAppEnd = _currentValueData.IndexOf("|", nAppStart + 1);
                                    if (nAppEnd >= 0)
                                    {
                                        // The 4 skips the literal "App=" and the length stops just
                                        // before the next "|". For
                                        // "Action=Allow|App=%SystemRoot%\a.exe|Dir=In" this gives
                                        // "%SystemRoot%\a.exe".
                                        string _currentAppPath = _currentValueData.Substring(nAppStart + 4, nAppEnd - nAppStart - 4);
                                        // Each %NAME% pair is expanded on its own, so only the App
                                        // field is expanded and not the whole rule string.
                                        int nVarStart = _currentAppPath.IndexOf("%");
                                        while (nVarStart >= 0)
                                        {
                                            int nVarEnd = _currentAppPath.IndexOf("%", nVarStart + 1);
                                            // An unpaired "%" ends the expansion, and the rest of
                                            // the path is checked as it stands.
                                            if (nVarEnd < 0)
                                            {
                                                break;
                                            }
                                            string strVariable = _currentAppPath.Substring(nVarStart, nVarEnd - nVarStart + 1);
                                            string strExpanded = Environment.ExpandEnvironmentVariables(strVariable);
                                            _currentAppPath = _currentAppPath.Replace(strVariable, strExpanded);
                                            // The next search starts after the inserted text. A
                                            // "%" that comes from an expanded value is therefore
                                            // never read as the start of another variable.
                                            nVarStart = _currentAppPath.IndexOf("%", nVarStart + strExpanded.Length);
                                        }

                                        string outPath;
                                        if (Utils.IsInvalidPath(_currentAppPath, out outPath, et, out ew))
                                        {
                                            RegistryGridItem regGridItem = new RegistryGridItem();

                                            regGridItem.strRegKeyPath = root.Name;
                                            regGridItem.strOnlyPath = outPath;
                                            regGridItem.Name = root.Name;
                                            regGridItem.strValueName = valueName;
                                            regGridItem.FormatAndSaveValueData(root);
                                            arResults.Add(regGridItem);
                                        }
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }
                    }

                }
            }
            catch (Exception e)
            {

            }

        }

        /// <summary>
        /// Returns false for a null key. A subkey that cannot be opened therefore makes its parent
        /// count as not empty.
        /// </summary>
        public bool IsKeyEmpty(RegistryKey root, bool bIsSubKeyData)
        {
            if (root == null)
            {
                return false;
            }

            string[] valueNames = root.GetValueNames();
            if (valueNames.Length > 0)
            {
                return false;
            }

            string[] subKeyData = Utils.VSGetSubKeyNames(root);
            // With bIsSubKeyData set, any subkey counts as content. Without it, subkeys are walked
            // recursively, and the key is empty only if no value exists anywhere below it.
            if (bIsSubKeyData && subKeyData.Length > 0)
            {
                return false;
            }

            foreach (string subKey in subKeyData)
            {
                RegistryKey subItem = Utils.VSOpenKey(root, subKey);
                if (!IsKeyEmpty(subItem, bIsSubKeyData))
                {
                    return false;
                }
            }


            // A key with no values and no subkeys is empty under either mode.
            return true;
        }

        /// <summary>
        /// For each subkey of root, checks whether the CLSID it names, or the extension it names,
        /// is registered anywhere in the 32- and 64-bit Classes trees of HKLM or HKCU. A subkey
        /// whose reference is registered nowhere is reported as a whole key.
        /// </summary>
        public void SearchForInvalidFileExtByCLSID(RegistryKey root, List<RegistryGridItem> arResults)
        {
            if (root == null)
            {
                return;
            }

            if (er)
            {
                return;
            }

            string[] asSubKeyNames = Utils.VSGetSubKeyNames(root);
            foreach (string asSubKeyName in asSubKeyNames)
            {
                if (er)
                {
                    return;
                }

                try
                {
                    RegistryKey subItem = Utils.VSOpenKey(root, asSubKeyName);
                    if (subItem == null)
                    {
                        continue;
                    }

                    bool _bToDelete = true;
                    object val = subItem.GetValue("CLSID");
                    if (val != null)
                    {
                        string valStr = val as string;
                        if (valStr != null)
                        {
                            // The six locations are tried in order, and the first hit clears the
                            // flag so the lookups after it are skipped.
                            if (Utils.VSOpenKey(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Classes\CLSID\" + valStr) != null)
                            {
                                _bToDelete = false;
                            }
                            if (_bToDelete && Utils.VSOpenKey(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Classes\WOW6432Node\CLSID\" + valStr) != null)
                            {
                                _bToDelete = false;
                            }
                            if (_bToDelete && Utils.VSOpenKey(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Classes\CLSID\" + valStr) != null)
                            {
                                _bToDelete = false;
                            }
                            if (_bToDelete && Utils.VSOpenKey(Microsoft.Win32.Registry.CurrentUser, @"SOFTWARE\WOW6432Node\Classes\CLSID\" + valStr) != null)
                            {
                                _bToDelete = false;
                            }
                            if (_bToDelete && Utils.VSOpenKey(Microsoft.Win32.Registry.CurrentUser, @"SOFTWARE\Classes\WOW6432Node\CLSID\" + valStr) != null)
                            {
                                _bToDelete = false;
                            }
                            if (_bToDelete && Utils.VSOpenKey(Microsoft.Win32.Registry.CurrentUser, @"SOFTWARE\Classes\CLSID\" + valStr) != null)
                            {
                                _bToDelete = false;
                            }

                            if (_bToDelete)
                            {
                                RegistryGridItem regGridItem = new RegistryGridItem();

                                regGridItem.strRegKeyPath = subItem.Name;
                                regGridItem.Name = subItem.Name;
                                regGridItem.bIsKey = true;
                                regGridItem.strValueName = "";
                                regGridItem.Value = asSubKeyName;
                                regGridItem.objValueNative = regGridItem.Value;
                                AddWholeKey(subItem, regGridItem);
                                arResults.Add(regGridItem);
                                // A subkey already reported for its CLSID is not checked again for
                                // its Extension, so it is reported only once.
                                continue;
                            }
                        }
                    }
                    // The Extension check also runs when the CLSID exists, or when there is no
                    // CLSID value at all.
                    val = subItem.GetValue("Extension");
                    if (val != null)
                    {
                        string valStr = val as string;
                        if (valStr != null)
                        {
                            if (Utils.VSOpenKey(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Classes\" + valStr) != null)
                            {
                                continue;
                            }
                            if (Utils.VSOpenKey(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Classes\WOW6432Node\" + valStr) != null)
                            {
                                continue;
                            }
                            if (Utils.VSOpenKey(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Classes\" + valStr) != null)
                            {
                                continue;
                            }
                            if (Utils.VSOpenKey(Microsoft.Win32.Registry.CurrentUser, @"SOFTWARE\WOW6432Node\Classes\" + valStr) != null)
                            {
                                continue;
                            }
                            if (Utils.VSOpenKey(Microsoft.Win32.Registry.CurrentUser, @"SOFTWARE\Classes\WOW6432Node\" + valStr) != null)
                            {
                                continue;
                            }
                            if (Utils.VSOpenKey(Microsoft.Win32.Registry.CurrentUser, @"SOFTWARE\Classes\" + valStr) != null)
                            {
                                continue;
                            }

                            RegistryGridItem regGridItem = new RegistryGridItem();

                            regGridItem.strRegKeyPath = subItem.Name;
                            regGridItem.Name = subItem.Name;
                            regGridItem.bIsKey = true;
                            regGridItem.strValueName = "";
                            regGridItem.Value = asSubKeyName;
                            regGridItem.objValueNative = regGridItem.Value;
                            AddWholeKey(subItem, regGridItem);
                            arResults.Add(regGridItem);
                            continue;
                        }
                    }
                }
                catch (Exception e)
                {
                }
            }
        }


        /// <summary>
        /// Reports subkeys of root that hold no values anywhere below them. Matching Classes keys
        /// of the same name in HKCU and HKLM are reported too, but only if they are empty as well.
        /// If either copy holds data, nothing for that name is reported.
        /// </summary>
        public void SearchForEmptyFileExtensions(RegistryKey root, List<RegistryGridItem> arResults)
        {
            if (root == null)
            {
                return;
            }

            if (er)
            {
                return;
            }

            string[] asSubKeyNames = Utils.VSGetSubKeyNames(root);
            foreach (string asSubKeyName in asSubKeyNames)
            {
                if (er)
                {
                    return;
                }

                try
                {
                    RegistryKey subItem = Utils.VSOpenKey(root, asSubKeyName);

                    if (IsKeyEmpty(subItem, false))
                    {
                        // Each copy is opened without write access, only to test whether it holds
                        // anything.
                        RegistryKey sub2ItemCU = Utils.VSOpenKey(Microsoft.Win32.Registry.CurrentUser, "SOFTWARE\\Classes\\" + asSubKeyName, false);
                        if (sub2ItemCU != null && !IsKeyEmpty(sub2ItemCU, false))
                        {
                            continue;
                        }

                        RegistryKey sub2ItemLM = Utils.VSOpenKey(Microsoft.Win32.Registry.LocalMachine, "SOFTWARE\\Classes\\" + asSubKeyName, false);
                        if (sub2ItemLM != null && !IsKeyEmpty(sub2ItemLM, false))
                        {
                            continue;
                        }

                        RegistryGridItem regGridItem = new RegistryGridItem();

                        regGridItem.strRegKeyPath = subItem.Name;
                        regGridItem.Name = subItem.Name;
                        regGridItem.bIsKey = true;
                        regGridItem.strValueName = "";
                        regGridItem.Value = asSubKeyName;
                        regGridItem.objValueNative = regGridItem.Value;
                        AddWholeKey(subItem, regGridItem);
                        arResults.Add(regGridItem);


                        // These copies can only be null or empty at this point, because a
                        // non-empty one has already skipped this name.
                        if (sub2ItemCU != null)
                        {
                            regGridItem = new RegistryGridItem();

                            regGridItem.strRegKeyPath = sub2ItemCU.Name;
                            regGridItem.Name = sub2ItemCU.Name;
                            regGridItem.bIsKey = true;
                            regGridItem.strValueName = "";
                            regGridItem.Value = asSubKeyName;
                            regGridItem.objValueNative = regGridItem.Value;
                            AddWholeKey(sub2ItemCU, regGridItem);
                            arResults.Add(regGridItem);
                        }

                        if (sub2ItemLM != null)
                        {
                            regGridItem = new RegistryGridItem();

                            regGridItem.strRegKeyPath = sub2ItemLM.Name;
                            regGridItem.Name = sub2ItemLM.Name;
                            regGridItem.bIsKey = true;
                            regGridItem.strValueName = "";
                            regGridItem.Value = asSubKeyName;
                            regGridItem.objValueNative = regGridItem.Value;
                            AddWholeKey(sub2ItemLM, regGridItem);
                            arResults.Add(regGridItem);
                        }
                    }
                }
                catch (Exception e)
                {
                }
            }
        }


        /// <summary>
        /// Reports direct subkeys of root that have neither values nor subkeys of their own.
        /// </summary>
        public void SearchForEmptyKeys(RegistryKey root, List<RegistryGridItem> arResults)
        {
            if (root == null)
            {
                return;
            }

            if (er)
            {
                return;
            }

            string[] asSubKeyNames = Utils.VSGetSubKeyNames(root);
            foreach (string asSubKeyName in asSubKeyNames)
            {
                if (er)
                {
                    return;
                }

                try
                {
                    RegistryKey subItem = Utils.VSOpenKey(root, asSubKeyName);

                    if (IsKeyEmpty(subItem, true))
                    {
                        RegistryGridItem regGridItem = new RegistryGridItem();

                        regGridItem.strRegKeyPath = subItem.Name;
                        regGridItem.Name = subItem.Name;
                        regGridItem.bIsKey = true;
                        regGridItem.strValueName = "";
                        regGridItem.Value = asSubKeyName;
                        regGridItem.objValueNative = regGridItem.Value;
                        AddWholeKey(subItem, regGridItem);
                        arResults.Add(regGridItem);
                    }
                }
                catch (Exception e)
                {
                }
            }
        }

        /// <summary>
        /// For each subkey of root, looks at its OpenWithList and OpenWithProgids children. A
        /// subkey is reported as a whole when it has no OpenWithList values and the first ProgID
        /// under OpenWithProgids is not a key in HKLM or HKCU Classes.
        /// </summary>
        public void SearchUnusedFileExtAndMarkWholeKey(RegistryKey root, List<RegistryGridItem> arResults)
        {
            if (root == null)
            {
                return;
            }

            if (er)
            {
                return;
            }

            string[] asSubKeyNames = Utils.VSGetSubKeyNames(root);
            foreach (string asSubKeyName in asSubKeyNames)
            {
                if (er)
                {
                    return;
                }

                RegistryKey subItem = Utils.VSOpenKey(root, asSubKeyName);
                if (subItem == null)
                {
                    continue;
                }

                // A subkey of root that is itself named OpenWithList or OpenWithProgids and holds
                // values ends the whole scan of root, and no further siblings are checked.
                if (asSubKeyName.CompareTo("OpenWithList") == 0)
                {
                    if (subItem.ValueCount > 0)
                    {
                        return;
                    }
                }
                else if (asSubKeyName.CompareTo("OpenWithProgids") == 0)
                {
                    if (subItem.ValueCount > 0)
                    {
                        return;
                    }
                }

                RegistryKey keyWithList = Utils.VSOpenKey(subItem, "OpenWithList");
                if (keyWithList != null && keyWithList.ValueCount > 0)
                {
                    continue;
                }

                // A subkey with no OpenWithProgids entries is never reported, because there is
                // nothing to test it against.
                keyWithList = Utils.VSOpenKey(subItem, "OpenWithProgids");
                if (keyWithList == null)
                {
                    continue;
                }

                if (keyWithList.ValueCount == 0)
                {
                    continue;
                }

                string[] names = keyWithList.GetValueNames();
                if (names == null || names.Length == 0)
                {
                    continue;
                }

                // Only the first ProgID is tested, and only under SOFTWARE\Classes. The
                // WOW6432Node paths used elsewhere are not tried here.
                if (Utils.VSOpenKey(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Classes\" + names[0]) != null)
                {
                    continue;
                }
                if (Utils.VSOpenKey(Microsoft.Win32.Registry.CurrentUser, @"SOFTWARE\Classes\" + names[0]) != null)
                {
                    continue;
                }

                RegistryGridItem regGridItem = new RegistryGridItem();

                regGridItem.strRegKeyPath = subItem.Name;
                regGridItem.strValueName = "";
                regGridItem.Value = names[0];
                regGridItem.bIsKey = true;
                AddWholeKey(subItem, regGridItem);
                arResults.Add(regGridItem);
            }
        }

        /// <summary>
        /// Recursively reports as a whole key every subkey whose name is in listToSearchFor. The
        /// match is exact and case-sensitive.
        /// </summary>
        public void SearchForKeyNamesAndMarkWholeKeys(RegistryKey root, List<RegistryGridItem> arResults, List<string> listToSearchFor, int nDepth = -1)
        {
            if (root == null)
            {
                return;
            }

            if (er)
            {
                return;
            }

            string[] asSubKeyNames = Utils.VSGetSubKeyNames(root);
            foreach (string asSubKeyName in asSubKeyNames)
            {
                if (er)
                {
                    return;
                }

                RegistryKey subItem = Utils.VSOpenKey(root, asSubKeyName);
                if (listToSearchFor.Contains(asSubKeyName) && subItem != null)
                {
                    RegistryGridItem regGridItem = new RegistryGridItem();

                    regGridItem.strRegKeyPath = subItem.Name;
                    regGridItem.strValueName = "";
                    regGridItem.Value = "";
                    regGridItem.bIsKey = true;
                    AddWholeKey(subItem, regGridItem);
                    arResults.Add(regGridItem);
                }

                // A key that cannot be opened is neither matched nor descended into. The depth
                // rule is the same as in SearchAppPaths.
                if (subItem != null)
                {
                    if (nDepth >= 0)
                    {
                        nDepth--;
                    }
                    if (nDepth != 0)
                    {
                        SearchForKeyNamesAndMarkWholeKeys(subItem, arResults, listToSearchFor, nDepth);
                    }
                    nDepth++;
                }
            }
        }

        /// <summary>
        /// For each service subkey of root, checks its string values as image paths. A service
        /// whose path IsInvalidPath rejects is reported as a whole key, together with the device
        /// keys listed under its Enum subkey.
        /// </summary>
        public void SearchInvalidWindowsServices(RegistryKey root, List<RegistryGridItem> arResults)
        {
            if (root == null)
            {
                return;
            }

            if (er)
            {
                return;
            }

            string[] asSubKeyNames = Utils.VSGetSubKeyNames(root);
            foreach (string asSubKeyName in asSubKeyNames)
            {
                if (er)
                {
                    return;
                }

                RegistryKey subItem = Utils.VSOpenKey(root, asSubKeyName);
                if (subItem == null)
                {
                    continue;
                }

                string[] asValueNames = subItem.GetValueNames();
                foreach (string valueName in asValueNames)
                {
                    if (er)
                    {
                        return;
                    }

                    if (subItem.GetValueKind(valueName) == RegistryValueKind.String || subItem.GetValueKind(valueName) == RegistryValueKind.ExpandString)
                    {
                        string strPath = stripInvalidCharsFromRegistryStr((string)subItem.GetValue(valueName, "", RegistryValueOptions.DoNotExpandEnvironmentNames));
                        // Prefix rewriting works on the lowercased text, so a rewritten path is
                        // lowercased everywhere. For example, "\SystemRoot\Drivers\x.sys" becomes
                        // "%SystemRoot%\drivers\x.sys".
                        string strPathLower = strPath.ToLower();
                        if (strPathLower.StartsWith("\\??\\"))
                        {
                            // The "\??\" prefix is dropped, so the rest is checked as an ordinary
                            // path.
                            strPath = strPathLower.Replace("\\??\\", "");
                        }
                        else if (strPathLower.StartsWith("\\systemroot"))
                        {
                            strPath = strPathLower.Replace("\\systemroot", "%SystemRoot%");
                        }
                        else if (strPathLower.StartsWith("systemroot"))
                        {
                            strPath = strPathLower.Replace("systemroot", "%SystemRoot%");
                        }
                        else if (strPathLower.StartsWith("\\system32"))
                        {
                            strPath = strPathLower.Replace("\\system32", "%System32%");
                        }
                        else if (strPathLower.StartsWith("system32"))
                        {
                            strPath = strPathLower.Replace("system32", "%System32%");
                        }

                        string outPath;
                        // Any path that still contains "system32" after rewriting is never
                        // reported, and this includes the %System32% forms produced above.
                        if (!strPath.ToLower().Contains("system32") && Utils.IsInvalidPath(strPath, out outPath, et, out ew))
                        {
                            RegistryGridItem regGridItem = new RegistryGridItem();

                            regGridItem.strRegKeyPath = subItem.Name;
                            regGridItem.strOnlyPath = outPath;
                            regGridItem.strValueName = "";
                            regGridItem.Value = outPath;
                            regGridItem.bIsKey = true;
                            AddWholeKey(subItem, regGridItem);
                            arResults.Add(regGridItem);

                            RegistryKey enumKey = Utils.VSOpenKey(subItem, "Enum");
                            if (enumKey != null)
                            {
                                try
                                {
                                    RegistryKey systemEnumKey = Utils.VSOpenKey(Microsoft.Win32.Registry.LocalMachine, "SYSTEM\\CurrentControlSet\\Enum");
                                    // Enum holds a DWORD "Count" and values named "0", "1" and so
                                    // on, each one a device path under
                                    // SYSTEM\CurrentControlSet\Enum. A missing or non-DWORD Count
                                    // throws, and that only ends the device listing for this
                                    // service.
                                    int nCount = (int)enumKey.GetValue("Count");
                                    for (int i = 0; i < nCount; i++)
                                    {
                                        string strDeviceKey = (string)enumKey.GetValue(i.ToString());
                                        RegistryKey deviceKey = Utils.VSOpenKey(systemEnumKey, strDeviceKey);
                                        if (deviceKey != null)
                                        {
                                            RegistryGridItem deviceGridItem = new RegistryGridItem();

                                            deviceGridItem.strRegKeyPath = deviceKey.Name;
                                            deviceGridItem.strValueName = "";
                                            // A device item stores the service key name as its
                                            // value, so it can be traced back to the service that
                                            // listed it.
                                            deviceGridItem.Value = subItem.Name;
                                            deviceGridItem.bIsKey = true;
                                            AddWholeKey(deviceKey, deviceGridItem);
                                            arResults.Add(deviceGridItem);
                                        }
                                    }
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// subItems is appended straight to each subkey name, so it has to start with a backslash,
        /// for example "\shellex\ContextMenuHandlers". A handler is reported when its key name or
        /// its default value exactly equals an entry in listToSearchFor.
        /// </summary>
        public void SearchInvalidContextMenuCmdsByCLSID(RegistryKey root, List<RegistryGridItem> arResults, string subItems, List<string> listToSearchFor)
        {
            if (root == null)
            {
                return;
            }

            if (er)
            {
                return;
            }

            string[] asSubKeyNames = Utils.VSGetSubKeyNames(root);
            foreach (string asSubKeyName in asSubKeyNames)
            {
                if (er)
                {
                    return;
                }

                RegistryKey subItem = Utils.VSOpenKey(root, asSubKeyName + subItems);
                if (subItem == null)
                {
                    continue;
                }

                string[] asHandlerNames = Utils.VSGetSubKeyNames(subItem);
                foreach (string asHandlerName in asHandlerNames)
                {
                    RegistryKey handlerKey = Utils.VSOpenKey(subItem, asHandlerName);
                    if (handlerKey == null)
                    {
                        continue;
                    }

                    foreach (string searchItem in listToSearchFor)
                    {
                        if (searchItem.CompareTo(asHandlerName) == 0)
                        {
                            RegistryGridItem regGridItem = new RegistryGridItem();

                            regGridItem.strRegKeyPath = handlerKey.Name;
                            regGridItem.strValueName = "";
                            regGridItem.Value = searchItem;
                            regGridItem.bIsKey = true;
                            AddWholeKey(handlerKey, regGridItem);
                            arResults.Add(regGridItem);
                        }
                    }

                    string defaultValue = handlerKey.GetValue("") as string;
                    if (defaultValue != null)
                    {
                        // If a handler matches both by name and by default value, it is added
                        // twice.
                        foreach (string searchItem in listToSearchFor)
                        {
                            if (searchItem.CompareTo(defaultValue) == 0)
                            {
                                RegistryGridItem regGridItem = new RegistryGridItem();

                                regGridItem.strRegKeyPath = handlerKey.Name;
                                regGridItem.strValueName = "";
                                regGridItem.Value = searchItem;
                                regGridItem.bIsKey = true;
                                AddWholeKey(handlerKey, regGridItem);
                                arResults.Add(regGridItem);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For each subkey of root, tests the default value of every verb's command key under
        /// "shell", or under "shellex" only when "shell" is missing. A verb whose command path
        /// IsInvalidPath rejects is reported as a whole verb key.
        /// </summary>
        public void SearchInvalidContextMenuCmds(RegistryKey root, List<RegistryGridItem> arResults)
        {
            if (root == null)
            {
                return;
            }

            if (er)
            {
                return;
            }

            string[] asSubKeyNames = Utils.VSGetSubKeyNames(root);
            foreach (string asSubKeyName in asSubKeyNames)
            {
                if (er)
                {
                    return;
                }

                RegistryKey subItem = Utils.VSOpenKey(root, asSubKeyName);
                if (subItem == null)
                {
                    continue;
                }

                RegistryKey shellKey = Utils.VSOpenKey(subItem, "shell");
                if (shellKey == null)
                {
                    shellKey = Utils.VSOpenKey(subItem, "shellex");
                }
                if (shellKey == null)
                {
                    continue;
                }

                string[] asVerbNames = Utils.VSGetSubKeyNames(shellKey);
                foreach (string asVerbName in asVerbNames)
                {
                    RegistryKey commandKey = Utils.VSOpenKey(shellKey, asVerbName + "\\command");
                    if (commandKey == null)
                    {
                        continue;
                    }

                    // A command key with no string default value gives null, and that verb is
                    // skipped. outPath is passed both in and out, so the parsed path replaces the
                    // raw command.
                    string outPath = stripInvalidCharsFromRegistryStr(commandKey.GetValue("") as string);
                    if (outPath != null && Utils.IsInvalidPath(outPath, out outPath, et, out ew))
                    {
                        // The verb key is reported rather than its command key, so the whole verb
                        // goes together.
                        RegistryKey verbKey = Utils.VSOpenKey(shellKey, asVerbName);
                        if (verbKey != null)
                        {
                            RegistryGridItem regGridItem = new RegistryGridItem();

                            regGridItem.strRegKeyPath = verbKey.Name;
                            regGridItem.strOnlyPath = outPath;
                            regGridItem.strValueName = "";
                            regGridItem.Value = outPath;
                            regGridItem.bIsKey = true;
                            AddWholeKey(verbKey, regGridItem);
                            arResults.Add(regGridItem);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reports a first-level subkey of root as a whole when any value under it, at any depth
        /// allowed by nDepth, has data equal to an entry of listToSearchFor. With bCheckValueNames,
        /// a value name equal to an entry also counts.
        /// </summary>
        public void SearchRecursiveAndMarkWholeFirstKey(RegistryKey root, List<RegistryGridItem> arResults, List<string> listToSearchFor, bool bCheckValueNames = false, int nDepth = -1, RegistryKey regRootKey = null, int nDepthLevels = 0)
        {
            if (root == null)
            {
                return;
            }

            if (er)
            {
                return;
            }

            string[] asSubKeyNames = Utils.VSGetSubKeyNames(root);
            foreach (string asSubKeyName in asSubKeyNames)
            {
                if (er)
                {
                    return;
                }

                RegistryKey subItem = Utils.VSOpenKey(root, asSubKeyName);
                if (subItem != null)
                {
                    // The first-level subkey becomes the reporting key, and deeper levels inherit
                    // it through the regRootKey argument.
                    if (nDepthLevels == 0)
                    {
                        regRootKey = subItem;
                    }

                    string[] asValueNames = subItem.GetValueNames();
                    foreach (string valueName in asValueNames)
                    {
                        if (er)
                        {
                            return;
                        }

                        if (bCheckValueNames && listToSearchFor.Contains(valueName))
                        {
                            RegistryGridItem regGridItem = new RegistryGridItem();

                            regGridItem.strRegKeyPath = regRootKey.Name;
                            regGridItem.strValueName = "";
                            regGridItem.Value = valueName;
                            regGridItem.bIsKey = true;
                            AddWholeKey(regRootKey, regGridItem);
                            arResults.Add(regGridItem);
                            // The first match marks the whole first-level key and returns from
                            // this call, so the remaining values and the sibling subkeys at this
                            // level are not scanned.
                            return;
                        }

                        if (subItem.GetValueKind(valueName) == RegistryValueKind.String || subItem.GetValueKind(valueName) == RegistryValueKind.ExpandString)
                        {
                            string valueData = (string)subItem.GetValue(valueName, "", RegistryValueOptions.DoNotExpandEnvironmentNames);
                            // The match is exact and case-sensitive against the raw, unexpanded
                            // data.
                            if (listToSearchFor.Contains(valueData))
                            {
                                RegistryGridItem regGridItem = new RegistryGridItem();

                                regGridItem.strRegKeyPath = regRootKey.Name;
                                regGridItem.strValueName = "";
                                regGridItem.Value = valueData;
                                regGridItem.bIsKey = true;
                                AddWholeKey(regRootKey, regGridItem);
                                arResults.Add(regGridItem);
                                return;
                            }
                        }
                    }
                }
                // Depth handling follows the same rule as in SearchAppPaths. nDepthLevels only
                // grows, and it tells the top-level call apart from the recursive ones.
                if (nDepth >= 0)
                {
                    nDepth--;
                }
                if (nDepth != 0)
                {
                    SearchRecursiveAndMarkWholeFirstKey(subItem, arResults, listToSearchFor, bCheckValueNames, nDepth, regRootKey, nDepthLevels + 1);
                }
                nDepth++;
            }
        }
    }
}
