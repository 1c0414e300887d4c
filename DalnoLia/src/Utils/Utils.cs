using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using DalnoLia.Settings;
using DorviTia;

namespace DalnoLia.Utils
{
    /// <summary>
    /// Shared helpers of the program: paths, registry access and the items the scanner finds.
    /// </summary>
    public static partial class Utils
    {
        public enum LogLevel { LogAll, LogOnlyErrors, ERROR }

        public static string appDirPath = VSSettings.settingsDirPath;
        public static string strLangDirPath = appDirPath + "Langs\\";
        public static bool isAppClosing;
        public static bool isAppClosingForUpdate;
        public static Logger appLog => Logger.Instance;

        /// <summary>
        /// One registry key or value found by a scan, kept in the exclude and include lists, or
        /// recorded by a clean so that it can be restored. Multi-string data (string[]) is listed
        /// for the serializer, so the backups list keeps it beside the other kinds.
        /// </summary>
        [System.Xml.Serialization.XmlInclude(typeof(string[]))]
        public class RegistryGridItem
        {
            public const string VALUE_SEPARATOR = " | ";
            public enum InstallerTypes { eitWin32, eitWin64, eitWin64_6432 }

            public string Name { get; set; } = "";
            public string Value { get; set; } = "";
            public string strRegKeyPath { get; set; } = "";
            public string strValueName { get; set; } = "";
            public string strOnlyPath { get; set; } = "";
            public string strType { get; set; } = "";
            public string strTypeResName { get; set; } = "";
            public string strDescription { get; set; } = "";
            public string strDescriptionResName { get; set; } = "";
            public bool bChecked { get; set; }
            public bool bIsKey { get; set; }
            public bool bCheckedExcInc { get; set; }
            public bool bIncludeSubkeys { get; set; }
            public RegistryValueKind valueKind { get; set; } = RegistryValueKind.Unknown;
            public CommonDefs.eRW_ValueDataTypes valueKindEx { get; set; } = CommonDefs.eRW_ValueDataTypes.RT_UNKNOWN;
            public object objValueNative { get; set; }
            public object objValueNativeMultiSz { get; set; }
            public List<RegistryGridItem> listChildren { get; set; }

            public RegistryKey GetRoot() => Utils.GetRoot(strRegKeyPath);
            public string GetPathWithoutRoot() => GetPathWithoutRootFromString(strRegKeyPath);

            /// <summary>Reads the value strValueName of key and keeps its data and kind.</summary>
            public void FormatAndSaveValueData(RegistryKey key)
            {
                objValueNative = key.GetValue(strValueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                valueKind = key.GetValueKind(strValueName);
                if (objValueNative is string[] multi) { objValueNativeMultiSz = multi; Value = string.Join(" ", multi); }
                else if (objValueNative is byte[] bytes) Value = BitConverter.ToString(bytes).Replace("-", " ");
                else Value = objValueNative?.ToString() ?? "";
            }
        }

        /// <summary>The hive named at the start of a path such as HKEY_CURRENT_USER\Software.</summary>
        public static RegistryKey GetRoot(string path) => GetRegKeyRootFromString(path);

        public static RegistryKey GetRegKeyRootFromString(string path)
        {
            string root = path.Split('\\')[0].ToUpperInvariant();
            switch (root)
            {
                case "HKEY_CLASSES_ROOT": case "HKCR": return Registry.ClassesRoot;
                case "HKEY_CURRENT_USER": case "HKCU": return Registry.CurrentUser;
                case "HKEY_LOCAL_MACHINE": case "HKLM": return Registry.LocalMachine;
                case "HKEY_USERS": case "HKU": return Registry.Users;
                case "HKEY_CURRENT_CONFIG": return Registry.CurrentConfig;
                case "HKEY_PERFORMANCE_DATA": return Registry.PerformanceData;
            }
            return null;
        }

        public static string GetPathWithoutRootFromString(string path)
        {
            int i = path.IndexOf('\\');
            return i < 0 ? "" : path.Substring(i + 1);
        }

        /// <summary>Opens subKey under root; gives null where it is missing or can't be opened.</summary>
        public static RegistryKey VSOpenKey(RegistryKey root, string subKey, bool writable = false, bool bSilent = false)
        {
            if (root == null) return null;
            try
            {
                return string.IsNullOrEmpty(subKey) ? root : root.OpenSubKey(subKey, writable);
            }
            catch { return null; }
        }

        /// <summary>Opens subKey in the hive of the user with the SID sid (under HKEY_USERS).</summary>
        public static RegistryKey VSOpenKey(string sid, string subKey, bool writable = false, bool bSilent = false)
        {
            return VSOpenKey(Registry.Users, sid + "\\" + subKey, writable, bSilent);
        }

        public static string[] VSGetSubKeyNames(RegistryKey key)
        {
            try { return key == null ? new string[0] : key.GetSubKeyNames(); }
            catch { return new string[0]; }
        }

        /// <summary>
        /// Loads the dictionary of the language file from the languages folder; English, the
        /// default, stays loaded where the file is missing.
        /// </summary>
        public static void SetLanguageDictionary(string language)
        {
            string file = strLangDirPath + language + ".xaml";
            if (string.IsNullOrEmpty(language) || language == VSSettings.DEF_LANGUAGE || !File.Exists(file)) return;
            AddLanguageDictionary(file);
        }

        private static void AddLanguageDictionary(string file)
        {
            ResourceDictionary dic = new();
            dic.Source = new Uri(file, UriKind.Absolute);
            Application.Current.Resources.MergedDictionaries.Add(dic);
        }
    }

    /// <summary>
    /// Lets VSOpenKey be called on a key, as in Registry.Users.VSOpenKey(path). It is kept apart from
    /// Utils so that "using static" callers can still call Utils.VSOpenKey(key, path) by plain name.
    /// </summary>
    public static class RegistryKeyExt
    {
        public static RegistryKey VSOpenKey(this RegistryKey root, string subKey, bool writable = false, bool bSilent = false) => Utils.VSOpenKey(root, subKey, writable, bSilent);
    }
}
