/*
 * Finds registry entries to report and collects them as RegistryGridItem objects, each with its
 * registry subtree attached as children. SearchRecursiveForCLSIDs walks class keys and flags one
 * when a string value fails IsInvalidPath and no ServerExecutable or default value names an
 * existing file or folder. For a flagged class it then adds the linked AppID, ProgID,
 * VersionIndependentProgID and TypeLib keys, using KeyHaveValidFilePath to decide on the type
 * library. SearchRecursiveForString matches a term against key names, value names and value data,
 * and hands large value or subkey sets to threads that are joined before it returns. Each
 * recursive walk checks et and stops early when it is set. Hits go into caller-supplied lists,
 * while class and type library IDs go into shared lists that are added to under a lock.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Windows;
using Microsoft.Win32;
using System.IO;
using System.Reflection;

namespace DalnoLia.Utils
{
    public partial class RegistryScanner
    {
        /// <summary>
        /// Returns true when the class key being examined has been added to arResults. On the first
        /// call every subkey of root is treated as a class key and remembered as strCurrCLSID and
        /// regCLSID. Nested calls receive those values and enter only subkeys named in
        /// listSubKeyNamesToContain, or every subkey when that list is null. An nDepth of -1 never
        /// reaches zero, so it sets no limit. listAddedIDs is created once and shared by all nested
        /// calls and all top-level class keys, so a linked key reached through two classes is
        /// reported only once.
        /// </summary>
        public bool SearchRecursiveForCLSIDs(RegistryKey root, List<string> listSubKeyNamesToContain,
            List<RegistryGridItem> arResults, int nDepth = -1, bool bFirstCall = true, string strCurrCLSID = "",
            RegistryKey regCLSID = null, bool bIs32bits = false, bool bKeyAlreadyAddedToResults = false, List<string>? listAddedIDs = null)
        {
            // With a null root there is nothing to scan: the result is false and arResults is left
            // untouched.
            if (root == null) return false;

            // et is tested here, before each subkey and before each value. When it is set the walk
            // ends with false, and any items already added stay in arResults.
            if (et) { return false; }

            foreach (string str in VSRegAPI.VSGetSubKeyNames(root))
            {
                // At the top level the added flag restarts for every class key, so each class is
                // judged on its own. The value returned from a top-level call reflects the last
                // class key processed.
                if (bFirstCall)
                {
                    bKeyAlreadyAddedToResults = false;

                    // The list is created here only when none was passed in. The same list then
                    // records linked key names across every class in this walk.
                    if (listAddedIDs == null)
                    {
                        listAddedIDs = new List<string>();
                    }
                }

                if (et) { return false; }

                // Every top-level subkey is examined. Below that level, a subkey is entered only
                // when its exact, case-sensitive name is in the list. For example, with the list
                // {InprocServer32, LocalServer32}, a nested key named Implemented Categories is
                // neither checked nor descended into.
                if ((bFirstCall) || (listSubKeyNamesToContain == null) || (listSubKeyNamesToContain.Contains(str)))
                {
                    RegistryKey reg = VSRegAPI.VSOpenKey(root, str, false, true);

                    try
                    {
                        if (reg != null)
                        {
                            // The class key is fixed here and carried through the recursion. A bad
                            // path found in a nested key such as ...\CLSID\{X}\InprocServer32 is
                            // therefore reported against ...\CLSID\{X} itself.
                            if (bFirstCall)
                            {
                                strCurrCLSID = str;
                                regCLSID = reg;
                            }

                            string[] valueNames = reg.GetValueNames();
                            foreach (string valueName in valueNames)
                            {
                                if (et) { return false; }

                                // Only String and ExpandString data are tested as paths. Values of
                                // any other kind are skipped.
                                if (
                                    (reg.GetValueKind(valueName) == RegistryValueKind.String) ||
                                    (reg.GetValueKind(valueName) == RegistryValueKind.ExpandString)
                                    )
                                {
                                    // Missing data falls back to an empty string. Environment
                                    // variables stay unexpanded, and everything after an embedded
                                    // NUL is cut off before the path test.
                                    string valueStr = stripInvalidCharsFromRegistryStr((string)reg.GetValue(valueName, "", RegistryValueOptions.DoNotExpandEnvironmentNames));

                                    string strRetOut;
                                    // IsInvalidPath decides whether the value counts as a bad
                                    // file. It also returns in strRetOut the path text that
                                    // becomes the reported value.
                                    Boolean bBadFile = IsInvalidPath(valueStr, out strRetOut, ev, out ey, false);

                                    // A flagged value is cleared when the same key also has a
                                    // ServerExecutable or default string value naming an existing
                                    // file or folder. Both checks read the key being scanned,
                                    // which may be a nested key rather than the class key.
                                    if (bBadFile)
                                    {
                                        if (reg.GetValue("ServerExecutable") != null)
                                        {
                                            if (
                                                (reg.GetValueKind("ServerExecutable") == RegistryValueKind.String) ||
                                                (reg.GetValueKind("ServerExecutable") == RegistryValueKind.ExpandString)
                                                )
                                            {
                                                string strServerExecutable = (string)reg.GetValue("ServerExecutable", RegistryValueOptions.DoNotExpandEnvironmentNames);

                                                if (IsValidPath(strServerExecutable))
                                                {
                                                    // Either a folder or a file at that path is enough
                                                    // to clear the flag.
                                                    if ((Directory.Exists(strServerExecutable)) || (File.Exists(strServerExecutable)))
                                                    {
                                                        bBadFile = false;
                                                    }
                                                }
                                            }
                                        }

                                        // This check runs even when ServerExecutable has already
                                        // cleared the flag. It can only clear the flag, never set
                                        // it again.
                                        if (reg.GetValue("") != null)
                                        {
                                            if (
                                                (reg.GetValueKind("") == RegistryValueKind.String) ||
                                                (reg.GetValueKind("") == RegistryValueKind.ExpandString)
                                                )
                                            {
                                                string strDefaultKeyVal = (string)reg.GetValue("", RegistryValueOptions.DoNotExpandEnvironmentNames);

                                                if (IsValidPath(strDefaultKeyVal))
                                                {
                                                    if ((Directory.Exists(strDefaultKeyVal)) || (File.Exists(strDefaultKeyVal)))
                                                    {
                                                        bBadFile = false;
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    if (bBadFile)
                                    {
                                        bool bExcludeThis = false;
                                        // The flag arrives through the recursion and is set here.
                                        // Only the first bad value met anywhere under a class key
                                        // creates its result item and starts the linked-key
                                        // searches; later bad values in the same class add
                                        // nothing.
                                        if (!bKeyAlreadyAddedToResults)
                                        {
                                            bKeyAlreadyAddedToResults = true;

                                            RegistryGridItem objGridItem = new RegistryGridItem();

                                            // The item describes the class key, not the nested key
                                            // where the bad value sat. Its value is the path from
                                            // IsInvalidPath, and AddWholeKey attaches the class
                                            // key's complete subtree as children.
                                            objGridItem.strOnlyPath = strRetOut;
                                            objGridItem.Name = regCLSID.Name;
                                            objGridItem.strRegKeyPath = regCLSID.Name;
                                            objGridItem.strValueName = "";
                                            objGridItem.Value = strRetOut;
                                            objGridItem.objValueNative = objGridItem.Value;
                                            objGridItem.bIsKey = true;
                                            AddWholeKey(regCLSID, objGridItem);

                                            // The item is added before the whitelist test, so a
                                            // whitelisted class still appears in arResults. The
                                            // whitelist only stops its ID from being recorded and
                                            // its linked keys from being searched.
                                            arResults.Add(objGridItem);

                                            // Whitelists are consulted only while ew is set.
                                            if (ew)
                                            {
                                                if (WhiteLists.IsInWhitelist(objGridItem))
                                                {
                                                    bExcludeThis = true;
                                                }
                                            }

                                            if (!bExcludeThis)
                                            {
                                                // Add CLSID to the list of CLSIDs
                                                if (bIs32bits)
                                                {
                                                    // bIs32bits picks which shared list receives the
                                                    // class ID. The Contains test skips IDs already
                                                    // present, and the add itself runs under a lock on
                                                    // that list.
                                                    if (!listCLSIDsx86.Contains(strCurrCLSID))
                                                    {
                                                        lock (listCLSIDsx86) { listCLSIDsx86.Add(strCurrCLSID); }
                                                    }
                                                }
                                                else
                                                {
                                                    if (!listCLSIDs.Contains(strCurrCLSID))
                                                    {
                                                        lock (listCLSIDs) { listCLSIDs.Add(strCurrCLSID); }
                                                    }
                                                }

                                                // Search for AppID

                                                var objAppID = regCLSID.GetValue("AppID");
                                                // An AppID value on the class key leads to two
                                                // searches: its own entry under the AppID key beside
                                                // CLSID, and other AppID subkeys that point at the
                                                // same ID.
                                                if (objAppID != null)
                                                {
                                                    // Two GetParent steps climb from the class key to
                                                    // the key that holds CLSID, for example from
                                                    // ...\Classes\CLSID\{X} to ...\Classes. The AppID,
                                                    // ProgID and TypeLib keys are looked up there.
                                                    RegistryKey? regClasses = GetParent(GetParent(regCLSID));

                                                    if (regClasses != null)
                                                    {
                                                        // Search in HKCR\AppID
                                                        RegistryKey? regKeyAppID = VSOpenKey(regClasses, "AppID");
                                                        if (regKeyAppID != null)
                                                        {
                                                            // key HKCR\AppID
                                                            RegistryKey? regSearchedForAppID = VSOpenKey(regKeyAppID, objAppID.ToString());
                                                            // Here the dedupe entry is the bare AppID string.
                                                            // The alias search below and the ProgID and TypeLib
                                                            // searches record full key names instead.
                                                            if (regSearchedForAppID != null && listAddedIDs.Contains(objAppID.ToString()) == false)
                                                            {
                                                                // Add key HKCR\AppID to results
                                                                RegistryGridItem obj = new RegistryGridItem();
                                                                obj.Name = regSearchedForAppID.Name;
                                                                obj.strRegKeyPath = regSearchedForAppID.Name;
                                                                obj.strValueName = "";
                                                                // The shown value of this item is the AppID text
                                                                // itself, not a path.
                                                                obj.Value = objAppID.ToString();
                                                                obj.objValueNative = obj.Value;
                                                                obj.bIsKey = true;
                                                                AddWholeKey(regSearchedForAppID, obj);

                                                                arResults.Add(obj);
                                                                listAddedIDs.Add(objAppID.ToString());
                                                            }

                                                            // Search for other keys in HKCR\AppID        

                                                            string[] arGuidsInAppIDKey = VSRegAPI.VSGetSubKeyNames(regKeyAppID);
                                                            // Every subkey of AppID is read to find alias keys
                                                            // whose single value is an AppID equal to this one.
                                                            foreach (string strKey in arGuidsInAppIDKey)
                                                            {
                                                                regSearchedForAppID = VSOpenKey(regKeyAppID, strKey);
                                                                // Exactly one value is required. A subkey holding
                                                                // AppID plus any other value, for example AppID and
                                                                // RunAs, is not treated as an alias.
                                                                if (regSearchedForAppID != null && ((regSearchedForAppID.GetValue("AppID") != null) &&
                                                                    (regSearchedForAppID.GetValueNames().Length == 1)))
                                                                {
                                                                    {
                                                                        // Errors while reading or comparing the AppID value
                                                                        // are swallowed, so one unreadable subkey does not
                                                                        // stop the scan of the rest.
                                                                        try
                                                                        {
                                                                            // CompareTo returns 0 only for equal text under the
                                                                            // current culture. An AppID written in different
                                                                            // letter case therefore does not match.
                                                                            if (regSearchedForAppID.GetValue("AppID").ToString().CompareTo(objAppID.ToString()) == 0)
                                                                            {
                                                                                if (listAddedIDs.Contains(regSearchedForAppID.Name) == false)
                                                                                {
                                                                                    RegistryGridItem obj = new RegistryGridItem();
                                                                                    obj.Name = regSearchedForAppID.Name;
                                                                                    obj.strRegKeyPath = regSearchedForAppID.Name;
                                                                                    obj.strValueName = "";
                                                                                    obj.Value = objAppID.ToString();
                                                                                    obj.objValueNative = obj.Value;
                                                                                    obj.bIsKey = true;
                                                                                    AddWholeKey(regSearchedForAppID, obj);

                                                                                    arResults.Add(obj);
                                                                                    listAddedIDs.Add(regSearchedForAppID.Name);
                                                                                }
                                                                            }
                                                                        }
                                                                        catch { }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }

                                                // Search for ProgID

                                                RegistryKey? regKeyProgID = VSOpenKey(regCLSID, "ProgID");
                                                // The default value of the class key's ProgID subkey
                                                // names a ProgID key directly under the classes key.
                                                // That key and its subtree are added as one item.
                                                if (regKeyProgID != null)
                                                {
                                                    RegistryKey? regClasses = GetParent(GetParent(regCLSID));

                                                    if (regClasses != null)
                                                    {
                                                        // Search in HKCR
                                                        string? strRegKeyProgID = regKeyProgID.GetValue("") as string;
                                                        RegistryKey? regSearchedForProgID = VSOpenKey(regClasses, strRegKeyProgID);
                                                        if (regSearchedForProgID != null)
                                                        {
                                                            // Deduping by full key name means a ProgID shared by
                                                            // several flagged classes appears only once in
                                                            // arResults.
                                                            if (listAddedIDs.Contains(regSearchedForProgID.Name) == false)
                                                            {
                                                                // Add key HKCR\progid to results
                                                                RegistryGridItem obj = new RegistryGridItem();
                                                                obj.Name = regSearchedForProgID.Name;
                                                                obj.strRegKeyPath = regSearchedForProgID.Name;
                                                                obj.strValueName = "";
                                                                obj.Value = regKeyProgID.GetValue("") as string;
                                                                obj.objValueNative = obj.Value;
                                                                obj.bIsKey = true;
                                                                AddWholeKey(regSearchedForProgID, obj);

                                                                arResults.Add(obj);
                                                                listAddedIDs.Add(regSearchedForProgID.Name);
                                                            }
                                                        }
                                                    }
                                                }

                                                // Search for Version Independant ProgID

                                                RegistryKey? regKeyVersionIndependantProgID = VSOpenKey(regCLSID, "VersionIndependentProgID");
                                                // This is the same lookup as ProgID, but through the
                                                // VersionIndependentProgID subkey. When both name
                                                // the same key, listAddedIDs skips the second.
                                                if (regKeyVersionIndependantProgID != null)
                                                {
                                                    RegistryKey? regClasses = GetParent(GetParent(regCLSID));

                                                    if (regClasses != null)
                                                    {
                                                        // Search in HKCR
                                                        string? strRegKeyProgID = regKeyVersionIndependantProgID.GetValue("") as string;
                                                        RegistryKey? regSearchedForVersionIndependantProgID = VSOpenKey(regClasses, strRegKeyProgID);
                                                        if (regSearchedForVersionIndependantProgID != null)
                                                        {
                                                            if (listAddedIDs.Contains(regSearchedForVersionIndependantProgID.Name) == false)
                                                            {
                                                                // Add key HKCR\progid to results
                                                                RegistryGridItem obj = new RegistryGridItem();
                                                                obj.Name = regSearchedForVersionIndependantProgID.Name;
                                                                obj.strRegKeyPath = regSearchedForVersionIndependantProgID.Name;
                                                                obj.strValueName = "";
                                                                obj.Value = regKeyVersionIndependantProgID.GetValue("") as string;
                                                                obj.objValueNative = obj.Value;
                                                                obj.bIsKey = true;
                                                                AddWholeKey(regSearchedForVersionIndependantProgID, obj);

                                                                arResults.Add(obj);
                                                                listAddedIDs.Add(regSearchedForVersionIndependantProgID.Name);
                                                            }
                                                        }
                                                    }
                                                }

                                                // Search for TypeLib
                                                RegistryKey? regKeyTypeLib = VSOpenKey(regCLSID, "TypeLib");
                                                // The TypeLib subkey's default value is a type
                                                // library ID. Its key under the TypeLib key beside
                                                // CLSID is reported only when nothing under it still
                                                // points to an existing file.
                                                if (regKeyTypeLib != null)
                                                {
                                                    RegistryKey? regClasses = GetParent(GetParent(regCLSID));

                                                    if (regClasses != null)
                                                    {
                                                        // Search in HKCR\TypeLib
                                                        string? strVersionGUID = regKeyTypeLib.GetValue("") as string;
                                                        if (strVersionGUID != null)
                                                        {
                                                            RegistryKey? regSearchedForVersionGUID = VSOpenKey(VSOpenKey(regClasses, "TypeLib"), strVersionGUID);
                                                            if (regSearchedForVersionGUID != null)
                                                            {
                                                                // KeyHaveValidFilePath searches the whole type
                                                                // library subtree with no depth limit. One surviving
                                                                // path anywhere under it keeps the library out of
                                                                // the results and out of listTypeLibs.
                                                                if (KeyHaveValidFilePath(regSearchedForVersionGUID) == false)
                                                                {
                                                                    if (listAddedIDs.Contains(regSearchedForVersionGUID.Name) == false)
                                                                    {

                                                                        // Add key HKCR\progid to results
                                                                        RegistryGridItem obj = new RegistryGridItem();
                                                                        obj.Name = regSearchedForVersionGUID.Name;
                                                                        obj.strRegKeyPath = regSearchedForVersionGUID.Name;
                                                                        obj.strValueName = "";
                                                                        obj.Value = strVersionGUID;
                                                                        obj.objValueNative = obj.Value;
                                                                        obj.bIsKey = true;
                                                                        AddWholeKey(regSearchedForVersionGUID, obj);

                                                                        arResults.Add(obj);
                                                                        listAddedIDs.Add(regSearchedForVersionGUID.Name);
                                                                    }

                                                                    if (strVersionGUID != null)
                                                                    {
                                                                        // The ID is recorded in listTypeLibs whenever the
                                                                        // library has no valid path, even when its key was
                                                                        // already added for another class.
                                                                        if (!listTypeLibs.Contains(strVersionGUID))
                                                                        {
                                                                            lock (listTypeLibs) { listTypeLibs.Add(strVersionGUID); }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        // A failure on one subkey is logged with the method name, subkey name,
                        // message and stack trace. The recursion step below still runs, and the
                        // loop then moves on to the next subkey.
                        appLog.Write(MethodBase.GetCurrentMethod().Name + "\n" + str + " - " + exc.Message + "\n" + exc.StackTrace, LogLevel.LogOnlyErrors);
                    }

                    // A depth of -1 stays -1 and never limits; a positive count is lowered before
                    // recursing and restored afterwards. With nDepth 2, the top call examines
                    // root's subkeys and recurses with 1. That call examines their subkeys, drops
                    // to 0 and does not recurse, so two levels below root are scanned.
                    if (nDepth >= 0) nDepth--;
                    if (nDepth != 0)
                    {
                        // The class key, its ID and the added flag travel down with the call. When
                        // the nested walk reports the class as added, the flag is set here so
                        // later sibling subkeys under the same class add nothing more.
                        if (SearchRecursiveForCLSIDs(reg, listSubKeyNamesToContain, arResults, nDepth, false, strCurrCLSID, regCLSID, bIs32bits,
                            bKeyAlreadyAddedToResults, listAddedIDs))
                        {
                            bKeyAlreadyAddedToResults = true;
                        }
                    }
                    // Restoring the count gives the next sibling subkey the same depth budget.
                    nDepth++;
                }
            }

            return bKeyAlreadyAddedToResults;
        }

        // Add all subkeys and all value names 
        public void AddAllSubItems(RegistryKey? regKey, List<RegistryGridItem> listResults) // not recursively
        {
            // Only the immediate subkeys and values of regKey become top-level items, each checked
            // against listExcludeList and, when ew is set, the whitelist. A null key adds nothing.
            if (regKey == null) return;

            // Subkeys
            string[] arSubKeyNames = VSRegAPI.VSGetSubKeyNames(regKey);
            // Each direct subkey becomes a key item whose children hold its entire subtree. The
            // filters apply only to the subkey itself, not to what AddWholeKey attaches beneath
            // it.
            foreach (string strSubKeyName in arSubKeyNames)
            {
                RegistryKey reg = VSOpenKey(regKey, strSubKeyName);
                if (reg != null)
                {
                    RegistryGridItem objGridItem = new RegistryGridItem();

                    objGridItem.strRegKeyPath = reg.Name;
                    objGridItem.strValueName = "";
                    objGridItem.Value = strSubKeyName;
                    objGridItem.bIsKey = true;
                    // Filtering happens before AddWholeKey, so an excluded or whitelisted subtree
                    // is never read.
                    if (IsItemInList(listExcludeList, objGridItem, true))
                    {
                        continue;
                    }
                    if (ew)
                    {
                        if (WhiteLists.IsInWhitelist(objGridItem))
                        {
                            continue;
                        }
                    }

                    AddWholeKey(reg, objGridItem);
                    listResults.Add(objGridItem);
                }
            }

            // Value names
            string[] valueNames = regKey.GetValueNames();
            // Each value of regKey itself becomes an item named "key | value", for example
            // HKEY_CURRENT_USER\Software\X | Path.
            foreach (string valueName in valueNames)
            {
                RegistryGridItem objGridItem = new RegistryGridItem();

                objGridItem.strRegKeyPath = regKey.Name;
                objGridItem.Name = regKey.Name + " | " + valueName;
                objGridItem.strValueName = valueName;
                objGridItem.bIsKey = false;
                if (IsItemInList(listExcludeList, objGridItem, true))
                {
                    continue;
                }
                if (ew)
                {
                    if (WhiteLists.IsInWhitelist(objGridItem))
                    {
                        continue;
                    }
                }

                // The value data is read and formatted only after the item passes both filters.
                objGridItem.FormatAndSaveValueData(regKey);
                listResults.Add(objGridItem);
            }
        }

        /// <summary>
        /// Fills objGridItem.listChildren first with one item per value of regKey, then with one
        /// item per subkey that can be opened. Each subkey item is filled by the same call in turn,
        /// so the tree mirrors the registry with no depth limit and no exclusion or whitelist
        /// filtering. A null key adds nothing. When et is set, the walk returns at the next key it
        /// enters, leaving a partial tree.
        /// </summary>
        public void AddWholeKey(RegistryKey? regKey, RegistryGridItem objGridItem)    // Recursive
        {
            if (regKey == null) return;

            if (et) { return; }

            // ValueNames
            string[] valueNames = regKey.GetValueNames();
            foreach (string valueName in valueNames)
            {
                // Each value child carries the owning key path and the value name.
                // FormatAndSaveValueData is handed regKey to fill in the data.
                RegistryGridItem obj = new RegistryGridItem();

                obj.strRegKeyPath = regKey.Name;
                obj.strValueName = valueName;
                obj.bIsKey = false;

                obj.FormatAndSaveValueData(regKey);

                objGridItem.listChildren.Add(obj);
            }

            // Subkeys
            string[] arSubKeyNames = VSRegAPI.VSGetSubKeyNames(regKey);
            foreach (string strSubKeyName in arSubKeyNames)
            {
                // A subkey that VSOpenKey does not open is left out of the tree. An opened subkey
                // gets an empty Value, so its path alone identifies it.
                RegistryKey reg = VSOpenKey(regKey, strSubKeyName);
                if (reg != null)
                {
                    RegistryGridItem obj = new RegistryGridItem();

                    obj.strRegKeyPath = reg.Name;
                    obj.strValueName = "";
                    obj.Value = "";
                    obj.bIsKey = true;

                    objGridItem.listChildren.Add(obj);

                    AddWholeKey(reg, obj); // Recursive
                }
            }
        }

        /// <summary>
        /// Everything from the first NUL character onward is dropped. For example, "C:\a.dll"
        /// followed by a NUL and "xyz" becomes "C:\a.dll". A string with no NUL comes back
        /// unchanged, one that starts with a NUL comes back empty, and null stays null.
        /// </summary>
        public static string? stripInvalidCharsFromRegistryStr(string? str)
        {
            if (str == null)
                return null;

            if (str.Contains(Convert.ToChar(0).ToString()))
            {
                str = str.Substring(0, str.IndexOf(Convert.ToChar(0).ToString()));
            }
            return str;
        }

        /// <summary>
        /// Examines only the direct subkeys of root, with no recursion. A subkey whose default
        /// value equals an entry in listToSearchFor is added with its whole subtree. Separately,
        /// the subkey's OpenWithProgIds key adds one item for each value name found in the list.
        /// </summary>
        public void SearchForDefaultValueAndProgID(RegistryKey? root, List<RegistryGridItem> arResults,
            List<string> listToSearchFor)
        {
            if (root == null) return;

            if (et) { return; }

            foreach (string str in VSRegAPI.VSGetSubKeyNames(root))
            {
                if (et) { return; }

                RegistryKey reg = VSOpenKey(root, str);
                if (reg != null)
                {
                    string? strObj = reg.GetValue("") as string;
                    if (strObj != null)
                    {
                        // Every equal entry adds the key again, so a term listed twice adds the
                        // same key twice. The comparison is exact, under the current culture.
                        foreach (string strToSearchFor in listToSearchFor)
                        {
                            if (strToSearchFor.CompareTo(strObj) == 0)
                            {
                                RegistryGridItem objGridItem = new RegistryGridItem();

                                objGridItem.strRegKeyPath = reg.Name;
                                objGridItem.strValueName = "";
                                objGridItem.Value = strToSearchFor;
                                objGridItem.bIsKey = true;
                                AddWholeKey(reg, objGridItem);

                                arResults.Add(objGridItem);
                            }
                        }
                    }

                    // The path is built from root plus the subkey name. It is opened whether or
                    // not the subkey's default value is a string or matched.
                    RegistryKey? regOpenWithProgID = VSOpenKey(root, str + "\\OpenWithProgIds");
                    if (regOpenWithProgID != null)
                    {
                        string[] valueNames = regOpenWithProgID.GetValueNames();
                        foreach (string valueName in valueNames)
                        {
                            foreach (string strToSearchFor in listToSearchFor)
                            {
                                // Here the value names themselves are compared with the terms;
                                // their data plays no part in the match.
                                if (strToSearchFor.CompareTo(valueName) == 0)
                                {
                                    RegistryGridItem objGridItem = new RegistryGridItem();

                                    objGridItem.strRegKeyPath = regOpenWithProgID.Name;
                                    objGridItem.strValueName = valueName;
                                    objGridItem.Value = valueName;
                                    // Kind and data are stored directly here, rather than through
                                    // FormatAndSaveValueData.
                                    objGridItem.valueKind = regOpenWithProgID.GetValueKind(valueName);

                                    // MultiString data is kept as a string array in
                                    // objValueNativeMultiSz, with objValueNative left empty. Every
                                    // other kind stores the result of GetValue, which expands
                                    // environment variables in ExpandString data.
                                    if (regOpenWithProgID.GetValueKind(valueName) == RegistryValueKind.MultiString)
                                    {   // generates exception if executed GetValue()
                                        objGridItem.objValueNativeMultiSz = (string[])regOpenWithProgID.GetValue(valueName, "", RegistryValueOptions.DoNotExpandEnvironmentNames);
                                        objGridItem.objValueNative = "";
                                    }
                                    else
                                    {
                                        objGridItem.objValueNative = regOpenWithProgID.GetValue(valueName);
                                    }

                                    arResults.Add(objGridItem);
                                    // Stopping at the first matching term means duplicate terms
                                    // cannot add the same value twice.
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true as soon as a String or ExpandString value passes two tests: IsInvalidPath
        /// returns false and sets its out flag. Values in regRootKey are checked first, then
        /// subkeys within nDepth, in the order VSGetSubKeyNames returns them. A null key, a set et,
        /// or no qualifying value all give false. An nDepth of -1 means no limit.
        /// </summary>
        public bool KeyHaveValidFilePath(RegistryKey? regRootKey, int nDepth = -1)
        {
            if (regRootKey == null) return false;

            if (et) { return false; }

            // check values
            string[] valueNames = regRootKey.GetValueNames();
            foreach (string valueName in valueNames)
            {
                if (
                    (regRootKey.GetValueKind(valueName) == RegistryValueKind.String) ||
                    (regRootKey.GetValueKind(valueName) == RegistryValueKind.ExpandString)
                    )
                {
                    // Values are prepared as in the class scan: missing data becomes empty,
                    // variables stay unexpanded, and text after a NUL is cut.
                    string? valueStr = stripInvalidCharsFromRegistryStr((string)regRootKey.GetValue(valueName, "", RegistryValueOptions.DoNotExpandEnvironmentNames));

                    string? strRet;
                    bool bIsKeyValidFilePath = false;
                    Boolean isRegFileInvalid = IsInvalidPath(valueStr, out strRet, ev, out bIsKeyValidFilePath, false);

                    // Both conditions must hold. A value that IsInvalidPath accepts but whose out
                    // flag stays false does not count.
                    if (!isRegFileInvalid && bIsKeyValidFilePath)
                    {
                        return true;
                    }
                }
            }

            // check subkeys
            string[] arSubKeyNames = VSRegAPI.VSGetSubKeyNames(regRootKey);
            foreach (string strSubKeyName in arSubKeyNames)
            {
                if (et) { return false; }

                RegistryKey reg = VSOpenKey(regRootKey, strSubKeyName);
                if (reg != null)
                {
                    // With nDepth 1, only regRootKey's own values are checked: the count drops to
                    // 0 and no subkey is entered. With 2, the values of direct subkeys are checked
                    // too. The count is restored after each subkey so siblings share the same
                    // budget.
                    if (nDepth >= 0) nDepth--;
                    if (nDepth != 0)
                    {
                        if (KeyHaveValidFilePath(reg, nDepth))
                        {
                            return true;
                        }
                    }
                    nDepth++;
                }
            }

            return false;
        }

        /// <summary>
        /// Searches root and, through recursion, its subtree for strSearchTerm. Key names, value
        /// names and value data are searched as the flags choose, and each hit adds one item to
        /// arResults. strKeyName is the last segment of root's name and is empty at the top call;
        /// an nDepth of -1 means unlimited. The start and end index pairs confine a call to a slice
        /// of values or subkeys, and are honoured only when bMajorThread is true.
        /// </summary>
        public void SearchRecursiveForString(RegistryKey? root, string strSearchTerm, List<RegistryGridItem> arResults,
            string strKeyName = "", List<string>? arKeysToIgnore = null, int nDepth = -1, bool bCheckKeyName = false,
            bool bCheckValueName = false, bool bCheckValueData = true, bool bMatchWholeString = false, bool bMatchCase = false,
            int nSubKeyStartIndex = -1, int nSubKeyEndIndex = -1, bool bMajorThread = false,
            int nValueStartIndex = -1, int nValueEndIndex = -1, bool bDoNotCreateThreadsForValues = false, int nSubkeysPerThread = 10000,
            bool bFirstCall = true, int nDepthLevel = 0, ScanCategories category = ScanCategories.escUndefined)
        {
            if (root == null) return;

            // The term is lowercased only when bMatchCase is false. Each comparison below
            // lowercases its other side under the same flag, so term "Run" and name "RUNONCE"
            // compare as "run" and "runonce".
            string strSearchTermLowercase = strSearchTerm;
            if (!bMatchCase) strSearchTermLowercase = strSearchTermLowercase.ToLower();

            if (et) { return; }

            // An ignored key skips its whole subtree, including its own name match. The name is
            // lowercased before the lookup, so entries in arKeysToIgnore must be lowercase to
            // match. The top call, with an empty strKeyName, is never skipped.
            if (strKeyName.Length > 0 && arKeysToIgnore != null && arKeysToIgnore.Contains(strKeyName.ToLower()))
                return; 

            // Only the key's own last name segment is compared, not its full path. Whole-string
            // mode requires equality: the term run is contained in RunOnce but does not equal it.
            if (bCheckKeyName)
            {
                string strKeyNameLocal = strKeyName;
                if (!bMatchCase) strKeyNameLocal = strKeyNameLocal.ToLower();

                bool bFoundInKeyName = false;
                if (bMatchWholeString)
                {
                    if (strKeyNameLocal.CompareTo(strSearchTermLowercase) == 0)
                    {
                        bFoundInKeyName = true;
                    }
                }
                else
                {
                    if (strKeyNameLocal.Contains(strSearchTermLowercase))
                    {
                        bFoundInKeyName = true;
                    }
                }
                if (bFoundInKeyName)
                {
                    // A key hit carries the key's entire subtree as children, which can be large
                    // for keys high in the tree.
                    RegistryGridItem objGridItem = new RegistryGridItem();

                    objGridItem.strOnlyPath = root.Name;
                    objGridItem.strRegKeyPath = root.Name;
                    objGridItem.strValueName = "";
                    objGridItem.Value = root.Name;
                    objGridItem.bIsKey = true;
                    AddWholeKey(root, objGridItem);

                    arResults.Add(objGridItem);
                }
            }

            string[] valueNames = root.GetValueNames();

            List<Thread> listThreads = null;
            // Values are split only when all three hold: there are more than 2000, thread creation
            // is allowed, and this call is not itself a value-range call. nThreads is Length /
            // 2000 + 1, so 4500 values give 3 threads, and 4000 values also give 3.
            if ((!bDoNotCreateThreadsForValues) && (valueNames.Length > 2000) && (nValueStartIndex == -1))
            {
                listThreads = new List<Thread>();

                int nThreads = valueNames.Length / 2000 + 1;
                for (int nCount = 0; nCount < nThreads; nCount++)
                {
                    // A fresh local on each iteration lets each lambda capture its own index.
                    // Capturing nCount directly would let a thread read it after later increments.
                    int nThreadIndex = nCount;
                    listThreads.Add(new Thread(() => StartScanRegValues(this, root, strSearchTerm, bCheckKeyName, bCheckValueName, bCheckValueData, arResults,
                        arKeysToIgnore, strKeyName, nDepth, bMatchWholeString, bMatchCase,
                           nSubKeyStartIndex, nSubKeyEndIndex, nDepthLevel, category, nThreadIndex, nSubkeysPerThread)));
                    listThreads[listThreads.Count - 1].Start();
                }
            }

            if (listThreads != null)
            {
                foreach (Thread t in listThreads)
                {
                    // All threads are joined, so none is still running when this call returns.
                    t.Join();
                }

                // Returning here also skips the subkey pass below for this call.
                return; // searching values is already done on each thread
            }
            // On single thread
            int nValueNumber = 0;
            // A slice start is honoured only for bMajorThread calls; otherwise the loop begins at
            // 0.
            if (bMajorThread && nValueStartIndex >= 0)
            {
                nValueNumber = nValueStartIndex;
            }
            while (nValueNumber < valueNames.Length)
            {
                // The end index is exclusive: start 2000 and end 4000 scan values 2000 through
                // 3999.
                if ((bMajorThread) && (nValueEndIndex >= 0) && (nValueNumber >= nValueEndIndex)) return;

                string strValueName = valueNames[nValueNumber];

                bool bFoundInValue = false;

                if (et) { return; }

                // A name hit adds an item holding only the path and value name;
                // FormatAndSaveValueData is not called for it. The same value can be added twice,
                // once for its name and again for its data.
                if (bCheckValueName)
                {
                    string strValueNameLocal = strValueName;
                    if (!bMatchCase) strValueNameLocal = strValueNameLocal.ToLower();
                    if (bMatchWholeString)
                    {
                        if (strValueNameLocal.CompareTo(strSearchTermLowercase) == 0)
                        {
                            bFoundInValue = true;
                        }
                    }
                    else
                    {
                        if (strValueNameLocal.Contains(strSearchTermLowercase))
                        {
                            bFoundInValue = true;
                        }
                    }
                    if (bFoundInValue)
                    {
                        RegistryGridItem objGridItem = new RegistryGridItem();
                        objGridItem.strRegKeyPath = root.Name;
                        objGridItem.strValueName = strValueName;
                        objGridItem.Value = strValueName;
                        arResults.Add(objGridItem);
                    }
                }

                if (bCheckValueData)
                {
                    // The flag is reset so the data test stands apart from the name result.
                    bFoundInValue = false;

                    // Only String, ExpandString and Binary data are matched. DWord, QWord,
                    // MultiString and other kinds are passed over.
                    RegistryValueKind kind = root.GetValueKind(strValueName);
                    if ((kind == RegistryValueKind.String) || (kind == RegistryValueKind.ExpandString))
                    {

                        // String data is read unexpanded, with an empty fallback, and cut at the
                        // first NUL before matching.
                        string? strValueData = stripInvalidCharsFromRegistryStr((string)root.GetValue(strValueName, string.Empty, RegistryValueOptions.DoNotExpandEnvironmentNames));

                        if (!bMatchCase) strValueData = strValueData?.ToLower();

                        if (bMatchWholeString)
                        {
                            if (strValueData.CompareTo(strSearchTermLowercase) == 0)
                            {
                                bFoundInValue = true;
                            }
                        }
                        else
                        {
                            if (strValueData.Contains(strSearchTermLowercase))
                            {
                                bFoundInValue = true;
                            }
                        }
                        if (bFoundInValue)
                        {
                            RegistryGridItem objGridItem = new RegistryGridItem();
                            objGridItem.strRegKeyPath = root.Name;
                            objGridItem.strValueName = strValueName;
                            objGridItem.Value = strValueData;
                            objGridItem.FormatAndSaveValueData(root);
                            arResults.Add(objGridItem);
                        }
                    }
                    else if (kind == RegistryValueKind.Binary)
                    {
                        // Binary data is decoded with Encoding.Default, which on .NET 6 is UTF-8.
                        // A term is found only when its bytes appear as UTF-8 text; text stored as
                        // UTF-16 has a zero byte after each ASCII letter and does not match a
                        // plain term.
                        byte[] binaryData = (byte[])root.GetValue(strValueName);
                        string strValueData = System.Text.Encoding.Default.GetString(binaryData);

                        if (!bMatchCase) strValueData = strValueData?.ToLower();

                        if (bMatchWholeString)
                        {
                            if (strValueData.CompareTo(strSearchTermLowercase) == 0)
                            {
                                bFoundInValue = true;
                            }
                        }
                        else
                        {
                            if (strValueData.Contains(strSearchTermLowercase))
                            {
                                bFoundInValue = true;
                            }
                        }
                        if (bFoundInValue)
                        {
                            strValueData = "";
                            // On a hit, the shown value is rebuilt as two-digit lowercase hex per
                            // byte, each followed by a space. For example, bytes 0x0A and 0xFF
                            // give "0a ff " before the trimming below.
                            for (int i = 0; i < binaryData.Length; i++)
                            {
                                string strHexNumber = Convert.ToString(binaryData[i], 16);
                                if (strHexNumber.Length == 1) strHexNumber = "0" + strHexNumber;
                                strValueData = strValueData + strHexNumber + " ";
                            }
                            strValueData = strValueData.Replace("\r", "\\r");
                            strValueData = strValueData.Replace("\n", "\\n");
                            strValueData = strValueData.Replace("\\0", " ");
                            strValueData = strValueData.Replace("\f", "\\f");
                            strValueData = strValueData.Replace("\v", "\\v");
                            strValueData = strValueData.Replace("\t", "\\t");
                            strValueData = strValueData.Replace("\b", "\\b");
                            strValueData = strValueData.Replace("\a", "\\a");

                            strValueData = strValueData.Remove(0, 1);
                            strValueData = strValueData.Remove(strValueData.Length - 1, 1);

                            RegistryGridItem objGridItem = new RegistryGridItem();
                            objGridItem.strRegKeyPath = root.Name;
                            objGridItem.strValueName = strValueName;
                            objGridItem.Value = strValueData;
                            objGridItem.FormatAndSaveValueData(root);
                            arResults.Add(objGridItem);
                        }
                    }
                }

                nValueNumber++;
            }

            // Subkeys are listed only after the value pass, so on this path value hits for a key
            // are added before hits from its subkeys.
            string[] arSubKeyNames = root.GetSubKeyNames();

            List<Thread> listThreadsForSubkeys = null;
            // Subkeys are split when there are more than twice nSubkeysPerThread and this call is
            // not a subkey-range call; with the default 10000, that means over 20000 subkeys.
            // nThreads is Length / nSubkeysPerThread + 1, so 25000 subkeys give 3 threads.
            if ((arSubKeyNames.Length > nSubkeysPerThread * 2) && (nSubKeyStartIndex == -1))
            {
                listThreadsForSubkeys = new List<Thread>();

                int nThreads = arSubKeyNames.Length / nSubkeysPerThread + 1;
                for (int nCount = 0; nCount < nThreads; nCount++)
                {
                    // A per-iteration copy is made here too, so each subkey thread gets its own
                    // index.
                    int nThreadIndex = nCount;
                    listThreadsForSubkeys.Add(new Thread(() => StartScanRegSubKeys(this, root, strSearchTerm, bCheckKeyName, bCheckValueName, bCheckValueData, arResults,
                        arKeysToIgnore, strKeyName, nDepth, bMatchWholeString, bMatchCase,
                        nSubKeyStartIndex, nSubKeyEndIndex, nDepthLevel, category, nThreadIndex, nSubkeysPerThread)));
                    listThreadsForSubkeys[listThreadsForSubkeys.Count - 1].Start();
                }
            }

            if (listThreadsForSubkeys != null)
            {
                foreach (Thread t in listThreadsForSubkeys)
                {
                    // Every subkey thread is joined before this call returns.
                    t.Join();
                }

                return; // searching subkeys is already done on each thread
            }
            // On single thread
            int nSubKeyNumber = 0;
            // As with values, a subkey slice start applies only to bMajorThread calls, and the end
            // index below is exclusive.
            if (bMajorThread && nSubKeyStartIndex >= 0)
            {
                nSubKeyNumber = nSubKeyStartIndex;
            }
            while (nSubKeyNumber < arSubKeyNames.Length)
            {
                if ((bMajorThread) && (nSubKeyEndIndex >= 0) && (nSubKeyNumber >= nSubKeyEndIndex)) return;

                string strSubKeyName = arSubKeyNames[nSubKeyNumber];

                if (et) { return; }

                // Any exception while opening or searching a subkey is swallowed, and the loop
                // moves on to the next subkey. Hits already added stay in arResults.
                try
                {
                    // Each subkey is opened, searched and disposed before the next one. A key that
                    // VSOpenKey does not open reaches the recursion as null and returns at once.
                    using (RegistryKey reg = VSOpenKey(root, strSubKeyName))	// needed when searching MUICache
                    {
                        // Depth works as in the other walks: -1 is unlimited, and a positive count
                        // shrinks for the nested call and is restored afterwards. nDepth 1 checks
                        // only root's own name and values; 2 adds one level of subkeys.
                        if (nDepth >= 0) nDepth--;
                        if (nDepth != 0)
                        {
                            // The nested call gets the subkey's short name for the ignore list and
                            // key-name test, with full index ranges and bMajorThread set to true.
                            // Its -1 start indexes let it start its own threads for a large value
                            // or subkey set.
                            SearchRecursiveForString(reg, strSearchTerm, arResults, strSubKeyName, arKeysToIgnore, nDepth, bCheckKeyName,
                                bCheckValueName, bCheckValueData, bMatchWholeString, bMatchCase,
                                -1, -1, true, -1, -1, false, nSubkeysPerThread, false, nDepthLevel + 1, category);
                        }
                        nDepth++;
                    }
                }
                catch (Exception)
                {
                }

                nSubKeyNumber++;
            }

            if (et) { return; }
        }
    }
}
