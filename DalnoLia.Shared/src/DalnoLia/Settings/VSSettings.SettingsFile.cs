/*
 * Sets up named cross-process mutexes and global events, and keeps a string-keyed settings
 * dictionary in Settings.dat as DataContract XML. InitSettings must run first: it fills in the
 * settings directory, creates the synchronization objects, makes sure mainSettings exists and
 * creates the file if it is missing. ReadSettings replaces mainSettings with the file's contents,
 * or falls back to an empty dictionary. WriteSettings serializes mainSettings back while holding
 * the portable-settings mutex, so writers in separate processes take turns.
 */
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
    public static partial class VSSettings
    {
        public class Entry
        {
            public Entry() { }

            public Entry(object key, object value) { Key = key; Value = value; }

            public object Key;
            public object Value;
        }

        /// <summary>
        /// Shared state for all three methods. It stays null until InitSettings or ReadSettings
        /// assigns it, and WriteSettings serializes whatever it holds at that moment.
        /// </summary>
        public static Dictionary<string, object> mainSettings = null;


        /// <summary>
        /// Init Settings
        /// </summary>
        public static void InitSettings()
        {
            // An empty path means no directory was set beforehand, so the application's base
            // directory is used. settingsDirPath must not be null here, or Length throws.
            if (settingsDirPath.Length == 0)
            {
                settingsDirPath = System.AppDomain.CurrentDomain.BaseDirectory;
            }
            // The null checks let repeated calls reuse the existing handles. Passing false means
            // this process does not own the mutex on creation.
            if (mutexBackup == null)
            {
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
                mutexRegistryWatcherFiles = new Mutex(false, strRegistryWatcherFilesMutexID);
            }
            if (mutexRegistryWatcherExportTasks == null)
            {
                mutexRegistryWatcherExportTasks = new Mutex(false, strRegistryWatcherExportTasksMutexID);
            }

            // Create the security settings for the Event Handles.
            EventWaitHandleAccessRule rule = new EventWaitHandleAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid,
                 null),
                                                                          EventWaitHandleRights.Synchronize | EventWaitHandleRights.Modify,
                                                                          AccessControlType.Allow);
            EventWaitHandleSecurity eventSecurity = new EventWaitHandleSecurity();
            eventSecurity.AddAccessRule(rule);

            // Create events for process synchronization.
            evBackupsChanged = new EventWaitHandle(false, EventResetMode.AutoReset, @"Global\RRCevBackupsChanged");
            // Unlike the mutexes, these are reassigned on every call. Opening an existing name
            // gives another handle to the same kernel event, and AutoReset releases one waiter per
            // Set.
            evWatchedChanged = new EventWaitHandle(false, EventResetMode.AutoReset, @"Global\RRCevWatchedChanged");
            evWatcherStop = new EventWaitHandle(false, EventResetMode.AutoReset, @"Global\evWatcherStop");
            evWatchedRegChanged = new EventWaitHandle(false, EventResetMode.AutoReset, @"Global\RRCevWatchedRegChanged");
            evExportTasksChanged = new EventWaitHandle(false, EventResetMode.AutoReset, @"Global\RRCevExportTasksChanged");
            evWatchedPauseChanged = new EventWaitHandle(false, EventResetMode.AutoReset, @"Global\RRCevevWatchedPauseChanged");
            evAppClosing = new EventWaitHandle(false, EventResetMode.AutoReset, @"Global\evAppClosing");
            evAppOpening = new EventWaitHandle(false, EventResetMode.AutoReset, @"Global\evAppOpening");
            evAutoCleansChanged = new EventWaitHandle(false, EventResetMode.AutoReset, @"Global\RRCevAutoCleansChanged");
            evAutoBackupsChanged = new EventWaitHandle(false, EventResetMode.AutoReset, @"Global\RRCevAutoBackupsChanged");

            // Guarantees that a newly created file holds an empty dictionary rather than a null
            // entry.
            if (mainSettings == null)
            {
                mainSettings = [];
            }

            if (mutexPortableSettings == null)
            {
                // Created with its own name, so settings writes in every process serialize
                // on the same kernel object.
                mutexPortableSettings = new Mutex(false, strPortableSettingsMutexID);
            }

            var settingsFileName = @"Settings.dat";
            // The directory must exist before XmlWriter.Create below, which throws if the folder
            // is missing.
            if (!Directory.Exists(settingsDirPath))
            {
                Directory.CreateDirectory(settingsDirPath);
            }

            string filePath = Path.Combine(settingsDirPath, settingsFileName);
            // A missing file is written at once, so a later ReadSettings finds parseable XML.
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
                // Clearing the read-only attribute lets a later WriteSettings overwrite the
                // existing file.
                info.IsReadOnly = false;
            }

            Links.InitLinks();
        }

        /// <summary>
        /// Read Settings
        /// </summary>
        public static void ReadSettings()
        {
            // This is the same fixed name used by InitSettings and WriteSettings; all three must
            // match.
            var settingsFileName = @"Settings.dat";

            if (!Directory.Exists(settingsDirPath))
            {
                Directory.CreateDirectory(settingsDirPath);
            }

            string filePath = Path.Combine(settingsDirPath, settingsFileName);

            try
            {
                // Best effort only: an exception, such as one for a missing file, is ignored.
                FileInfo info = new FileInfo(filePath);
                info.IsReadOnly = false;
            }
            catch { }

            // Any failure, including a missing file, malformed XML or a root element of another
            // type, leaves mainSettings as it was.
            try
            {
                // FileShare.ReadWrite lets the file open even while other handles have it open for
                // writing.
                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    DataContractSerializer s = new(typeof(Dictionary<string, object>));
                    mainSettings = (Dictionary<string, object>)s.ReadObject(fs);
                }
            }
            catch (Exception)
            {
            }

            // Stays null only when nothing had assigned it before and the read failed, or when the
            // file held a nil dictionary.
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
                // Requires InitSettings to have created the mutex. An AbandonedMutexException
                // still grants ownership, so swallowing it keeps the write going.
                mutexPortableSettings.WaitOne();
            }
            catch { }

            var settingsFileName = @"Settings.dat";

            try
            {
                // Creating the writer from a path truncates the file and rewrites the whole
                // dictionary.
                using (XmlWriter w = XmlWriter.Create(Path.Combine(settingsDirPath, settingsFileName)))
                {
                    DataContractSerializer s = new(typeof(Dictionary<string, object>));

                    s.WriteObject(w, mainSettings);
                }
            }
            finally
            {
                // Releases even if the wait or the writer threw.
                mutexPortableSettings.ReleaseMutex();
            }
        }

    }
}
