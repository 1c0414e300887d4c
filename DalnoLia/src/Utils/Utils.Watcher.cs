using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using DalnoLia.Settings;
using DorviTia;

namespace DalnoLia.Utils
{
    /// <summary>The registry watcher's records, data folder and the auto task items it reports on.</summary>
    public static partial class Utils
    {
        /// <summary>Size of the watcher's value data buffers (in 32-bit words).</summary>
        public const int MB = 1024 * 1024;

        /// <summary>
        /// Folder of the watcher's files (WatchedSrv.txt, ExportTasks.dat): the custom data storage
        /// folder when the options turn it on, else the settings folder.
        /// </summary>
        public static string portDataPath
        {
            get
            {
                VSSettings.VSGetSettings(VSSettings.CAT_GENERAL, VSSettings.VAL_USE_CUSTOM_FOLDER_PORT, out long lUseCustom, 0);
                VSSettings.VSGetSettings(VSSettings.CAT_GENERAL, VSSettings.VAL_CUSTOM_FOLDER_PORT, out string strFolder, portDataRootDef);
                return lUseCustom == 1 && Directory.Exists(strFolder) ? strFolder : portDataRootDef;
            }
        }

        /// <summary>
        /// Folder of the watcher's change logs ("regchanges_N.dat", N the key's line in
        /// WatchedSrv.txt): the watcher options' logs path, by default "RW logs" in the data folder.
        /// </summary>
        public static string rwLogsPath
        {
            get
            {
                VSSettings.VSGetSettings(VSSettings.CAT_WATCHER, VSSettings.VAL_RW_LOGS_PATH, out string strPath, Path.Combine(portDataPath, "RW logs"));
                return strPath;
            }
        }

        /// <summary>Export tasks (ExportTaskData) that the main program hands to the watcher.</summary>
        public static string strExportTasksFile => Path.Combine(portDataPath, "ExportTasks.dat");

        public static DateTime GetMinDateTime() => DateTime.MinValue;

        public static void ClearListMemory<T>(List<T> list) => list?.Clear();

        /// <summary>
        /// Reads a change log that the watcher wrote ("RW logs\regchanges_N.dat"); a missing or
        /// unreadable file gives an empty list.
        /// </summary>
        public static List<CRegWatcherRecord> ReadRegistryChanges(string strFilePath)
        {
            try { VSSettings.mutexRWreadingLog?.WaitOne(); }
            catch { }
            try
            {
                using FileStream stream = new FileStream(strFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                return (List<CRegWatcherRecord>)new DataContractSerializer(typeof(List<CRegWatcherRecord>)).ReadObject(stream);
            }
            catch (Exception ex)
            {
                appLog.Write(ex.Message, LogLevel.LogOnlyErrors);
                return new List<CRegWatcherRecord>();
            }
            finally
            {
                try { VSSettings.mutexRWreadingLog?.ReleaseMutex(); }
                catch { }
            }
        }

        /// <summary>One registry change that the watcher's driver reported.</summary>
        public class CRegWatcherRecord : ICloneable
        {
            public long timeInMilliseconds { get; set; }
            public uint eventType { get; set; }
            public uint recordType { get; set; }
            public uint processId { get; set; }
            public string strProcessPath { get; set; } = "";
            public string strRegPath { get; set; } = "";
            public string strValueName { get; set; } = "";
            public uint dataTypeNew { get; set; }
            public uint dataTypeOld { get; set; }
            public string strDataNew { get; set; } = "";
            public string strDataOld { get; set; } = "";

            /// <summary>The watcher stores DateTime ticks in timeInMilliseconds.</summary>
            public DateTime dateTime => new DateTime(timeInMilliseconds);
            public string strProcessName => Path.GetFileName(strProcessPath);
            public string strEventType => CommonDefs.dictEventTypeToLangString.TryGetValue((CommonDefs.eRW_EventTypes)eventType, out string str) ? str : ((CommonDefs.eRW_EventTypes)eventType).ToString();
            public string strDataTypeNew => ((CommonDefs.eRW_ValueDataTypes)dataTypeNew).ToString();

            public object Clone() => MemberwiseClone();
        }

        public class BackupAutoItem
        {
            public string strName = "";
            public RegistryScanner.AutoTaskPeriods period;
            public bool bIsFullBackup;
        }

        public class AutoCleanItem
        {
            public string strName = "";
            public RegistryScanner.AutoTaskPeriods period;
            public RegistryScanner.ScanModes scanMode;
            /// <summary>When the service last ran this clean; a new clean has never run and is due at once.</summary>
            public DateTime dtLastRun;
        }
    }
}
