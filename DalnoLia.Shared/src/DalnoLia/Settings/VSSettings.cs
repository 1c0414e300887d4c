/*
 * Keeps per-user preferences as registry values under one key in HKEY_CURRENT_USER, split into
 * category subkeys, and sets up the named mutexes and Global events the app's processes share.
 * InitSettings creates those handles and then calls Links.InitLinks. InitLinks reads the purchase
 * and renewal URLs through the string getter, so links stored in the registry replace the built-in
 * ones. Each getter starts from the caller's default and swallows registry and parse errors, so a
 * failed read yields that default. The long and bool getters write the default back only when the
 * category key is missing; the string getter also writes it when the value is missing.
 * VSSetSettings opens or creates the category key for every write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using Microsoft.Win32;

namespace DalnoLia.Settings
{
    /// <summary>
    /// Holds the URLs opened by the purchase and renewal actions. The fields are writable statics
    /// so InitLinks can overwrite them in place with values from the registry.
    /// </summary>
    public static class Links
    {
        public static string BuyNow = "https://store.example/buy-now-btn/";
        public static string BuyNowPort = "https://store.example/buy-now-btn-port/";
        public static string UpdateSubscription = "https://store.example/buy-update-subscription-btn/";
        public static string UpdateSubscriptionPort = "https://store.example/buy-update-subscription-port-btn/";


        /// <summary>
        /// Passes each field's current text as the default. A missing General key or value gets the
        /// current link written there. A value that is not a string leaves the field unchanged.
        /// Only BuyNow and UpdateSubscription are read; the Port links keep their initial text.
        /// </summary>
        public static void InitLinks()
        {
            VSSettings.VSGetSettings("General\\", VSSettings.VAL_BUY_NOW_LINK, out BuyNow,BuyNow);
            VSSettings.VSGetSettings("General\\", VSSettings.VAL_UPDATE_SUBS_LINK, out UpdateSubscription, UpdateSubscription);
        }

        public static void OpenBuyNowLink()
        {
            try
            {
                // Launching through the shell hands the URL to its registered handler instead of
                // treating the text as an executable path.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = BuyNow, UseShellExecute = true});
            }
            catch (Exception ex)
            {
                // The exception is only written to the console and never reaches the caller, so a
                // failed launch returns normally.
                Console.WriteLine("Failed to open link: " + ex.Message);
            }
        }

        public static void OpenUpdateSubscriptionLink()
        {
            try
            {
                // Same shell launch as OpenBuyNowLink, applied to the renewal URL.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = UpdateSubscription, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to open link: " + ex.Message);
            }
        }
           
    }
}
namespace DalnoLia.Settings
{
    /// <summary>
    /// Holds one language entry: its name, its description text and the translator credit, all set
    /// through the constructor.
    /// </summary>
    public class LangDescriptions
    {
        public LangDescriptions(string Name, string Description, string Translator)
        {
            strName = Name;
            strDescription = Description;
            strTranslator = Translator;
        }

        public string strName { get; set; }
        public string strDescription { get; set; }
        public string strTranslator { get; set; }


    }

    /// <summary>
    /// Shared process-wide statics. The mutex and event fields stay null until InitSettings assigns
    /// them.
    /// </summary>
    public static partial class VSSettings
    {

        /// <summary>
        /// Each ID names an OS mutex. The name, not the object, identifies it, so every process
        /// that uses the same string gets the same mutex. Changing an ID splits coordination with
        /// any process still using the old name.
        /// </summary>
        public static string strBackupMutexID = "{{SYTEDEXBackupMutex}}";
        public static Mutex mutexBackup = null;


        public static string strBackupFileMutexID = "{{strBackupFileMutex}}";
        public static Mutex mutexBackupFile = null;


        public static string strRegScannerMutexID = "{{strRegScannerMutex}}";
        public static Mutex mutexRegScanner = null;

        public static string strPortableSettingsMutexID = "{{SYTEDEXPortSettingsMutex}}";
        public static Mutex mutexPortableSettings = null;

        public static string strRegistryWatcherFilesMutexID = "{{SYTEDEXRegistryWatcherFilesMutex}}";
        public static Mutex mutexRegistryWatcherFiles = null;

        public static string strRegistryWatcherExportTasksMutexID = "{{strRegistryWatcherExportTasksMutex}}";
        public static Mutex mutexRegistryWatcherExportTasks = null;

        public static string strRWreadingLogMutexID = "{{RRCRWreadingLogMutex}}";
        public static Mutex mutexRWreadingLog = null;

        /// <summary>
        /// Events that signal between processes; InitSettings creates them. They carry no data,
        /// only a wake-up, so a listener has to re-read the shared state after a wait returns.
        /// </summary>
        public static EventWaitHandle evBackupsChanged;
        public static EventWaitHandle evWatchedChanged;
        public static EventWaitHandle evWatcherStop;
        public static EventWaitHandle evWatchedRegChanged;
        public static EventWaitHandle evExportTasksChanged;
        public static EventWaitHandle evWatchedPauseChanged;
        public static EventWaitHandle evAppClosing;
        public static EventWaitHandle evAppOpening;
        public static EventWaitHandle evAutoCleansChanged;
        public static EventWaitHandle evAutoBackupsChanged;


        /// <summary>
        /// Per-user data folder. It ends with a backslash so file names can be appended directly.
        /// InitSettings falls back to the executable's folder if this is empty.
        /// </summary>
        public static string settingsDirPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\VS Dorrilix Group\\Dorrilix Registry Cleaner\\";

        /// <summary>
        /// Root subkey under HKEY_CURRENT_USER. It ends with a backslash and so does each CAT_
        /// constant, so MAIN_SETTINGS_LOCATION + CAT_GENERAL gives a well-formed path.
        /// </summary>
        public const string MAIN_SETTINGS_LOCATION = @"SOFTWARE\VS Dorrilix Group\Dorrilix Registry Cleaner\";
        public const string CAT_GENERAL = @"General\";
        public const string CAT_WATCHER = @"Watcher\";
        public const string CAT_BACKUP = @"Backup\";
        public const string CAT_CLEANER = @"Cleaner\";

        // Windows keys that the registry scanner walks, under HKEY_LOCAL_MACHINE.
        public const string INSTALLER_FOLDERS_SECTION_WIN64 = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\Folders";
        public const string INSTALLER_FOLDERS_SECTION_WIN64_6432 = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Installer\Folders";
        public const string FIREWALL_POLICY_RULES_SECTION = @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\FirewallRules";
        public const string USER_ASSIST_KEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\UserAssist";


        /// <summary>
        /// VAL_ constants are registry value names and DEF_ statics are their fallbacks. The
        /// numeric defaults are long, and VSSetSettings stores a long as REG_SZ text, which is why
        /// the long reader parses String values.
        /// </summary>
        public const string VAL_LANGUAGE = "Language";
        /// <summary>
        /// Starts with a single English entry.
        /// </summary>
        public static List<LangDescriptions> LanguagesAndTranslators = new List<LangDescriptions> { new LangDescriptions("English", "English", "VS Dorrilix Group" ) };
        public static string DEF_LANGUAGE = "English";

        public const string VAL_BACKUP_PATH = "BackupPath";
        /// <summary>
        /// Built on its own from LocalApplicationData rather than from settingsDirPath, so the
        /// fallback in InitSettings does not move this folder.
        /// </summary>
        public static string DEF_BACKUP_PATH = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\VS Dorrilix Group\\Dorrilix Registry Cleaner\\Backups";

        public const string VAL_LAST_AUTO_BACKUP = "LastAutoBackup";

        public const string VAL_AUTO_BACKUP_INTERVAL = "AutoBackupInterval";
        public const string VAL_AUTO_BACKUP_TIME = "AutoBackupTime";

        public const string VAL_LAST_SET_SCAN_FOR_ALL = "Last set scan for all";
        public const string VAL_THEME = "Theme";
        public static string DEF_THEME = "Default";

        public const string VAL_CUST_SCAN_DEFAULT = "Custom Scan Default";
        public static string DEF_CUST_SCAN_DEFAULT = "";

        public const string VAL_SHOW_AUTO_CLEAN_NOTIFY = "Auto Clean Notification";
        /// <summary>
        /// Flags use 1 for on and 0 for off, because VSGetBoolSettings treats only an exact 1 as
        /// true.
        /// </summary>
        public static long DEF_SHOW_AUTO_CLEAN_NOTIFY = 1;

        public const string VAL_SHOW_AUTO_BACKUP_NOTIFY = "Auto Backup Notification";
        public static long DEF_SHOW_AUTO_BACKUP_NOTIFY = 1;

        public const string VAL_UPDATE_CHECK = "Last Update Check";
        public const string VAL_CHECK_FOR_UPDATE = "Check For Update";
        public static long DEF_CHECK_FOR_UPDATE = 1;

        public const string VAL_AUTO_UPDATE = "Auto update";
        public static long DEF_AUTO_UPDATE = 0;

        public const string VAL_AUTO_UPDATE_PENDING = "Auto update pending";


        public const string VAL_TRIALEXP = "TE";
        public const string VAL_TRIALEXPDAY = "TED";
        public const string VAL_TRIALEXPMONTH = "TEM";
        public const string VAL_TRIALEXPYEAR = "TEY";

        public const string VAL_TRIALEXPBIN = "TEBin";
        public const string VAL_REGUN = "RegUN";
        public const string VAL_UPDSUBOFFLINEACT = "OffUpd";
        public const string VAL_SUCCREG = "InSuc";

        public const string VAL_ForceDeleteByDefault = "ForceDeleteByDefault";
        public static long DEF_ForceDeleteByDefault = 0;

        public const string VAL_FRBbyDefault = "FRBbyDefault";
        public static long DEF_FRBbyDefault = 0;

        public const string VAL_SRPbyDefault = "SRPbyDefault";
        public static long DEF_SRPbyDefault = 1;

        public const string VAL_ForceDeleteByLast = "ForceDeleteByLast";
        public const string VAL_FRBbyLast = "FRBbyLast";
        public const string VAL_SRPbyLast = "SRPbyLast";

        public const string VAL_SKIP_WARNING = "Skip Warning Dialog";
        public static long DEF_SKIP_WARNING = 0;


        public const string VAL_EXCLUDE_EXTERNAL_DRIVES = "Exclude paths from external drives";
        public static long DEF_EXCLUDE_EXTERNAL_DRIVES = 1;


        public const string VAL_OFFLINEACT = "OffAct";
        public const string VAL_SPECSIZE = "Number";
        public const string VAL_SPECMODE = "Mode";

        public const string VAL_AUTO_DEL_DAYS = "Auto Delete Days";
        public const string VAL_AUTO_DEL_SIZE = "Auto Delete Size";
        public const string VAL_AUTO_DEL_ONLY_AUTO = "Auto Delete Only Auto";

        public static long DEF_AUTO_DEL_DAYS = 30;
        public static long DEF_AUTO_DEL_SIZE = 0;
        public static long DEF_AUTO_DEL_ONLY_AUTO = 1;


        public const string VAL_FIRST_RUN = "First Run";
        public const string VAL_FIRST_RUN_CREATE_FRB = "First Run create FRB";
        public const string VAL_FIRST_RUN_CREATE_SRP = "First Run create SRP";


        public const string VAL_APP_UPDATED = "UpdatedToVerFlag";
        public static long DEF_APP_UPDATED = 0;


        public const string VAL_USE_CUSTOM_FOLDER_PORT = "Use custom data storage folder";
        public const string VAL_CUSTOM_FOLDER_PORT = "Custom folder";


        public const string VAL_QUICK_CLEAN_MODE = "Quick clean mode";
        public static long DEF_QUICK_CLEAN_MODE = 1;


        public const string VAL_EXCLUDE_WINDOWS_DEFAULTS = "Exclude Windows defaults";
        public static long DEF_EXCLUDE_WINDOWS_DEFAULTS = 1;

        public const string VAL_IS_PRO_INSTALLED = "isProInstalled";
        public static long DEF_IS_PRO_INSTALLED = 1;

        public const string VAL_LOGS_FOLDER_MAX_SIZE = "Logs folder max size";
        public static long DEF_LOGS_FOLDER_MAX_SIZE = 1024;

        public const string VAL_PAUSE_REALTIME_WATCHER = "Pause realtime watcher";

        public const string VAL_RW_LOGS_PATH = "Watcher logs path";
        /// <summary>
        /// Like DEF_BACKUP_PATH, this is fixed when the class initializes and does not follow later
        /// changes to settingsDirPath.
        /// </summary>
        public static string DEF_RW_LOGS_PATH = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\VS Dorrilix Group\\Dorrilix Registry Cleaner\\RW logs";

        public const string VAL_RW_STOP_ON_CLOSE = "Stop Watcher on app close";
        public static long DEF_RW_STOP_ON_CLOSE = 0;


        public const string VAL_DISABLE_BACKGROUND_SERVICE = "Disable background service";
        public static long DEF_DISABLE_BACKGROUND_SERVICE = 0;

        public const string VAL_FS_KEYS = "FS Keys";
        public const string VAL_FS_VALUES = "FS Values";
        public const string VAL_FS_DATA = "FS Data";
        public const string VAL_FS_MATCH_CASE = "FS Match case";
        public const string VAL_FS_MATCH_WHOLE = "FS Match whole";
        public const string VAL_FS_SEARCH_PATH = "FS Serach Path";


        public const string VAL_BUY_NOW_LINK = "Aff";
        public const string VAL_UPDATE_SUBS_LINK = "USRenewLink";


        public const string VAL_FONT_SIZE = "Font Size";
        public static long DEF_FONT_SIZE = 0;


        /// <summary>
        /// Removes one value from a category. Empty names, a missing category key, an absent value
        /// and any registry error all end silently, so the caller cannot tell whether anything was
        /// deleted.
        /// </summary>
        public static void VSDeleteSetting(string strCategoryName, string strValueName)
        {
            try
            {
                if (strValueName == null || strValueName.Length == 0)
                {
                    return;
                }
                if (strCategoryName == null || strCategoryName.Length == 0)
                {
                    return;
                }
                // The key is opened writable. Opened read-only, DeleteValue would throw
                // UnauthorizedAccessException, which the empty catch would swallow.
                using RegistryKey rk = Registry.CurrentUser.OpenSubKey(MAIN_SETTINGS_LOCATION + strCategoryName, true);
                if (rk == null)
                {
                    return;
                }
                // Passing false to DeleteValue makes an absent value a no-op instead of an
                // ArgumentException.
                rk.DeleteValue(strValueName, false);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Reads a number into retData. It is set to the default first, so every early return and
        /// every caught error yields the default. String values are parsed as Int64. DWord and
        /// QWord values are unboxed. A value of any other kind leaves the default.
        /// </summary>
        public static void VSGetSettings(string strCategoryName, string strValueName, out long retData, long nDefaultValue)
        {
            retData = nDefaultValue;
            if (strValueName == null || strValueName.Length == 0)
            {
                return;

            }
            if (strCategoryName == null || strCategoryName.Length == 0)
            {
                return;
            }

            object objValue = null;

            try
            {
                using RegistryKey rk = Registry.CurrentUser.OpenSubKey(MAIN_SETTINGS_LOCATION + strCategoryName);

                // Only a missing category key triggers the write-back; once the key exists, a
                // missing value returns the default without storing it. Example: with no Cleaner
                // key, reading VAL_AUTO_DEL_DAYS with DEF_AUTO_DEL_DAYS creates the key, stores
                // "30" as a string and returns 30. The next call parses "30" in the String branch.
                if (rk == null)
                {
                    VSSetSettings(strCategoryName, strValueName, nDefaultValue);
                    return;
                }

                if(rk.GetValue(strValueName) == null)
                {
                    return;
                }

                RegistryValueKind eValueKind = rk.GetValueKind(strValueName);

                
                if (eValueKind == RegistryValueKind.String)
                {

                    // Non-numeric text such as "abc" makes Int64.Parse throw FormatException, and
                    // text beyond the long range throws OverflowException. Both reach the catch
                    // and leave the default in retData.
                    objValue = Int64.Parse((string)rk.GetValue(strValueName));

                    if (objValue.GetType() == typeof(int))
                    {
                        retData = (Int32)objValue;
                    }
                    else
                    {
                        retData = (long)objValue;
                    }

                    return;

                }

     

                // GetValue returns a DWord as a boxed int and a QWord as a boxed long. An unboxing
                // cast must name the exact boxed type, so the type test picks the matching cast;
                // casting a boxed int straight to long would throw.
                if (eValueKind == RegistryValueKind.DWord || eValueKind == RegistryValueKind.QWord || eValueKind == RegistryValueKind.Binary)
                {
                    objValue = rk.GetValue(strValueName);

                    if (objValue == null)
                    {
                        VSSetSettings(strCategoryName, strValueName, nDefaultValue);
                        return;
                    }
                    if (objValue.GetType() == typeof(int))
                    {
                        retData = (Int32)objValue;
                    }
                    else
                    {
                        retData = (long)objValue;
                    }
                }
            }
            catch
            {
                return;
            }
            return;
        }

        /// <summary>
        /// Uses the same lookup as the long VSGetSettings, but the result is true only for an exact
        /// 1. A stored 2 or -1 gives false, and any default other than 1 gives false. When the
        /// category key is missing, nDefaultValue is written back as a long, so it is stored as
        /// text.
        /// </summary>
        public static bool VSGetBoolSettings(string strCategoryName, string strValueName, long nDefaultValue)
        {
            bool retData =nDefaultValue==1;
            if (strValueName == null || strValueName.Length == 0)
            {
                return retData;
            }
            if (strCategoryName == null || strCategoryName.Length == 0)
            {
                return retData;
            }

            object objValue = null;

            try
            {
                using RegistryKey rk = Registry.CurrentUser.OpenSubKey(MAIN_SETTINGS_LOCATION + strCategoryName);

                if (rk == null)
                {
                    VSSetSettings(strCategoryName, strValueName, nDefaultValue);
                    return retData;
                }

                if (rk.GetValue(strValueName) == null)
                {
                   return retData;
                }

                RegistryValueKind eValueKind = rk.GetValueKind(strValueName);

                if (eValueKind == RegistryValueKind.String)
                {
                    // A non-numeric string makes Int64.Parse throw, and the catch returns the flag
                    // taken from the default.
                    objValue = Int64.Parse((string)rk.GetValue(strValueName));                

                    if (objValue.GetType() == typeof(int))
                    {
                        retData = ((Int32)objValue)==1;
                    }
                    else
                    {
                        retData = ((long)objValue)==1;
                    }

                    return retData;

                }

                if (eValueKind == RegistryValueKind.DWord || eValueKind == RegistryValueKind.QWord || eValueKind == RegistryValueKind.Binary)
                {
                    objValue = rk.GetValue(strValueName);

                    if (objValue == null)
                    {
                        VSSetSettings(strCategoryName, strValueName, nDefaultValue);
                        return retData;
                    }
                    if (objValue.GetType() == typeof(int))
                    {
                        retData = ((Int32)objValue)==1;
                    }
                    else
                    {
                        retData = ((long)objValue)==1;
                    }
                }
            }
            catch
            {
                return retData;
            }
            return retData;
        }

        /// <summary>
        /// Unlike the numeric readers, this one also writes the default when the key exists but the
        /// value is missing. A value of another kind, such as ExpandString or MultiString, is
        /// neither read nor overwritten, and the default is returned.
        /// </summary>
        public static void VSGetSettings(string strCategoryName, string strValueName, out string retData, string strDefaultValue)
        {
            retData = strDefaultValue;
            if (strValueName == null || strValueName.Length == 0)
            {
                return;

            }
            if (strCategoryName == null || strCategoryName.Length == 0)
            {
                return;
            }

            object objValue = null;

            try
            {
                using RegistryKey rk = Registry.CurrentUser.OpenSubKey(MAIN_SETTINGS_LOCATION + strCategoryName);

                if (rk == null)
                {
                    VSSetSettings(strCategoryName, strValueName, strDefaultValue);
                    return;
                }

                if (rk.GetValue(strValueName) != null)
                {
                    if (rk.GetValueKind(strValueName) != RegistryValueKind.String)
                    {
                        return;
                    }
                    else
                    {
                        objValue = rk.GetValue(strValueName);
                    }

                }
                else
                {
                    VSSetSettings(strCategoryName, strValueName, strDefaultValue);
                    return;
                }

                retData = (string)objValue;
            }
            catch
            {
            }
        }

        /// <summary>
        /// CreateSubKey opens the category key, or creates it along with any missing parents, for
        /// writing. SetValue chooses the kind from the object: int becomes DWord, string becomes
        /// String, string[] becomes MultiString and byte[] becomes Binary. Other types, such as
        /// long, are stored as their ToString text, which the long reader parses back. Returns
        /// false for empty names or any registry error.
        /// </summary>
        public static bool VSSetSettings(string strCategoryName, string strValueName, object data)
        {
            if (strValueName == null || strValueName.Length == 0)
            {
                return false;
            }
            if (strCategoryName == null || strCategoryName.Length == 0)
            {
                return false;
            }
            try
            {
                RegistryKey rk = Registry.CurrentUser.CreateSubKey(MAIN_SETTINGS_LOCATION + strCategoryName,true);
                rk.SetValue(strValueName, data);
                rk.Close();

            }
            catch
            {
                return false;
            }
            return true;

        }
    }
}
