using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace DalnoLia.Utils
{
    public static partial class Utils
    {
        /// <summary>Separators between the SIDs of a user list such as "S-1-5-21-1;S-1-5-21-2;".</summary>
        public static readonly char[] UserIDSeparators = { ';', ',', ' ' };

        /// <summary>
        /// True when list holds a ticked (bCheckedExcInc) entry for item: the same value, or the
        /// key of the item. A key entry covers its values too, and with bIncludeSubkeys every key
        /// below it. Paths and value names are compared ignoring case when bIgnoreCase is set. A
        /// null list holds nothing.
        /// </summary>
        public static bool IsItemInList(List<RegistryGridItem> list, RegistryGridItem item, bool bIgnoreCase = false)
        {
            if (list == null) return false;
            StringComparison cmp = bIgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            foreach (RegistryGridItem entry in list)
            {
                if (!entry.bCheckedExcInc) continue;
                if (string.Equals(entry.strRegKeyPath, item.strRegKeyPath, cmp) && (entry.bIsKey || string.Equals(entry.strValueName, item.strValueName, cmp)))
                    return true;
                if (entry.bIsKey && entry.bIncludeSubkeys && item.strRegKeyPath.StartsWith(entry.strRegKeyPath + "\\", cmp))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Finds the file path in a registry string and tells whether it names a file or folder
        /// that does not exist. %NAME% tokens are expanded; the path starts at the first drive
        /// letter ("C:\") and ends at a quote, comma, "|" or ";", so "\"C:\a b\x.exe\" /s" and
        /// "C:\x.dll,-101" give "C:\a b\x.exe" and "C:\x.dll". Unquoted arguments after a space
        /// are dropped by trying each prefix that ends at a space. strOnlyPath gets the path ("" if
        /// none) and bPathFound whether there was one; a string without a path is not invalid. When
        /// listLogicalDrives is given, a path on a drive not in it (an external drive not attached)
        /// is not invalid either.
        /// </summary>
        public static bool IsInvalidPath(string strValue, out string strOnlyPath, List<string> listLogicalDrives, out bool bPathFound)
        {
            strOnlyPath = "";
            bPathFound = false;
            if (string.IsNullOrEmpty(strValue)) return false;
            string str = Environment.ExpandEnvironmentVariables(strValue);
            int i = str.IndexOf(":\\");
            if (i < 1 || !char.IsLetter(str[i - 1])) return false;
            str = str.Substring(i - 1);
            int iEnd = str.IndexOfAny(new[] { '"', ',', '|', ';' });
            if (iEnd > 0) str = str.Substring(0, iEnd);
            str = str.Trim();
            if (str.IndexOfAny(Path.GetInvalidPathChars()) >= 0) return false;
            bPathFound = true;
            strOnlyPath = str;
            if (listLogicalDrives != null && !listLogicalDrives.Contains(str.Substring(0, 3).ToUpperInvariant())) return false;
            for (int n = str.Length; n > 0; n = str.LastIndexOf(' ', n - 1))
            {
                string s = str.Substring(0, n);
                if (File.Exists(s) || Directory.Exists(s))
                {
                    strOnlyPath = s;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Opens the parent of key, e.g. HKEY_CLASSES_ROOT\CLSID for HKEY_CLASSES_ROOT\CLSID\{x}
        /// and HKEY_CLASSES_ROOT for that; null for a hive root or a null key.
        /// </summary>
        public static RegistryKey GetParent(RegistryKey key)
        {
            int i = key?.Name.LastIndexOf('\\') ?? -1;
            return i < 0 ? null : VSOpenKey(GetRoot(key.Name), GetPathWithoutRootFromString(key.Name.Substring(0, i)));
        }

        /// <summary>Drops the separators at both ends of a SID list; null gives "".</summary>
        public static string TrimUserIDSeparators(string sUserIDs) => sUserIDs?.Trim(UserIDSeparators) ?? "";

        /// <summary>Splits a SID list into the names of the user hives under HKEY_USERS, one per SID.</summary>
        public static string[] ScanTempKeys(string sUserIDs) => sUserIDs.Split(UserIDSeparators, StringSplitOptions.RemoveEmptyEntries);
    }
}
