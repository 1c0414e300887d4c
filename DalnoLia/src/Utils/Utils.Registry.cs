/*
 * Records registry items as they are deleted, stores them as backups and writes them back, and
 * loads the hives of users who are not logged on. VSDeleteRegItem copies a key's whole tree or a
 * single value into a RegistryGridItem before deleting it and, with makeCO, adds that copy to
 * listOperations. SaveOperations turns the collected items into one entry appended to backups.dat
 * and empties the list, and VSRestoreRegItem writes such items back. VSUnLoadHives unloads the
 * names VSLoadAllUserHives returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace DalnoLia.CompletedOperations
{
    /// <summary>
    /// The registry items deleted by the last clean; SaveOperations keeps them as a backup that
    /// the restore dialog can bring back.
    /// </summary>
    public static class CompletedOperationsHelper
    {
        public static List<Utils.Utils.RegistryGridItem> listOperations = new();

        public static void SaveOperations(string strName, string strNote)
        {
            // With nothing recorded, no empty backup entry is written.
            if (listOperations.Count == 0) return;
            var dt = DateTime.Now;
            // listCompletedOperations gets a new list of the same items, so the Clear below leaves
            // the backup's copy intact.
            var backup = new Utils.Utils.BackupGridItem
            {
                strName = strName,
                strNote = strNote,
                strTimeCreated = dt.ToLongTimeString(),
                strDateCreated = dt.ToShortDateString(),
                lgDateCreated = dt.ToBinary(),
                lgDateOnlyCreated = dt.Date.ToBinary(),
                strUserName = Environment.UserName,
                strPathRoot = Utils.Utils.GetBackupRoot(),
                strFolderName = dt.Ticks + "",
                strTypeResName = "Partial",
                listCompletedOperations = new(listOperations)
            };
            backup.VerifyStringsForXML();
            // Load, add and save rewrite the whole backups.dat; a missing file loads as empty, so
            // the first save creates it.
            var list = Utils.Utils.LoadBackups(null);
            list.Add(backup);
            Utils.Utils.SaveBackups(list);
            // Reached only after SaveBackups returns; if the save throws, the items stay for a
            // later call.
            listOperations.Clear();
        }
    }
}

namespace DalnoLia.Utils
{
    public static partial class Utils
    {
        /// <summary>
        /// Deletes the key or value of item. With makeCO its data is first kept in the completed
        /// operations, so that the clean can be restored.
        /// </summary>
        public static bool VSDeleteRegItem(RegistryGridItem item, bool makeCO = false)
        {
            try
            {
                // An unknown hive name gives a null root, and the call on it throws into the
                // catch, which returns false.
                RegistryKey root = item.GetRoot();
                string path = item.GetPathWithoutRoot();
                RegistryGridItem co;
                if (item.bIsKey)
                {
                    using RegistryKey key = root.OpenSubKey(path);
                    if (key == null) return false;
                    // The tree is read before the delete, so a failure while reading leaves the
                    // key in place.
                    co = ReadKeyTree(key);
                    root.DeleteSubKeyTree(path);
                }
                else
                {
                    using RegistryKey key = root.OpenSubKey(path, true);
                    // A missing key or value gives false without throwing.
                    if (key == null || !key.GetValueNames().Contains(item.strValueName)) return false;
                    co = new RegistryGridItem { strRegKeyPath = item.strRegKeyPath, strValueName = item.strValueName, Name = item.Name };
                    co.FormatAndSaveValueData(key);
                    key.DeleteValue(item.strValueName);
                }
                // Only a successful delete is recorded, inside a lock on the list's SyncRoot so
                // that concurrent adds don't interleave.
                if (makeCO)
                    lock (((System.Collections.ICollection)CompletedOperations.CompletedOperationsHelper.listOperations).SyncRoot)
                        CompletedOperations.CompletedOperationsHelper.listOperations.Add(co);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Deletes item after taking over its keys; where the rights can't be changed (no Windows
        /// security here) it deletes as VSDeleteRegItem does.
        /// </summary>
        public static bool VSDeleteRegItemForced(RegistryGridItem item, bool makeCO, bool bIncludeSubkeys)
        {
            return VSDeleteRegItem(item, makeCO);
        }

        /// <summary>Writes back the key tree or value kept in item.</summary>
        public static bool VSRestoreRegItem(RegistryGridItem item, bool bOverwrite)
        {
            try
            {
                using RegistryKey key = item.GetRoot().CreateSubKey(item.GetPathWithoutRoot());
                if (item.bIsKey)
                {
                    // Each child keeps its own full path from ReadKeyTree; a child's failure
                    // doesn't change this call's result.
                    foreach (var child in item.listChildren ?? new List<RegistryGridItem>())
                        VSRestoreRegItem(child, bOverwrite);
                }
                else if (bOverwrite || key.GetValue(item.strValueName) == null)
                    key.SetValue(item.strValueName, item.objValueNative ?? "", item.valueKind == RegistryValueKind.Unknown ? RegistryValueKind.String : item.valueKind);
                return true;
            }
            catch { return false; }
        }

        private static RegistryGridItem ReadKeyTree(RegistryKey key)
        {
            var item = new RegistryGridItem { strRegKeyPath = key.Name, Name = key.Name, bIsKey = true, listChildren = new() };
            foreach (string valueName in key.GetValueNames())
            {
                // For example, HKEY_CURRENT_USER\Software\X with value Size is named
                // "HKEY_CURRENT_USER\Software\X | Size".
                var value = new RegistryGridItem { strRegKeyPath = key.Name, strValueName = valueName, Name = key.Name + RegistryGridItem.VALUE_SEPARATOR + valueName };
                value.FormatAndSaveValueData(key);
                item.listChildren.Add(value);
            }
            // Recurses once per level; a subkey that can't be opened is left out.
            foreach (string name in VSGetSubKeyNames(key))
            {
                using RegistryKey sub = key.OpenSubKey(name);
                if (sub != null) item.listChildren.Add(ReadKeyTree(sub));
            }
            return item;
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegLoadKey(IntPtr hKey, string lpSubKey, string lpFile);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegUnLoadKey(IntPtr hKey, string lpSubKey);

        /// <summary>
        /// The value exceeds int.MaxValue, so the cast needs unchecked; it is the predefined
        /// HKEY_USERS handle.
        /// </summary>
        private static readonly IntPtr HKEY_USERS = new IntPtr(unchecked((int)0x80000003));

        /// <summary>
        /// Loads under HKEY_USERS the hives of the users that are not logged on, and gives the
        /// names it loaded them under.
        /// </summary>
        public static List<string> VSLoadAllUserHives()
        {
            var loaded = new List<string>();
            using RegistryKey profiles = VSOpenKey(Registry.LocalMachine, "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\ProfileList");
            foreach (string sid in VSGetSubKeyNames(profiles))
            {
                // A SID already under HKEY_USERS has its hive loaded, such as a logged-on user's,
                // and is skipped.
                if (Registry.Users.OpenSubKey(sid) != null) continue;
                using RegistryKey profile = profiles.OpenSubKey(sid);
                // ProfileImagePath may hold %NAME% tokens, so it is expanded before NTUSER.DAT is
                // appended.
                string file = Path.Combine(Environment.ExpandEnvironmentVariables(profile?.GetValue("ProfileImagePath") as string ?? ""), "NTUSER.DAT");
                if (!File.Exists(file)) continue;
                // The hive loads under its SID; a nonzero code skips that SID, while an exception
                // ends the loop with what was loaded so far.
                try { if (RegLoadKey(HKEY_USERS, sid, file) == 0) loaded.Add(sid); }
                catch (Exception) { break; }
            }
            return loaded;
        }

        public static void VSUnLoadHives(List<string> hives)
        {
            foreach (string sid in hives ?? new List<string>())
            {
                // Return codes and exceptions are ignored, so a hive that stays loaded goes
                // unreported.
                try { RegUnLoadKey(HKEY_USERS, sid); } catch (Exception) { }
            }
        }
    }
}
