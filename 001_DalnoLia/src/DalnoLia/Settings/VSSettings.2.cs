using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;
using System.Xml;
using System.Security.AccessControl;
using System.Security.Principal;

namespace DalnoLia.Settings
{
    public static class VSSettings
    {
        public class Entry
        {
            public Entry() { }

            public Entry(object key, object value) { Key = key; Value = value; }

            public object Key;
            public object Value;
        }

        public static string strBackupMutexID = @"{{SYTEDEXBackupMutex}}";
        public static Mutex mutexBackup = null;

        public static string strBackupFileMutexID = @"{{strBackupFileMutex}}";
        public static Mutex mutexBackupFile = null;

        public static string strRegScannerMutexID = @"{{strRegScannerMutex}}";
        public static Mutex mutexRegScanner = null;

        public static string strPortableSettingsMutexID = @"{{SYTEDEXPortSettingsMutex}}";
        public static Mutex mutexPortableSettings = null;

        public static string strRegistryWatcherFilesMutex = @"{{SYTEDEXRegistryWatcherFilesMutex}}";
        public static Mutex mutexRegistryWatcherFiles = null;

        public static string strRegistryWatcherExportTasksMutex = @"{{strRegistryWatcherExportTasksMutex}}";
        public static Mutex mutexRegistryWatcherExportTasks = null;

        public static string strmutexRWreadingLogMutexID = @"{{RRCRWreadingLogMutex}}";
        public static Mutex mutexRWreadingLog = null;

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

        public static Dictionary<string, object> mainSettings = null;

        public static List<LangDescriptions> LanguagesAndTranslators = [
            new LangDescriptions(@"English", @"English", @"Sample Translators Team"),
	];

        public static string DEF_LANGUAGE = @"English";
        public static string DEF_THEME = @"Default";
        public static string DEF_CUST_SCAN_DEFAULT = @"";
        public static long DEF_FONT_SIZE = 0;
        public static long DEF_SHOW_AUTO_CLEAN_NOTIFY = 1;
        public static long DEF_SHOW_AUTO_BACKUP_NOTIFY = 1;
        public static long DEF_CHECK_FOR_UPDATE = 1;
        public static long DEF_AUTO_UPDATE = 0;
        public static long DEF_LOGS_FOLDER_MAX_SIZE = 1024;
        public static long DEF_ForceDeletebyDefault = 0;
        public static long DEF_FRBbyDefault = 0;
        public static long DEF_SRPbyDefault = 1;
        public static long DEF_SKIP_WARNING = 0;
        public static long DEF_EXCLUDE_EXTERNAL_DRIVES = 1;
        public static long DEF_APP_UPDATED = 0;
        public static long DEF_QUICK_CLEAN_MODE = 1;
        public static long DEF_EXCLUDE_WINDOWS_DEAFULTS = 1;
        public static long DEF_IS_PRO_INSTALLED = 1;
        public static long DEF_DISABLE_BACKGOUND_SERVICE = 0;

        public static string DEF_BACKUP_PATH = $@"{Directory.GetParent(Directory.GetParent(System.Reflection.Assembly.GetExecutingAssembly().Location).ToString()).ToString()}\Data\";
        public static string DEF_RW_LOGS_PATH = $@"{Directory.GetParent(Directory.GetParent(System.Reflection.Assembly.GetExecutingAssembly().Location).ToString()).ToString()}\Data\";

        public static long DEF_AUTO_DEL_DAYS = 30;
        public static long DEF_AUTO_DEL_SIZE = 0;
        public static long DEF_AUTO_DEL_ONLY_AUTO = 1;
        public static long DEF_RW_STOP_ON_CLOSE = 0;

        public static string settingsDirPath = Directory.GetParent(Directory.GetParent(System.Reflection.Assembly.GetExecutingAssembly().Location).ToString()).ToString() + @"\";

        /// <summary>
        /// Init Settings
        /// </summary>
        public static void InitSettings()
        {
            // Falls back to the application's base folder only when the computed parent path is
            // empty.
            if (settingsDirPath.Length == 0)
            {
                settingsDirPath = System.AppDomain.CurrentDomain.BaseDirectory;
            }
            if (mutexBackup == null)
            {
                // Opened unowned; a mutex with this name that already exists in another process is
                // reused, which is what lets processes share it.
                mutexBackup = new Mutex(false, strBackupMutexID);
            }
            if (mutexBackupFile == null)
            {
                mutexBackupFile = new Mutex(false, strBackupFileMutexID);
            }
            if (mutexRegScanner == null)
            {
                mutexRegScanner = new Mutex(false, strRegScannerMutexID);
            }
            if (mutexRegistryWatcherFiles == null)
            {
                mutexRegistryWatcherFiles = new Mutex(false, strRegistryWatcherFilesMutex);
            }
            if (mutexRegistryWatcherExportTasks == null)
            {
                mutexRegistryWatcherExportTasks = new Mutex(false, strRegistryWatcherExportTasksMutex);
            }

            // Create the security settings for the Event Handles.
            EventWaitHandleAccessRule rule = new EventWaitHandleAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid,
                 null),
                                                                          EventWaitHandleRights.Synchronize | EventWaitHandleRights.Modify,
                                                                          AccessControlType.Allow);
            // The access rule is built here but not passed to any event constructor below.
            EventWaitHandleSecurity eventSecurity = new EventWaitHandleSecurity();
            eventSecurity.AddAccessRule(rule);

            // Create events for process synchronization.
            evBackupsChanged = new EventWaitHandle(false, EventResetMode.AutoReset, @"Global\RRCevBackupsChanged");
            evWatchedChanged = new EventWaitHandle(false, EventResetMode.AutoReset, @"Global\RRCevWatchedChanged");
            evWatcherStop = new EventWaitHandle(false, EventResetMode.AutoReset, @"Global\evWatcherStop");
            evWatchedRegChanged = new EventWaitHandle(false, EventResetMode.AutoReset, @"Global\RRCevWatchedRegChanged");
            evExportTasksChanged = new EventWaitHandle(false, EventResetMode.AutoReset, @"Global\RRCevExportTasksChanged");
            evWatchedPauseChanged = new EventWaitHandle(false, EventResetMode.AutoReset, @"Global\RRCevevWatchedPauseChanged");
            evAppClosing = new EventWaitHandle(false, EventResetMode.AutoReset, @"Global\evAppClosing");
            evAppOpening = new EventWaitHandle(false, EventResetMode.AutoReset, @"Global\evAppOpening");
            evAutoCleansChanged = new EventWaitHandle(false, EventResetMode.AutoReset, @"Global\RRCevAutoCleansChanged");
            evAutoBackupsChanged = new EventWaitHandle(false, EventResetMode.AutoReset, @"Global\RRCevAutoBackupsChanged");

            if (mainSettings == null)
            {
                mainSettings = [];
            }

            if (mutexPortableSettings == null)
            {
                // Created with the backup mutex name, so settings writes and backup work serialize
                // on the same kernel object.
                mutexPortableSettings = new Mutex(false, strBackupMutexID);
            }

            var settingsFileName = @"Settings.dat";
            if (!Directory.Exists(settingsDirPath))
            {
                Directory.CreateDirectory(settingsDirPath);
            }

            string filePath = Path.Combine(settingsDirPath, settingsFileName);
            // A missing file is seeded with the current dictionary so a later ReadSettings finds
            // something to parse.
            if (!File.Exists(filePath))
            {
                using (XmlWriter w = XmlWriter.Create(filePath))
                {
                    DataContractSerializer s = new(typeof(Dictionary<string, object>));

                    s.WriteObject(w, mainSettings);
                }
            }
            else
            {
                FileInfo info = new FileInfo(filePath);
                // Clears a read-only flag so the next WriteSettings can overwrite the file.
                info.IsReadOnly = false;
            }

            Links.InitLinks();
        }

        /// <summary>
        /// Read Settings
        /// </summary>
        public static void ReadSettings()
        {
            var settingsFileName = @"Settings.dat";

            if (!Directory.Exists(settingsDirPath))
            {
                Directory.CreateDirectory(settingsDirPath);
            }

            string filePath = Path.Combine(settingsDirPath, settingsFileName);

            try
            {
                FileInfo info = new FileInfo(filePath);
                info.IsReadOnly = false;
            }
            catch { }

            try
            {
                // FileShare.ReadWrite lets the read proceed while another process holds the file
                // open for writing.
                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    DataContractSerializer s = new(typeof(Dictionary<string, object>));
                    // Any read or parse failure is swallowed and keeps whatever dictionary was
                    // already loaded.
                    mainSettings = (Dictionary<string, object>)s.ReadObject(fs);
                }
            }
            catch (Exception)
            {
            }

            // Guarantees callers a non-null dictionary even when nothing was ever loaded.
            if (mainSettings == null)
            {
                mainSettings = [];
            }
        }

        /// <summary>
        /// Write Settings
        /// </summary>
        public static void WriteSettings()
        {
            try
            {
                // An exception from WaitOne, such as an abandoned mutex, is ignored and the write
                // goes ahead.
                mutexPortableSettings.WaitOne();
            }
            catch { }

            var settingsFileName = @"Settings.dat";

            using (XmlWriter w = XmlWriter.Create(Path.Combine(settingsDirPath, settingsFileName)))
            {
                DataContractSerializer s = new(typeof(Dictionary<string, object>));

                s.WriteObject(w, mainSettings);
            }

            // Releases even if the wait threw; an exception from the writer skips this release.
            mutexPortableSettings.ReleaseMutex();
        }

        /// <summary>
        /// Removes one key and saves; empty or null names do nothing and every failure is
        /// swallowed.
        /// </summary>
        public static void VSDeleteSetting(string strCategoryName, string strValueName)
        {
            try
            {
                if (strValueName == null || strValueName.Length == 0) return;
                if (strCategoryName == null || strCategoryName.Length == 0) return;

                ReadSettings();

                // Keys are the category followed by the value name, e.g. "General\" + "Language"
                // gives "General\Language".
                mainSettings.Remove(strCategoryName + strValueName);

                WriteSettings();
            }
            catch
            {

            }
        }

        /// <summary>
        /// Returns the default when either name is empty or the key is absent.
        /// </summary>
        public static void VSGetSettings(string strCategoryName, string strValueName, out long retData, long nDefaultValue)
        {
            retData = nDefaultValue;
            if (strValueName == null || strValueName.Length == 0) return;
            if (strCategoryName == null || strCategoryName.Length == 0) return;

            object data = null;

            ReadSettings();

            if (mainSettings.TryGetValue(strCategoryName + strValueName, out data))
            {
                // Stored numbers may come back as int or long; both are widened to long, and any
                // other type makes the cast throw.
                if (data.GetType() == typeof(int))
                {
                    retData = (int)data;
                }
                else
                {
                    retData = (long)data;
                }
            }
        }

        public static bool VSGetBoolSettings(string strCategoryName, string strValueName, long nDefaultValue)
        {
            // Only a value of exactly 1 counts as true; 0, 2 or -1 are all false.
            bool retValue = nDefaultValue == 1;

            if (strValueName == null || strValueName.Length == 0) return retValue;
            if (strCategoryName == null || strCategoryName.Length == 0) return retValue;

            object data = null;

            ReadSettings();

            if (mainSettings.TryGetValue(strCategoryName + strValueName, out data))
            {
                if (data.GetType() == typeof(int))
                {
                    retValue = (int)data == 1;
                }
                else
                {
                    retValue = (long)data == 1;
                }
            }

            return retValue;
        }

        public static void VSGetSettings(string strCategoryName, string strValueName, out string retData, string strDefaultValue)
        {
            retData = strDefaultValue;
            if (strValueName == null || strValueName.Length == 0) return;
            if (strCategoryName == null || strCategoryName.Length == 0) return;

            object data = null;

            ReadSettings();

            if (mainSettings.TryGetValue(strCategoryName + strValueName, out data))
            {
                // Any stored type is turned into text with ToString.
                retData = data.ToString();
            }
        }

        /// <summary>
        /// Reads the latest file first so keys written by other processes are kept, then adds or
        /// replaces this key and saves the whole dictionary.
        /// </summary>
        public static bool VSSetSettings(string strCategoryName, string strValueName, object data)
        {
            // Returns false, without touching the file, when either name is null or empty.
            if (strValueName == null || strValueName.Length == 0) return false;
            if (strCategoryName == null || strCategoryName.Length == 0) return false;

            ReadSettings();

            object fnd = null;
            if (mainSettings.TryGetValue(strCategoryName + strValueName, out fnd))
            {
                mainSettings[strCategoryName + strValueName] = data;
            }
            else
            {
                mainSettings.Add(strCategoryName + strValueName, data);
            }

            WriteSettings();
            return true;
        }

        /// <summary>
        /// Category names end in a backslash so they join cleanly with value names to form keys.
        /// </summary>
        public const string CAT_GENERAL = @"General\";
        public const string VAL_LANGUAGE = @"Language";

        public const string CAT_BACKUP = @"Backup\";
        public const string VAL_BACKUP_PATH = @"BackupPath";
        public const string VAL_LAST_AUTO_BACKUP = @"LastAutoBackup";
        public const string VAL_AUTO_BACKUP_INTERVAL = @"AutoBackupInterval";
        public const string VAL_AUTO_BACKUP_TIME = @"AutoBackupTime";
        public const string VAL_LAST_SET_SCAN_FOR_ALL = @"Last set scan for all";

        public const string VAL_THEME = @"Theme";
        public const string VAL_CUST_SCAN_DEFAULT = @"Custom Scan Default";
        public const string VAL_SHOW_AUTO_CLEAN_NOTIFY = @"Auto Clean Notification";
        public const string VAL_SHOW_AUTO_BACKUP_NOTIFY = @"Auto Backup Notification";

        public const string VAL_UPDATE_CHECK = @"Last Update Check";
        public const string VAL_CHECK_FOR_UPDATE = @"Check For Update";
        public const string VAL_AUTO_UPDATE = @"Auto update";
        public const string VAL_AUTO_UPDATE_PENDING = @"Auto update pending";

        public const string VAL_TRIALEXP = @"TE";
        public const string VAL_TRIALEXPDAY = @"TED";
        public const string VAL_TRIALEXPMONTH = @"TEM";
        public const string VAL_TRIALEXPYEAR = @"TEY";
        public const string VAL_TRIALEXPBIN = @"TEBin";
        public const string VAL_REGUN = @"RegUN";
        public const string VAL_UPDSUBOFFLINEACT = @"OffUpd";
        public const string VAL_SUCCREG = @"InSuc";

        public const string CAT_CLEANER = @"Cleaner\";
        public const string VAL_ForceDeleteByDefault = @"ForceDeleteByDefault";
        public const string VAL_FRBbyDefault = @"FRBbyDefault";
        public const string VAL_SRPbyDefault = @"SRPbyDefault";
        public const string VAL_ForceDeleteByLast = @"ForceDeleteByLast";
        public const string VAL_FRBbyLast = @"FRBbyLast";
        public const string VAL_SRPbyLast = @"SRPbyLast";
        public const string VAL_SKIP_WARNING = @"Skip Warning Dialog";
        public const string VAL_EXCLUDE_EXTERNAL_DRIVES = @"Exclude paths from external drives";
        public const string VAL_OFFLINEACT = @"OffAct";
        public const string VAL_SPECSIZE = @"Number";
        public const string VAL_SPECMODE = @"Mode";
        public const string VAL_AUTO_DEL_DAYS = @"Auto Delete Days";
        public const string VAL_AUTO_DEL_SIZE = @"Auto Delete Size";
        public const string VAL_AUTO_DEL_ONLY_AUTO = @"Auto Delete Only Auto";
        public const string VAL_FIRST_RUN = @"First Run";
        public const string VAL_FIRST_RUN_CREATE_FRB = @"First Run create FRB";
        public const string VAL_FIRST_RUN_CREATE_SRP = @"First Run create SRP";
        public const string VAL_APP_UPDATED = @"UpdatedToVerFlag";
        public const string VAL_USE_CUSTOM_FOLDER_PORT = @"Use custom data storage folder";
        public const string VAL_CUSTOM_FOLDER_PORT = @"Custom folder";
        public const string VAL_QUICK_CLEAN_MODE = @"Quick clean mode";
        public const string VAL_EXCLUDE_WINDOWS_DEFAULTS = @"Exclude Windows defaults";
  
        public const string VAL_IS_PRO_INSTALLED = @"isProInstalled";
        public const string VAL_LOGS_FOLDER_MAX_SIZE = @"Logs folder max size";
        public const string VAL_PAUSE_REALTIME_WATCHER = @"Pause realtime watcher";
        public const string VAL_RW_LOGS_PATH = @"Watcher logs path";
        public const string VAL_RW_STOP_ON_CLOSE = @"Stop Watcher on app close";

        public const string VAL_DISABLE_BACKGOUND_SERVICE = @"Disable background service";

        public const string CAT_WATCHER = @"Watcher\";

        public const string VAL_FS_KEYS = @"FS Keys";
        public const string VAL_FS_VALUES = @"FS Values";
        public const string VAL_FS_DATA = @"FS Data";
        public const string VAL_FS_MATCH_CASE = @"FS Match case";
        public const string VAL_FS_MATCH_WHOLE = @"FS Match whole";
        public const string VAL_FS_SEARCH_PATH = @"FS Serach Path";

        public const string VAL_FONT_SIZE = "Font Size";

        public const string VAL_BUY_NOW_LINK = @"Aff";
        public const string VAL_UPDATE_SUBS_LINK = @"USRenewLink";

    }
}
