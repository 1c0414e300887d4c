/*
 * Scans registry trees in three ways. One finds CLSID-style keys whose string values hold paths
 * judged invalid, and collects the AppID, ProgID, VersionIndependentProgID and TypeLib keys linked
 * to them. One matches subkey default values and OpenWithProgIds value names against a list. One
 * does a general text search over key names, value names and value data, using threads for very
 * large keys. AddWholeKey builds a nested item tree for every key that is reported, and
 * AddAllSubItems lists a key's direct contents. All of them check this.bCancelScan often and stop
 * early when it is set. Shared lists such as listCLSIDs, listCLSIDsx86, listTypeLibs and the
 * result lists are changed under locks, because calls can run on several threads.
 */
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Text;
using System.Threading;
using System.Linq;

using WF = System.Windows.Forms;

using static DalnoLia.Utils.Utils;
namespace DalnoLia.Utils
{
    public partial class RegistryScanner
    {
        /// <summary>
        /// Treats each direct subkey of root as a CLSID key and checks the String and ExpandString
        /// values of that key. Through recursion it also checks nested subkeys whose names appear
        /// in listSubKeyNamesToContain. When a value's path is judged invalid, and neither
        /// ServerExecutable nor the default value of the same key points to an existing file or
        /// directory, it reports the CLSID key once. It also records the key and adds its related
        /// keys. Recursive calls receive the current CLSID name, key and flags as parameters, and
        /// the return value tells the caller whether the CLSID key has been added.
        /// </summary>
        public bool SearchRecursiveForCLSIDs(RegistryKey root, List<string> listSubKeyNamesToContain, List<Utils.RegistryGridItem> arResults, int nDepth = -1, bool bFirstCall = true,
            string strCurrCLSID = "", RegistryKey regCLSID = null, bool bIs32bits = false, bool bKeyAlreadyAddedToResults = false, List<string> listAddedIDs = null)
        {
            // A null root also arrives here when the recursion below passes down a subkey that
            // could not be opened, so that case simply ends with false.
            if (root == null)
                return false;

            // Checked before any work, so a cancelled scan returns false from every level without
            // touching arResults.
            if (this.bCancelScan)
                return false;

            // At the top level every subkey is a candidate CLSID. At deeper levels the loop walks
            // the nested subkeys of the current CLSID.
            foreach (string strSubKey in Utils.VSGetSubKeyNames(root))
            {
                // The reset and list creation happen only at the top level. Each CLSID key
                // therefore starts with its flag cleared, while one listAddedIDs is shared by
                // every recursive call, so related keys are added only once for the whole scan.
                if (bFirstCall)
                {
                    // Clearing the flag for each top-level subkey lets every CLSID get its own
                    // single result item, even when an earlier CLSID was already reported.
                    bKeyAlreadyAddedToResults = false;
                    if (listAddedIDs == null) listAddedIDs = new List<string>();
                }

                // The cancel check is repeated for each subkey because a single CLSID tree can
                // take long to walk.
                if (this.bCancelScan)
                    return false;

                // The name filter applies only below the top level. With a null
                // listSubKeyNamesToContain, every nested subkey is followed. Otherwise, names not
                // in the list are skipped before they are opened.
                if (bFirstCall)
                    //remains as before
                    ;
                else
                    if (listSubKeyNamesToContain != null)
                    if (!listSubKeyNamesToContain.Contains(strSubKey))
                        continue;

                // A null result skips the value checks, but the recursion further down still runs,
                // and it returns false at once for the null key.
                var regSubKey = Utils.VSOpenKey(root, strSubKey, false);
                try
                {
                    // Everything that uses the opened key sits in this block, so a key that fails
                    // to open adds nothing.
                    if (regSubKey != null)
                    {
                        // Only the top level sets these two. Deeper calls get them as parameters,
                        // so an invalid path found in a nested subkey is still reported against
                        // the top-level CLSID key.
                        if (bFirstCall)
                        {
                            // strCurrCLSID is the leaf name of the CLSID key. It is what goes into
                            // listCLSIDs or listCLSIDsx86.
                            strCurrCLSID = strSubKey;
                            regCLSID = regSubKey;
                        }

                        // Every value of the current key is checked, and a cancel request ends the
                        // whole call from inside this loop.
                        foreach (string strValueName in regSubKey.GetValueNames())
                        {
                            if (this.bCancelScan)
                                return false;

                            // Only String and ExpandString values can hold a path here. DWORD,
                            // binary and multi-string values are passed over.
                            if (regSubKey.GetValueKind(strValueName) == RegistryValueKind.String || regSubKey.GetValueKind(strValueName) == RegistryValueKind.ExpandString)
                            {
                                // The raw text is read without expanding environment names, then
                                // cut at its first NUL character before the path check.
                                string strValue = stripInvalidCharsFromRegistryStr((string)regSubKey.GetValue(strValueName, "", RegistryValueOptions.DoNotExpandEnvironmentNames));
                                // strOnlyPath receives the path part that Utils.IsInvalidPath
                                // picked out of the value. It is later stored on the reported
                                // item.
                                string strOnlyPath;
                                // this.bLastPathFound is overwritten on every value checked, so it only holds
                                // the result of the most recent call.
                                bool bIsPathInvalid = Utils.IsInvalidPath(strValue, out strOnlyPath, this.listLogicalDrives, out this.bLastPathFound);
                                // An invalid path can still be cleared by the two checks below.
                                // Either one that finds an existing file or directory sets
                                // bIsPathInvalid back to false for this value.
                                if (bIsPathInvalid)
                                {
                                    // The ServerExecutable value is only used when it is a String
                                    // or ExpandString that passes Utils.IsValidPath and names
                                    // something that exists on disk.
                                    if (regSubKey.GetValue("ServerExecutable") != null)
                                        if (regSubKey.GetValueKind("ServerExecutable") == RegistryValueKind.String || regSubKey.GetValueKind("ServerExecutable") == RegistryValueKind.ExpandString)
                                        {
                                            // The result is used directly in Directory.Exists and
                                            // File.Exists, so only a full path that exists as
                                            // written clears the flag.
                                            string strExec = (string)regSubKey.GetValue("ServerExecutable", RegistryValueOptions.DoNotExpandEnvironmentNames);
                                            // A ServerExecutable text that fails Utils.IsValidPath
                                            // leaves bIsPathInvalid unchanged.
                                            if (Utils.IsValidPath(strExec))
                                            {
                                                // Either a directory or a file at that path is
                                                // enough to treat the value as valid.
                                                if (
                                                    Directory.Exists(strExec) ||
                                                    File.Exists(strExec)
                                                    )
                                                    bIsPathInvalid = false;
                                            }
                                        }

                                    //default value
                                    if (regSubKey.GetValue("") != null)
                                        if (regSubKey.GetValueKind("") == RegistryValueKind.String || regSubKey.GetValueKind("") == RegistryValueKind.ExpandString)
                                        {
                                            // The default (unnamed) value of the same key gets the
                                            // same test as ServerExecutable. If either one passes,
                                            // the key is not reported for this value.
                                            string strExec = (string)regSubKey.GetValue("", RegistryValueOptions.DoNotExpandEnvironmentNames);
                                            if (Utils.IsValidPath(strExec))
                                            {
                                                // As with ServerExecutable, a directory or a file at
                                                // the default value's path clears the flag.
                                                if (
                                                    Directory.Exists(strExec) ||
                                                    File.Exists(strExec)
                                                    )
                                                    bIsPathInvalid = false;
                                            }
                                        }
                                }

                                // Reached only when the value's path stays invalid after both
                                // checks above.
                                if (bIsPathInvalid)
                                {
                                    // bWhiteListToSkip stays false unless the whitelist check
                                    // below matches the CLSID item.
                                    bool bWhiteListToSkip = false;
                                    // This flag makes sure a CLSID key yields at most one result
                                    // item, however many of its values or nested subkeys hold
                                    // invalid paths. A recursive call that returns true sets it in
                                    // the caller too.
                                    if (!bKeyAlreadyAddedToResults)
                                    {
                                        // The flag is set before anything is added, so the later
                                        // values of this key and the later nested subkeys see the
                                        // key as already reported.
                                        bKeyAlreadyAddedToResults = true;

                                        // The item describes the CLSID key (regCLSID), not the
                                        // nested subkey where the invalid value was found. Only
                                        // strOnlyPath and Value come from the value itself.
                                        Utils.RegistryGridItem itemCLSID = new Utils.RegistryGridItem();
                                        // strOnlyPath and Value both take the path part returned
                                        // by Utils.IsInvalidPath, not the full raw value text.
                                        itemCLSID.strOnlyPath = strOnlyPath;
                                        itemCLSID.Name = regCLSID.Name;
                                        itemCLSID.strRegKeyPath = regCLSID.Name;
                                        itemCLSID.strValueName = "";
                                        itemCLSID.Value = strOnlyPath;
                                        itemCLSID.objValueNative = itemCLSID.Value;
                                        // bIsKey marks the item as a whole key rather than a
                                        // single value, with strValueName left empty.
                                        itemCLSID.bIsKey = true;

                                        // Fills the item's children with the complete value and
                                        // subkey tree of the CLSID key.
                                        AddWholeKey(regCLSID, itemCLSID);

                                        // The item is added before the whitelist check. A
                                        // whitelisted CLSID therefore still appears in arResults,
                                        // but it is not recorded in the CLSID lists and gets none
                                        // of the related keys below.
                                        arResults.Add(itemCLSID);

                                        // The whitelist is consulted only when
                                        // this.bExcludeWindowsDefaults is set. Otherwise every
                                        // reported CLSID goes on to the steps below.
                                        if (this.bExcludeWindowsDefaults)
                                            if (WhiteLists.IsInWhitelist(itemCLSID))
                                                bWhiteListToSkip = true;

                                        // Everything in this block records the CLSID and its
                                        // related keys. A whitelisted CLSID skips all of it.
                                        if (!bWhiteListToSkip)
                                        {
                                            // bIs32bits picks which list receives the CLSID name.
                                            // The lock on SyncRoot keeps adds from several threads
                                            // from running at the same moment.
                                            if (bIs32bits)
                                            {
                                                // The Contains check keeps a CLSID name from being
                                                // listed twice when the same name is met again.
                                                if (!listCLSIDsx86.Contains(strCurrCLSID))
                                                    lock (((ICollection)listCLSIDsx86).SyncRoot)
                                                        listCLSIDsx86.Add(strCurrCLSID);
                                            }
                                            else
                                            {
                                                // The same duplicate check and lock are used for the
                                                // non-32-bit list.
                                                if (!listCLSIDs.Contains(strCurrCLSID))
                                                    lock (((ICollection)listCLSIDs).SyncRoot)
                                                        listCLSIDs.Add(strCurrCLSID);
                                            }

                                            //get AppID
                                            object objAppId = regCLSID.GetValue("AppID");
                                            // When the CLSID key has an AppID value, the matching
                                            // key under AppID is added, and then the AppID subkeys
                                            // that point back to it.
                                            if (objAppId != null)
                                            {
                                                // Two levels up from the CLSID key is the key that
                                                // holds the CLSID folder. For a key at
                                                // ...\Classes\CLSID\{id}, this gives ...\Classes,
                                                // where AppID, TypeLib and ProgID keys are looked
                                                // up.
                                                RegistryKey classesRootKey = Utils.GetParent(Utils.GetParent(regCLSID));
                                                if (classesRootKey != null)
                                                {
                                                    // The AppID folder is opened once and used both for
                                                    // the direct lookup and for the subkey walk below.
                                                    var regAppIDRoot = Utils.VSOpenKey(classesRootKey, @"AppID");
                                                    if (regAppIDRoot != null)
                                                    {
                                                        // The AppID value's text is used as the subkey name
                                                        // under AppID.
                                                        var regAppID = Utils.VSOpenKey(regAppIDRoot, objAppId.ToString());
                                                        if (regAppID != null)
                                                        {
                                                            // Here listAddedIDs receives the AppID text itself.
                                                            // The other branches store full key names, so both
                                                            // kinds of entry share this list.
                                                            if (!listAddedIDs.Contains(objAppId.ToString()))
                                                            {
                                                                // The item's Value is the AppID text, while Name and
                                                                // strRegKeyPath hold the full key path.
                                                                Utils.RegistryGridItem itemCLSID_AppID = new Utils.RegistryGridItem();
                                                                itemCLSID_AppID.Name = regAppID.Name;
                                                                itemCLSID_AppID.strRegKeyPath = regAppID.Name;
                                                                itemCLSID_AppID.strValueName = "";
                                                                itemCLSID_AppID.Value = objAppId.ToString();
                                                                itemCLSID_AppID.objValueNative = itemCLSID_AppID.Value;
                                                                itemCLSID_AppID.bIsKey = true;

                                                                // The whole AppID key tree is attached as children,
                                                                // in the same way as for the CLSID item.
                                                                this.AddWholeKey(regAppID, itemCLSID_AppID);

                                                                arResults.Add(itemCLSID_AppID);
                                                                listAddedIDs.Add(objAppId.ToString());
                                                            }
                                                        }

                                                        //add all sub-subkeys of AppID
                                                        foreach (string strSubSubKey in Utils.VSGetSubKeyNames(regAppIDRoot))
                                                        {
                                                            // Every subkey of the AppID folder is opened and
                                                            // checked in turn. This whole pass runs again for
                                                            // each reported CLSID that has an AppID value.
                                                            regAppID = Utils.VSOpenKey(regAppIDRoot, strSubSubKey);
                                                            // A subkey qualifies only when it has an AppID value
                                                            // and that value is its only value.
                                                            if (regAppID != null)
                                                                if (regAppID.GetValue("AppID") != null)
                                                                    if (regAppID.GetValueNames().Length == 1)
                                                                    {
                                                                        // Any exception while comparing or adding one subkey
                                                                        // is ignored, and the loop moves on to the next
                                                                        // subkey.
                                                                        try
                                                                        {
                                                                            // String.CompareTo is a culture-sensitive
                                                                            // comparison, and a result of 0 means the subkey's
                                                                            // AppID equals the CLSID's AppID.
                                                                            if (regAppID.GetValue("AppID").ToString().CompareTo(objAppId.ToString()) == 0)
                                                                                if (!listAddedIDs.Contains(regAppID.Name))
                                                                                {
                                                                                    // The item keeps the CLSID's AppID text as its Value
                                                                                    // but is named after the subkey that points to it.
                                                                                    Utils.RegistryGridItem itemCLSID_AppID = new Utils.RegistryGridItem();
                                                                                    itemCLSID_AppID.Name = regAppID.Name;
                                                                                    itemCLSID_AppID.strRegKeyPath = regAppID.Name;
                                                                                    itemCLSID_AppID.strValueName = "";
                                                                                    itemCLSID_AppID.Value = objAppId.ToString();
                                                                                    itemCLSID_AppID.objValueNative = itemCLSID_AppID.Value;
                                                                                    itemCLSID_AppID.bIsKey = true;

                                                                                    this.AddWholeKey(regAppID, itemCLSID_AppID);

                                                                                    arResults.Add(itemCLSID_AppID);
                                                                                    // These entries are tracked by full key name, so the
                                                                                    // same subkey is not added twice across CLSIDs that
                                                                                    // share an AppID.
                                                                                    listAddedIDs.Add(regAppID.Name);
                                                                                }
                                                                        }
                                                                        catch { }
                                                                    }
                                                        }
                                                    }
                                                }
                                            }

                                            // A ProgID subkey of the CLSID key holds, in its
                                            // default value, the name of a key under the classes
                                            // root.
                                            var regProgID = Utils.VSOpenKey(regCLSID, @"ProgID");
                                            if (regProgID != null)
                                            {
                                                // The classes root is found again with the same
                                                // two-level step used for AppID.
                                                RegistryKey regClassesRoot = Utils.GetParent(Utils.GetParent(regCLSID));
                                                if (regClassesRoot != null)
                                                {
                                                    // The ProgID key's default value, read as a string,
                                                    // names the key that is opened here under the
                                                    // classes root.
                                                    var regProgID_CLSID = Utils.VSOpenKey(regClassesRoot, regProgID.GetValue("") as string);
                                                    if (regProgID_CLSID != null)
                                                    {
                                                        // Keys are tracked by full name, so a ProgID shared
                                                        // by several CLSIDs is added only once.
                                                        if (!listAddedIDs.Contains(regProgID_CLSID.Name))
                                                        {
                                                            Utils.RegistryGridItem itemCLSID_ProgID = new Utils.RegistryGridItem();
                                                            itemCLSID_ProgID.Name = regProgID_CLSID.Name;
                                                            itemCLSID_ProgID.strRegKeyPath = regProgID_CLSID.Name;
                                                            itemCLSID_ProgID.strValueName = "";
                                                            // Value is the ProgID text from the default value,
                                                            // and Name holds the opened key's full path.
                                                            itemCLSID_ProgID.Value = regProgID.GetValue("") as string;
                                                            itemCLSID_ProgID.objValueNative = itemCLSID_ProgID.Value;
                                                            itemCLSID_ProgID.bIsKey = true;

                                                            // The ProgID key's whole tree goes into the item's
                                                            // children before the item is added to arResults.
                                                            this.AddWholeKey(regProgID_CLSID, itemCLSID_ProgID);

                                                            arResults.Add(itemCLSID_ProgID);
                                                            listAddedIDs.Add(regProgID_CLSID.Name);
                                                        }
                                                    }
                                                }
                                            }

                                            // VersionIndependentProgID is handled in the same way
                                            // as ProgID: its default value names a key under the
                                            // classes root.
                                            var regVIndepProgID = Utils.VSOpenKey(regCLSID, @"VersionIndependentProgID");
                                            if (regVIndepProgID != null)
                                            {
                                                RegistryKey regClassesRoot = Utils.GetParent(Utils.GetParent(regCLSID));
                                                if (regClassesRoot != null)
                                                {
                                                    // The default value of VersionIndependentProgID
                                                    // names the key that is opened under the classes
                                                    // root.
                                                    var regVIndepProgID_CLSID = Utils.VSOpenKey(regClassesRoot, regVIndepProgID.GetValue("") as string);
                                                    if (regVIndepProgID_CLSID != null)
                                                    {
                                                        // Tracking by full key name also keeps this key from
                                                        // being added twice when it matches a ProgID key
                                                        // already added.
                                                        if (!listAddedIDs.Contains(regVIndepProgID_CLSID.Name))
                                                        {
                                                            Utils.RegistryGridItem itemCLSID_VIndepProgID = new Utils.RegistryGridItem();
                                                            itemCLSID_VIndepProgID.Name = regVIndepProgID_CLSID.Name;
                                                            itemCLSID_VIndepProgID.strRegKeyPath = regVIndepProgID_CLSID.Name;
                                                            itemCLSID_VIndepProgID.strValueName = "";
                                                            itemCLSID_VIndepProgID.Value = regVIndepProgID.GetValue("") as string;
                                                            itemCLSID_VIndepProgID.objValueNative = itemCLSID_VIndepProgID.Value;
                                                            itemCLSID_VIndepProgID.bIsKey = true;

                                                            this.AddWholeKey(regVIndepProgID_CLSID, itemCLSID_VIndepProgID);

                                                            arResults.Add(itemCLSID_VIndepProgID);
                                                            listAddedIDs.Add(regVIndepProgID_CLSID.Name);
                                                        }
                                                    }
                                                }
                                            }

                                            // The TypeLib subkey's default value is a type library
                                            // ID. It is looked up as a subkey of the classes
                                            // root's TypeLib folder.
                                            var regTypeLib = Utils.VSOpenKey(regCLSID, @"TypeLib");
                                            if (regTypeLib != null)
                                            {
                                                RegistryKey regClassesRoot = Utils.GetParent(Utils.GetParent(regCLSID));
                                                if (regClassesRoot != null)
                                                {
                                                    // Without a default string value there is no ID to
                                                    // look up, and the TypeLib step ends here.
                                                    string strTypeLibID = regTypeLib.GetValue("") as string;
                                                    if (strTypeLibID != null)
                                                    {
                                                        // The TypeLib folder is opened first, and then the
                                                        // ID subkey inside it.
                                                        var regTypeLib_ID = Utils.VSOpenKey(Utils.VSOpenKey(regClassesRoot, @"TypeLib"), strTypeLibID);
                                                        if (regTypeLib_ID != null)
                                                        {
                                                            // The type library is reported only when no value
                                                            // anywhere in its tree holds a path that
                                                            // KeyHaveValidFilePath accepts. The default depth of
                                                            // -1 searches the whole tree.
                                                            if (!this.KeyHaveValidFilePath(regTypeLib_ID))
                                                            {
                                                                // Like the other related keys, the type library key
                                                                // is added at most once per scan by its full name.
                                                                if (!listAddedIDs.Contains(regTypeLib_ID.Name))
                                                                {
                                                                    Utils.RegistryGridItem itemCLSID_TypeLib = new Utils.RegistryGridItem();
                                                                    itemCLSID_TypeLib.Name = regTypeLib_ID.Name;
                                                                    itemCLSID_TypeLib.strRegKeyPath = regTypeLib_ID.Name;
                                                                    itemCLSID_TypeLib.strValueName = "";
                                                                    // Value holds the type library ID text, and Name
                                                                    // holds the full path of the ID key.
                                                                    itemCLSID_TypeLib.Value = strTypeLibID;
                                                                    itemCLSID_TypeLib.objValueNative = itemCLSID_TypeLib.Value;
                                                                    itemCLSID_TypeLib.bIsKey = true;

                                                                    this.AddWholeKey(regTypeLib_ID, itemCLSID_TypeLib);

                                                                    arResults.Add(itemCLSID_TypeLib);
                                                                    listAddedIDs.Add(regTypeLib_ID.Name);
                                                                }

                                                                // The ID is also recorded in listTypeLibs under its
                                                                // lock, with a Contains check to avoid duplicates.
                                                                if (strTypeLibID != null)
                                                                    if (!listTypeLibs.Contains(strTypeLibID))
                                                                        lock (((ICollection)listTypeLibs).SyncRoot)
                                                                            listTypeLibs.Add(strTypeLibID);
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        } /*if (!bWhiteListToSkip)*/
                                    } //if (!bKeyAlreadyAddedToResults)
                                } //if bIsPathInvalid
                            } //if string
                        } //foreach value name
                    } //if regSubKey != null
                }
                catch (Exception ex)
                {
                    // Failures inside one subkey are logged with the method name, the subkey name,
                    // the message and the stack trace, and the loop goes on. The recursion below
                    // is outside this try.
                    Utils.appLog.Write(
                        MethodBase.GetCurrentMethod().Name + "\n" +
                        strSubKey + " - " + ex.Message + "\n" + ex.StackTrace, Utils.LogLevel.LogOnlyErrors);
                }

                // Depth limit: nDepth is lowered before the recursive call and raised again
                // afterwards. For nDepth 2, root's subkeys are checked, the call gets 1, and that
                // call checks its own subkeys but recurses no further.
                if (nDepth >= 0)
                    nDepth--;
                // A value of 0 after lowering means the limit is reached, so the nested subkeys of
                // regSubKey are not visited.
                if (nDepth == 0)
                    //skip
                    ;
                else
                    if (SearchRecursiveForCLSIDs(regSubKey, listSubKeyNamesToContain, arResults, nDepth, false, strCurrCLSID, regCLSID, bIs32bits, bKeyAlreadyAddedToResults, listAddedIDs))
                        bKeyAlreadyAddedToResults = true;

                // Restores nDepth for the next sibling. With -1 no lowering happened, so this
                // gives 0, which the next pass lowers back to -1. In that way every level is
                // searched without limit.
                nDepth++;
            }

            // The flag is true when this call, or any call below it, reported the current CLSID
            // key.
            return bKeyAlreadyAddedToResults;
        }

        /// <summary>
        /// Adds each direct subkey of regKey with its whole tree, and each value of regKey, as
        /// separate items. Entries found in listExcludeList, or in the whitelist when this.bExcludeWindowsDefaults is
        /// set, are left out.
        /// </summary>
        public void AddAllSubItems(RegistryKey regKey, List<Utils.RegistryGridItem> listResults)
        {
            // A null key adds nothing, and listResults stays unchanged.
            if (regKey == null)
                return;

            // First each direct subkey becomes one item with its whole tree attached. After that
            // each value becomes one item.
            foreach (string strSubKey in Utils.VSGetSubKeyNames(regKey))
            {
                // Subkeys that fail to open are skipped without an item.
                var regSubKey = Utils.VSOpenKey(regKey, strSubKey);
                if (regSubKey != null)
                {
                    // The subkey item's Value is its leaf name and strRegKeyPath its full path.
                    // Name is not set here.
                    Utils.RegistryGridItem itemSubKey = new Utils.RegistryGridItem();
                    itemSubKey.strRegKeyPath = regSubKey.Name;
                    itemSubKey.strValueName = "";
                    itemSubKey.Value = strSubKey;
                    itemSubKey.bIsKey = true;

                    // The exclusion list is checked first. An item it matches is never checked
                    // against the whitelist or filled.
                    if (!Utils.IsItemInList(listExcludeList, itemSubKey))
                    {
                        // The whitelist filter applies only when this.bExcludeWindowsDefaults is
                        // set.
                        if (!this.bExcludeWindowsDefaults || !WhiteLists.IsInWhitelist(itemSubKey))
                        {
                            // The tree is built only for items that pass both filters, so a
                            // filtered subkey is never walked.
                            this.AddWholeKey(regSubKey, itemSubKey);
                            listResults.Add(itemSubKey);
                        }
                    }
                }
            }

            // Each value of regKey becomes a separate item after the subkeys.
            foreach (string strValueName in regKey.GetValueNames())
            {
                Utils.RegistryGridItem itemValue = new Utils.RegistryGridItem();
                itemValue.strRegKeyPath = regKey.Name;
                // Name joins the key path and value name with " | ". A key path K and a value name
                // V give "K | V".
                itemValue.Name = regKey.Name + " | " + strValueName;
                itemValue.strValueName = strValueName;
                itemValue.bIsKey = false;

                if (!Utils.IsItemInList(listExcludeList, itemValue))
                {
                    if (!this.bExcludeWindowsDefaults || !WhiteLists.IsInWhitelist(itemValue))
                    {
                        // Value data is read and formatted only for values that pass both filters.
                        itemValue.FormatAndSaveValueData(regKey);
                        listResults.Add(itemValue);
                    }
                }
            }
        }

        /// <summary>
        /// Fills objGridItem.listChildren with one item per value, then one item per subkey. Each
        /// subkey item is filled the same way, recursively. Values always come before subkeys at
        /// each level. This returns early when this.bCancelScan is set, so a tree can be left partly filled.
        /// </summary>
        public void AddWholeKey(RegistryKey regKey, Utils.RegistryGridItem objGridItem)
        {
            // Returns early for a null key, so callers can pass an unopened subkey directly.
            if (regKey == null)
                return;

            // When cancel is already set on entry, the item keeps whatever children it had, and
            // listChildren may stay null.
            if (this.bCancelScan)
                return;

            // An existing list is kept, so calling this twice on the same item appends a second
            // copy of every child.
            objGridItem.listChildren ??= new List<Utils.RegistryGridItem>();
            foreach (string strValueName in regKey.GetValueNames())
            {
                // Each value child records the key path and value name. FormatAndSaveValueData
                // then reads the data from regKey.
                Utils.RegistryGridItem childItem = new Utils.RegistryGridItem();
                childItem.strRegKeyPath = regKey.Name;
                childItem.strValueName = strValueName;
                childItem.bIsKey = false;

                childItem.FormatAndSaveValueData(regKey);

                objGridItem.listChildren.Add(childItem);
            }

            // Subkeys that fail to open get no child item.
            foreach (string strSubKey in Utils.VSGetSubKeyNames(regKey))
            {
                var regSubKey = Utils.VSOpenKey(regKey, strSubKey);
                if (regSubKey != null)
                {
                    // A subkey child starts with an empty Value and is filled by the recursive
                    // call below.
                    Utils.RegistryGridItem childItem = new Utils.RegistryGridItem();
                    childItem.strRegKeyPath = regSubKey.Name;
                    childItem.strValueName = "";
                    childItem.Value = "";
                    childItem.bIsKey = true;

                    // The child is added before it is filled. A cancel during the recursion
                    // therefore leaves a child that is present in the tree but partly filled.
                    objGridItem.listChildren.Add(childItem);

                    AddWholeKey(regSubKey, childItem);
                }
            }
        }

        /// <summary>
        /// Cuts a registry string at its first NUL character: "abc\0def" becomes "abc". Text
        /// without NUL is returned unchanged, and null stays null.
        /// </summary>
        public static string stripInvalidCharsFromRegistryStr(string str)
        {
            if (str == null)
                return null;

            // The cut keeps everything before the first NUL. A string that starts with NUL becomes
            // empty.
            if (str.Contains(Convert.ToChar(0).ToString()))
                str = str.Substring(0, str.IndexOf(Convert.ToChar(0).ToString()));

            return str;
        }

        /// <summary>
        /// Checks each direct subkey of root in two ways. It compares the subkey's default string
        /// value with every entry in listToSearchFor, and it compares each value name under the
        /// subkey's OpenWithProgIds key with the same entries. Matches are added to arResults, with
        /// key matches carrying their whole tree. It goes only one level deep.
        /// </summary>
        public void SearchForDefaultValueAndProgID(RegistryKey root, List<Utils.RegistryGridItem> arResults, List<string> listToSearchFor)
        {
            if (root == null)
                return;

            if (this.bCancelScan)
                return;

            // Only direct subkeys are visited. There is no recursion into deeper levels.
            foreach (string strSubKey in Utils.VSGetSubKeyNames(root))
            {
                if (this.bCancelScan)
                    return;

                // Subkeys that fail to open are skipped, including their OpenWithProgIds check.
                RegistryKey regSubKey = Utils.VSOpenKey(root, strSubKey);
                if (regSubKey != null)
                {
                    //def key
                    string strValue = regSubKey.GetValue("") as string;
                    // Only a default value that reads as a string can match. Other kinds give null
                    // here and skip this part.
                    if (strValue != null)
                    {
                        // The loop does not stop at the first match. A duplicated entry in
                        // listToSearchFor adds the same key twice.
                        foreach (string entry in listToSearchFor)
                        {
                            // CompareTo is culture-sensitive, and a result of 0 counts as equal.
                            if (
                                entry.CompareTo(strValue) == 0
                                )
                            {
                                Utils.RegistryGridItem item = new Utils.RegistryGridItem();
                                item.strRegKeyPath = regSubKey.Name;
                                item.strValueName = "";
                                item.Value = entry;
                                item.bIsKey = true;

                                // The whole key tree is attached to each matching item.
                                this.AddWholeKey(regSubKey, item);

                                arResults.Add(item);
                            }
                        }
                    }

                    //openwith progids
                    var regOpenWithProgIds = Utils.VSOpenKey(root, strSubKey + @"\OpenWithProgIds");
                    // The OpenWithProgIds path is opened relative to root, and a missing subkey
                    // just skips this part.
                    if (regOpenWithProgIds != null)
                    {
                        // Here the value names are compared, not their data.
                        foreach (string strName in regOpenWithProgIds.GetValueNames())
                        {
                            foreach (string entry in listToSearchFor)
                            {
                                if (
                                    entry.CompareTo(strName) == 0
                                    )
                                {
                                    Utils.RegistryGridItem item = new Utils.RegistryGridItem();
                                    item.strRegKeyPath = regOpenWithProgIds.Name;
                                    item.strValueName = strName;
                                    item.Value = strName;
                                    // The value kind is stored with the item, so that the
                                    // multi-string case below can keep its array.
                                    item.valueKind = regOpenWithProgIds.GetValueKind(strName);
                                    // Multi-string data is read as a string array into
                                    // objValueNativeMultiSz, with objValueNative left empty. Other
                                    // kinds store the plain value object.
                                    if (regOpenWithProgIds.GetValueKind(strName) == RegistryValueKind.MultiString)
                                    {
                                        item.objValueNativeMultiSz = (string[])regOpenWithProgIds.GetValue(strName, "", RegistryValueOptions.DoNotExpandEnvironmentNames);
                                        item.objValueNative = "";
                                    }
                                    else
                                        item.objValueNative = regOpenWithProgIds.GetValue(strName);

                                    arResults.Add(item);

                                    // The inner loop stops after the first matching entry, so each
                                    // value name yields at most one item.
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true as soon as any String or ExpandString value in the key or its subkeys holds
        /// a path that Utils.IsInvalidPath accepts and reports as found. It checks the key's own
        /// values first and then its subkeys depth-first. The nDepth parameter limits the depth as
        /// in SearchRecursiveForCLSIDs, and -1 means no limit. It returns false for a null key, on
        /// cancel, or when nothing qualifies.
        /// </summary>
        public bool KeyHaveValidFilePath(RegistryKey regRootKey, int nDepth = -1)
        {
            if (regRootKey == null)
                return false;

            if (this.bCancelScan)
                return false;

            //view root key's values first
            foreach (string strValueName in regRootKey.GetValueNames())
            {
                // Only String and ExpandString values are tested, and other kinds never produce
                // true.
                if (regRootKey.GetValueKind(strValueName) == RegistryValueKind.String || regRootKey.GetValueKind(strValueName) == RegistryValueKind.ExpandString)
                {
                    // The value text is read without expanding environment names and is cut at the
                    // first NUL before the check.
                    string strValue = stripInvalidCharsFromRegistryStr((string)regRootKey.GetValue(strValueName, "", RegistryValueOptions.DoNotExpandEnvironmentNames));
                    string strOnlyPath;
                    bool bPathFound = false;
                    // Both conditions are required: the path must not be judged invalid, and
                    // bPathFound must be true. A valid-looking path that is not reported as found
                    // does not count.
                    if (!Utils.IsInvalidPath(strValue, out strOnlyPath, this.listLogicalDrives, out bPathFound))
                        if (bPathFound)
                            return true;
                }
            }

            // Subkeys are searched only after every value of this key failed the test.
            foreach (string strSubKey in Utils.VSGetSubKeyNames(regRootKey))
            {
                if (this.bCancelScan)
                    return false;

                var regSubKey = Utils.VSOpenKey(regRootKey, strSubKey);
                if (regSubKey != null)
                {
                    // Depth handling matches SearchRecursiveForCLSIDs: lowered before the call and
                    // raised after. Reaching 0 skips the recursion.
                    if (nDepth >= 0)
                        nDepth--;
                    if (nDepth == 0)
                        //skip
                        ;
                    else
                        if (this.KeyHaveValidFilePath(regSubKey, nDepth))
                            return true;

                    nDepth++;
                }
            }

            // Reached when no value in the searched part of the tree qualified.
            return false;
        }

        /// <summary>
        /// Searches root and its subtree for strSearchTerm in key names, value names and value
        /// data, each enabled by its own flag, and adds each match to arResults under a lock. Keys
        /// with more than 2000 values, or with more than twice nSubkeysPerThread subkeys, are split
        /// across new threads. The method joins those threads before it goes on, so arResults is
        /// complete when it returns. Recursive calls pass the options unchanged, with bFirstCall
        /// false and nDepthLevel one higher.
        /// </summary>
        public void SearchRecursiveForString(RegistryKey root, string strSearchTerm, List<Utils.RegistryGridItem> arResults,
            string strKeyName = "", List<string> arKeysToIgnore = null, int nDepth = -1,
            bool bCheckKeyName = false, bool bCheckValueName = false, bool bCheckValueData = true,
            bool bMatchWholeString = false, bool bMatchCase = false, int nSubKeyStartIndex = -1, int nSubKeyEndIndex = -1,
            bool bMajorThread = false, int nValueStartIndex = -1, int nValueEndIndex = -1, bool bDoNotCreateThreadsForValues = false,
            int nSubkeysPerThread = 10000, bool bFirstCall = true, int nDepthLevel = 0,
            ScanCategories category = ScanCategories.escUndefined)
        {
            if (root == null)
                return;

            // strSearchTerm itself is passed on unchanged to recursive calls. Each call makes its
            // own lowered copy.
            string strSearchTermLocal = strSearchTerm;

            // Without bMatchCase, the term and every text compared with it are lowered with
            // ToLower. That uses the current culture, so both sides are lowered the same way.
            if (!bMatchCase)
                strSearchTermLocal = strSearchTermLocal.ToLower();

            if (this.bCancelScan)
                return;

            // The ignore list is compared with the lowered leaf name, so its entries must be
            // lowercase to match. The top call has an empty strKeyName and is never ignored.
            if (strKeyName.Length > 0)
                if (arKeysToIgnore != null)
                    if (arKeysToIgnore.Contains(strKeyName.ToLower()))
                        return;

            // The key name tested is strKeyName, the leaf name passed by the parent, not root's
            // full path. At the top call it is empty.
            if (bCheckKeyName)
            {
                var strKeyNameToCompare = strKeyName;
                if (!bMatchCase)
                    strKeyNameToCompare = strKeyNameToCompare.ToLower();

                bool bKeyMatches = false;
                // Whole-string mode needs an exact match after the optional lowering. Otherwise a
                // substring match is enough.
                if (bMatchWholeString)
                {
                    if (strKeyNameToCompare.CompareTo(strSearchTermLocal) == 0)
                        bKeyMatches = true;
                }
                else
                {
                    if (strKeyNameToCompare.Contains(strSearchTermLocal))
                        bKeyMatches = true;
                }

                if (bKeyMatches)
                {
                    // A key match becomes a key item with its whole tree, and Value holds the full
                    // key path.
                    Utils.RegistryGridItem item = new Utils.RegistryGridItem();
                    item.strOnlyPath = root.Name;
                    item.strRegKeyPath = root.Name;
                    item.strValueName = "";
                    item.Value = root.Name;
                    item.bIsKey = true;

                    this.AddWholeKey(root, item);

                    // arResults is locked for every add, because value and subkey threads may add
                    // at the same time.
                    lock (arResults)
                        arResults.Add(item);
                }
            }

            // The value names are read once. All value threads index into this same array.
            string[] asValues = root.GetValueNames();
            List<Thread> arValueThreads = null;
            // Threads are used only when more than 2000 values exist, threads are allowed, and no
            // value range was given. Recursive calls pass -1 for the range and false for
            // bDoNotCreateThreadsForValues, so nested keys can use threads too.
            if (!bDoNotCreateThreadsForValues && asValues.Length > 2000)
                if (nValueStartIndex == -1)
                {
                    arValueThreads = new List<Thread>();
                    // One thread for each 2000 values, plus one. With 4500 values, 3 threads take
                    // 0–1999, 2000–3999 and 4000–4499. With exactly 4000 values, the third thread
                    // gets no values.
                    int nThreadCount = asValues.Length / 2000 + 1;
                    for (var i = 0; i < nThreadCount; i++)
                    {
                        // Each thread copies i into nThreadIndex. Without the copy, every thread would
                        // read the loop variable after it had moved on.
                        int nThreadIndex = i;

                        Thread thread = new Thread(delegate ()
                        {
                            // Each thread takes a block of 2000 indexes, and the bound on
                            // asValues.Length cuts the last block short.
                            for (int nValueIndex = nThreadIndex * 2000; nValueIndex < asValues.Length && nValueIndex < ((nThreadIndex + 1) * 2000); nValueIndex++)
                            {
                                string strValueName = asValues[nValueIndex];

                                // A cancel request ends only this thread. The caller still waits
                                // for it at the join below.
                                if (this.bCancelScan)
                                    return;

                                if (bCheckValueName)
                                {
                                    var strValueNameToCompare = strValueName;

                                    if (!bMatchCase)
                                        strValueNameToCompare = strValueNameToCompare.ToLower();

                                    bool bValueNameMatches = false;
                                    if (bMatchWholeString)
                                    {
                                        if (strValueNameToCompare.CompareTo(strSearchTermLocal) == 0)
                                            bValueNameMatches = true;
                                    }
                                    else
                                    {
                                        if (strValueNameToCompare.Contains(strSearchTermLocal))
                                            bValueNameMatches = true;
                                    }

                                    if (bValueNameMatches)
                                    {
                                        // A value-name match is added without reading the value
                                        // data, so only the path and name are set.
                                        Utils.RegistryGridItem item = new Utils.RegistryGridItem();
                                        item.strRegKeyPath = root.Name;
                                        item.strValueName = strValueName;
                                        item.Value = strValueName;

                                        lock (arResults)
                                            arResults.Add(item);
                                    }
                                }

                                if (bCheckValueData)
                                {
                                    bool bValueDataMatches = false;
                                    // Only string, expandable string and binary data are searched.
                                    // Other value kinds are passed over.
                                    RegistryValueKind kind = root.GetValueKind(strValueName);
                                    if (kind == RegistryValueKind.String ||
                                        kind == RegistryValueKind.ExpandString)
                                    {
                                        // String data is read without expanding environment names
                                        // and is cut at the first NUL before it is compared.
                                        string strData = stripInvalidCharsFromRegistryStr((string)root.GetValue(strValueName, "", RegistryValueOptions.DoNotExpandEnvironmentNames));

                                        var strValueDataToCompare = strData;

                                        if (!bMatchCase)
                                            strValueDataToCompare = strValueDataToCompare.ToLower();

                                        if (bMatchWholeString)
                                        {
                                            if (strValueDataToCompare.CompareTo(strSearchTermLocal) == 0)
                                                bValueDataMatches = true;
                                        }
                                        else
                                        {
                                            //searchTermDoesNotMatchWholeString
                                            if (strValueDataToCompare.Contains(strSearchTermLocal))
                                                bValueDataMatches = true;
                                        }

                                        if (bValueDataMatches)
                                        {
                                            Utils.RegistryGridItem itemString = new Utils.RegistryGridItem();
                                            itemString.strRegKeyPath = root.Name;
                                            itemString.strValueName = strValueName;
                                            // In this threaded branch, Value keeps the data in its
                                            // original case.
                                            itemString.Value = strData;
                                            itemString.FormatAndSaveValueData(root);

                                            lock (arResults)
                                                arResults.Add(itemString);
                                        }
                                    }
                                    else if (kind == RegistryValueKind.Binary)
                                    {
                                        // Binary data is compared as text, but it is shown as hex
                                        // if it matches.
                                        byte[] arBytes = (byte[])root.GetValue(strValueName);

                                        // Binary data is turned into text with Encoding.Default,
                                        // the system ANSI code page on .NET Framework, so only text
                                        // that is valid in that code page can match.
                                        string strBytesAsText = Encoding.Default.GetString(arBytes);

                                        var strValueDataToCompare = strBytesAsText;

                                        if (!bMatchCase)
                                            strValueDataToCompare = strValueDataToCompare.ToLower();

                                        if (bMatchWholeString)
                                        {
                                            if (strValueDataToCompare.CompareTo(strSearchTermLocal) == 0)
                                                bValueDataMatches = true;
                                        }
                                        else
                                        {
                                            //searchTermDoesNotMatchWholeString
                                            if (strValueDataToCompare.Contains(strSearchTermLocal))
                                                bValueDataMatches = true;
                                        }

                                        if (bValueDataMatches)
                                        {
                                            // Each byte becomes two lowercase hex digits and a
                                            // space: bytes 0x0A and 0xFF give "0a ff ".
                                            var strValue = "";
                                            for (int jj = 0; jj < arBytes.Length; jj++)
                                            {
                                                string strSingleHex = Convert.ToString(arBytes[jj], 16);
                                                if (strSingleHex.Length == 1)
                                                    strSingleHex = "0" + strSingleHex;

                                                strValue += strSingleHex + " ";
                                            }

                                            strValue = strValue.Replace("\r", @"\r");
                                            strValue = strValue.Replace("\n", @"\n");
                                            strValue = strValue.Replace(@"\0", " ");
                                            strValue = strValue.Replace("\f", @"\f");
                                            strValue = strValue.Replace("\v", @"\v");
                                            strValue = strValue.Replace("\t", @"\t");
                                            strValue = strValue.Replace("\b", @"\b");
                                            strValue = strValue.Replace("\a", @"\a");
                                            strValue = strValue.Remove(0, 1);
                                            strValue = strValue.Remove(strValue.Length - 1, 1);

                                            Utils.RegistryGridItem itemBinary = new Utils.RegistryGridItem();
                                            itemBinary.strRegKeyPath = root.Name;
                                            itemBinary.strValueName = strValueName;
                                            itemBinary.Value = strValue;
                                            itemBinary.FormatAndSaveValueData(root);

                                            lock (arResults)
                                                arResults.Add(itemBinary);
                                        }
                                    }
                                }
                            }
                        });

                        // Each thread starts as soon as it is created, so blocks run while later
                        // threads are still being made.
                        arValueThreads.Add(thread);
                        arValueThreads[arValueThreads.Count - 1].Start();
                    }
                }

            // When the values were searched on threads, they are joined here and the subkeys
            // are walked next.
            if (arValueThreads != null)
            {
                // All value threads are joined before the subkeys are walked, so values and
                // subkeys of one key are never searched at the same time by this call.
                foreach (Thread worker in arValueThreads)
                    worker.Join();
            }
            else
            {
                // A start index from nValueStartIndex is used only when bMajorThread is set.
                // Otherwise the search starts at 0.
                int nStartIndex = 0;
                if (bMajorThread && nValueStartIndex >= 0)
                    nStartIndex = nValueStartIndex;

                for (var i = nStartIndex; i < asValues.Length;)
                {
                    // With bMajorThread and an end index, reaching it returns from the whole
                    // method, so the subkey search below does not run.
                    if (bMajorThread)
                        if (nValueEndIndex >= 0)
                            if (i >= nValueEndIndex)
                                return;

                    // The sequential branch runs the same name and data checks as the threaded
                    // branch, one value at a time.
                    string strValueName = asValues[i];
                    {
                        // Checked for each value, so a cancel request ends the search without
                        // touching the subkeys.
                        if (this.bCancelScan)
                            return;

                        if (bCheckValueName)
                        {
                            var strValueNameToCompare = strValueName;

                            if (!bMatchCase)
                                strValueNameToCompare = strValueNameToCompare.ToLower();

                            bool bValueNameMatches = false;
                            if (bMatchWholeString)
                            {
                                if (strValueNameToCompare.CompareTo(strSearchTermLocal) == 0)
                                    bValueNameMatches = true;
                            }
                            else
                            {
                                if (strValueNameToCompare.Contains(strSearchTermLocal))
                                    bValueNameMatches = true;
                            }

                            if (bValueNameMatches)
                            {
                                Utils.RegistryGridItem item = new Utils.RegistryGridItem();
                                item.strRegKeyPath = root.Name;
                                item.strValueName = strValueName;
                                item.Value = strValueName;

                                lock (arResults)
                                    arResults.Add(item);
                            }
                        }

                        if (bCheckValueData)
                        {
                            bool bValueDataMatches = false;
                            RegistryValueKind kind = root.GetValueKind(strValueName);
                            if (kind == RegistryValueKind.String ||
                                kind == RegistryValueKind.ExpandString)
                            {
                                string strData = stripInvalidCharsFromRegistryStr((string)root.GetValue(strValueName, "", RegistryValueOptions.DoNotExpandEnvironmentNames));

                                var strValueDataToCompare = strData;

                                if (!bMatchCase)
                                    strValueDataToCompare = strValueDataToCompare.ToLower();

                                if (bMatchWholeString)
                                {
                                    if (strValueDataToCompare.CompareTo(strSearchTermLocal) == 0)
                                            bValueDataMatches = true;
                                }
                                else
                                {
                                    //searchTermDoesNotMatchWholeString
                                    if (strValueDataToCompare.Contains(strSearchTermLocal))
                                        bValueDataMatches = true;
                                }

                                if (bValueDataMatches)
                                {
                                    Utils.RegistryGridItem itemString = new Utils.RegistryGridItem();
                                    itemString.strRegKeyPath = root.Name;
                                    itemString.strValueName = strValueName;
                                    // Here Value holds the compared text, which is lowercased when
                                    // bMatchCase is false.
                                    itemString.Value = strValueDataToCompare;
                                    itemString.FormatAndSaveValueData(root);

                                    lock (arResults)
                                        arResults.Add(itemString);
                                }
                            }
                            else if (kind == RegistryValueKind.Binary)
                            {
                                // The byte array is read with the default GetValue overload and
                                // handled the same way as in the threaded branch.
                                byte[] arBytes = (byte[])root.GetValue(strValueName);

                                string strBytesAsText = Encoding.Default.GetString(arBytes);

                                var strValueDataToCompare = strBytesAsText;
                                if (!bMatchCase)
                                    strValueDataToCompare = strValueDataToCompare.ToLower();

                                if (bMatchWholeString)
                                {
                                    if (strValueDataToCompare.CompareTo(strSearchTermLocal) == 0)
                                            bValueDataMatches = true;
                                }
                                else
                                {
                                    //searchTermDoesNotMatchWholeString
                                    if (strValueDataToCompare.Contains(strSearchTermLocal))
                                        bValueDataMatches = true;
                                }

                                if (bValueDataMatches)
                                {
                                    // The hex text is built as in the threaded branch: two
                                    // lowercase digits and a space for each byte.
                                    var strValue = "";
                                    for (int j = 0; j < arBytes.Length; j++)
                                    {
                                        string strSingleHex = Convert.ToString(arBytes[j], 16);
                                        if (strSingleHex.Length == 1)
                                            strSingleHex = "0" + strSingleHex;
                                        strValue += strSingleHex + " ";
                                    }

                                    strValue = strValue.Replace("\r", @"\r");
                                    strValue = strValue.Replace("\n", @"\n");
                                    strValue = strValue.Replace(@"\0", " ");
                                    strValue = strValue.Replace("\f", @"\f");
                                    strValue = strValue.Replace("\v", @"\v");
                                    strValue = strValue.Replace("\t", @"\t");
                                    strValue = strValue.Replace("\b", @"\b");
                                    strValue = strValue.Replace("\a", @"\a");
                                    strValue = strValue.Remove(0, 1);
                                    strValue = strValue.Remove(strValue.Length - 1, 1);

                                    Utils.RegistryGridItem itemBinary = new Utils.RegistryGridItem();
                                    itemBinary.strRegKeyPath = root.Name;
                                    itemBinary.strValueName = strValueName;
                                    itemBinary.Value = strValue;
                                    itemBinary.FormatAndSaveValueData(root);

                                    lock (arResults)
                                        arResults.Add(itemBinary);
                                }
                            }
                        }
                    }

                    i++;
                }
            }

            // The subkey names are read once, and threads or the loop below index into this array.
            string[] asSubKeys = root.GetSubKeyNames();

            List<Thread> arSubkeyThreads = null;
            // Threads are used only when the key has more than twice nSubkeysPerThread subkeys
            // (20000 with the default) and no subkey range was given.
            if (asSubKeys.Length > nSubkeysPerThread * 2)
                if (nSubKeyStartIndex == -1)
                {
                    arSubkeyThreads = new List<Thread>();

                    // With 25000 subkeys and 10000 per thread, 3 threads take 0–9999, 10000–19999
                    // and 20000–24999.
                    int nThreadCount = asSubKeys.Length / nSubkeysPerThread + 1;
                    for (var i = 0; i < nThreadCount; i++)
                    {
                        int nThreadIndex = i;

                        Thread thread = new Thread(delegate ()
                        {
                            int nDepthTemp = nDepth;
                            for (int nSubKeyIndex = nThreadIndex * nSubkeysPerThread;
                                nSubKeyIndex < asSubKeys.Length && nSubKeyIndex < ((nThreadIndex + 1) * nSubkeysPerThread); nSubKeyIndex++)
                            {
                                string strSubKey = asSubKeys[nSubKeyIndex];
                                if (this.bCancelScan)
                                    return;

                                // An exception while opening or searching one subkey is ignored,
                                // and the thread moves to the next subkey.
                                try
                                {
                                    // The subkey handle is disposed after its subtree has been
                                    // searched.
                                    using (var regSubKey = Utils.VSOpenKey(root, strSubKey))
                                    {
                                        // Each thread lowers and restores its own copy of nDepth,
                                        // as the sequential path does with nDepth itself.
                                        if (nDepthTemp >= 0)
                                            nDepthTemp--;

                                        if (nDepthTemp == 0)
                                            // skip
                                            ;
                                        else
                                        {
                                            // The recursive call passes the leaf name for key-name
                                            // checks. It uses -1 for all ranges, bMajorThread
                                            // true, bFirstCall false and the next depth level, and
                                            // threads stay allowed in deeper keys.
                                            SearchRecursiveForString(
                                                regSubKey,
                                                strSearchTerm,
                                                arResults,
                                                strSubKey,
                                                arKeysToIgnore,
                                                nDepthTemp,
                                                bCheckKeyName,
                                                bCheckValueName,
                                                bCheckValueData,
                                                bMatchWholeString,
                                                bMatchCase,
                                                -1,
                                                -1,
                                                true,
                                                -1,
                                                -1,
                                                false,
                                                nSubkeysPerThread,
                                                false,
                                                nDepthLevel + 1,
                                                category);
                                        }

                                        nDepthTemp++;
                                    }
                                }
                                catch (Exception)
                                {
                                }
                            }
                        });

                        // Threads start at once and run in parallel, and the join below waits for
                        // all of them.
                        arSubkeyThreads.Add(thread);
                        arSubkeyThreads[arSubkeyThreads.Count - 1].Start();
                    }
                }

            if (arSubkeyThreads != null)
            {
                // Joining here means this call returns only after every subkey thread has finished
                // adding results.
                foreach (Thread worker in arSubkeyThreads)
                    worker.Join();
            }
            else
            {
                // As with values, a subkey start index from nSubKeyStartIndex is used only when
                // bMajorThread is set.
                int nStartIndex = 0;
                if (bMajorThread && nSubKeyStartIndex >= 0)
                    nStartIndex = nSubKeyStartIndex;

                for (var i = nStartIndex; i < asSubKeys.Length;)
                {
                    // Reaching the subkey end index returns at once, leaving the remaining subkeys
                    // unsearched in this call.
                    if (bMajorThread)
                        if (nSubKeyEndIndex >= 0)
                            if (i >= nSubKeyEndIndex)
                                return;

                    string strSubKey = asSubKeys[i];
                    {
                        if (this.bCancelScan)
                            return;

                        try
                        {
                            // Opening and searching each subkey is wrapped so that one failing
                            // subkey does not stop its siblings.
                            using (var regSubKey = Utils.VSOpenKey(root, strSubKey))
                            {
                                // Depth handling matches the other recursive methods here. nDepth
                                // is lowered before the call, 0 skips the recursion, and it is
                                // raised again after. -1 means no limit.
                                if (nDepth >= 0)
                                    nDepth--;

                                if (nDepth == 0)
                                    // skip
                                    ;
                                else
                                {
                                    // The arguments match those of the threaded branch, so every
                                    // subkey is searched with the same options whichever path was
                                    // taken.
                                    SearchRecursiveForString(
                                        regSubKey,
                                        strSearchTerm,
                                        arResults,
                                        strSubKey,
                                        arKeysToIgnore,
                                        nDepth,
                                        bCheckKeyName,
                                        bCheckValueName,
                                        bCheckValueData,
                                        bMatchWholeString,
                                        bMatchCase,
                                        -1,
                                        -1,
                                        true,
                                        -1,
                                        -1,
                                        false,
                                        nSubkeysPerThread,
                                        false,
                                        nDepthLevel + 1,
                                        category);
                                }

                                // Restores nDepth so the next sibling starts from the same limit
                                // as this one.
                                nDepth++;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }

                    i++;
                }
            }

            if (this.bCancelScan)
                return;
        }
    }
}
