/*
 * Keeps this machine's and user's backup folder with its backups.dat list, and the exclude and
 * include lists, all stored as XML through LoadList and SaveList. The backup folder setting is
 * read again on each call, and the backup root is that folder followed by the machine name,
 * UserSID and Backups. LoadList turns any read or parse failure into an empty list, while SaveList
 * creates the folder and lets write errors reach the caller. Small size, date and file helpers sit
 * beside them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using DalnoLia.Settings;

namespace DalnoLia.Utils
{
    /// <summary>
    /// Backups, the exclude and include lists and the files and folders they live in.
    /// </summary>
    public static partial class Utils
    {
        /// <summary>
        /// Part of every backup root, so each user on the machine gets a separate Backups folder.
        /// </summary>
        public static string UserSID = GetUserSID();

        /// <summary>One backup of the backups list (backups.dat).</summary>
        public class BackupGridItem
        {
            public string strName = "";
            public string strNote = "";
            public string strType = "";
            public string strTypeResName = "";
            public string strTimeCreated = "";
            public string strDateCreated = "";
            /// <summary>
            /// DateTime.ToBinary of the creation moment as SaveOperations sets it;
            /// lgDateOnlyCreated holds the same for the date alone.
            /// </summary>
            public long lgDateCreated;
            public long lgDateOnlyCreated;
            public string strUserName = "";
            public string strPathRoot = "";
            public string strPath = "";
            /// <summary>
            /// Base name of the backup's archive: MoveBackup looks for it plus ".zip", and
            /// SaveOperations fills it with the creation ticks.
            /// </summary>
            public string strFolderName = "";
            public string strBackedupKeyPath = "";
            public string strSize = "";
            public long lgSize;
            public bool bIsFullBackup;
            public bool bIsAutoAfterClean;
            public List<RegistryGridItem> listCompletedOperations = new();

            /// <summary>Drops the characters that XML can't hold from the texts the user typed.</summary>
            public void VerifyStringsForXML()
            {
                strName = new string(strName.Where(System.Xml.XmlConvert.IsXmlChar).ToArray());
                strNote = new string(strNote.Where(System.Xml.XmlConvert.IsXmlChar).ToArray());
            }
        }

        private static string GetUserSID()
        {
            // A missing User or any other failure falls back to the user name instead of a SID.
            try { return System.Security.Principal.WindowsIdentity.GetCurrent().User.Value; }
            catch { return Environment.UserName; }
        }

        /// <summary>The folder of this user's backups, as set in Options-> Backup.</summary>
        public static string GetBackupRoot() => GetBackupRoot(GetBackupPath());

        /// <summary>The folder of this user's backups in the backup folder strBackupPath.</summary>
        public static string GetBackupRoot(string strBackupPath) => strBackupPath + Environment.MachineName + "\\" + UserSID + "\\Backups";

        /// <summary>The backups list (backups.dat) of the backup folder strBackupPath, for every caller.</summary>
        public static string GetBackupsFile(string strBackupPath) => GetBackupRoot(strBackupPath) + "\\backups.dat";

        private static string GetBackupPath()
        {
            // Read on every call, with DEF_BACKUP_PATH where nothing is set, so a changed option
            // applies to the next load or save.
            VSSettings.VSGetSettings(VSSettings.CAT_BACKUP, VSSettings.VAL_BACKUP_PATH, out string strPath, VSSettings.DEF_BACKUP_PATH);
            return strPath;
        }

        /// <summary>Reads the backups list at path, or in the backup folder where path is null.</summary>
        public static List<BackupGridItem> LoadBackups(string path)
        {
            // A missing or unreadable file gives an empty list, so the first save starts a new
            // one.
            return LoadList<BackupGridItem>(path ?? GetBackupsFile(GetBackupPath()));
        }

        public static void SaveBackups(List<BackupGridItem> list)
        {
            // Always writes the configured folder's file, replacing it whole, so callers load,
            // change and save the full list.
            SaveList(GetBackupsFile(GetBackupPath()), list);
        }

        /// <summary>Moves the backup file of bgi from the folder oldRoot into newRoot.</summary>
        public static void MoveBackup(BackupGridItem bgi, string oldRoot, string newRoot)
        {
            // For example, strFolderName "123" and newRoot "D:\B" give "D:\B\123.zip".
            string newPath = Path.Combine(newRoot, bgi.strFolderName + ".zip");
            // The file moves only if it exists and nothing is at the target yet; the item is
            // repointed to newRoot either way.
            if (File.Exists(bgi.strPath) && !File.Exists(newPath)) File.Move(bgi.strPath, newPath);
            bgi.strPathRoot = newRoot;
            bgi.strPath = newPath;
        }

        public static List<RegistryGridItem> LoadExcludeList() => LoadList<RegistryGridItem>(appDirPath + "exludeList.dat");
        public static void SaveExcludeList(List<RegistryGridItem> list) => SaveList(appDirPath + "exludeList.dat", list);
        public static List<RegistryGridItem> LoadIncludeList() => LoadList<RegistryGridItem>(appDirPath + "includeList.dat");
        public static void SaveIncludeList(List<RegistryGridItem> list) => SaveList(appDirPath + "includeList.dat", list);

        public static List<T> LoadList<T>(string file)
        {
            try
            {
                using var stream = File.OpenRead(file);
                // A missing file, bad XML or a type mismatch all end in the catch and give an
                // empty list.
                return (List<T>)new XmlSerializer(typeof(List<T>)).Deserialize(stream);
            }
            catch { return new List<T>(); }
        }

        public static void SaveList<T>(string file, List<T> list)
        {
            // Creates the parent folder first so a fresh backup root can be written; File.Create
            // then truncates any old file, and errors propagate.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            using var stream = File.Create(file);
            new XmlSerializer(typeof(List<T>)).Serialize(stream, list);
        }

        public static string GetSizeFormated(long size)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double value = size;
            int i = 0;
            // Divides by 1024 until below 1024 or at TB: 1536 gives "1.5 KB", 0 gives "0 B", and
            // larger sizes stay in TB.
            for (; value >= 1024 && i < units.Length - 1; i++) value /= 1024;
            return string.Format("{0:0.##} {1}", value, units[i]);
        }

        public static string GetDateString(DateTime dt) => dt.ToString("yyyy-MM-dd");
        public static string GetShortDateString(DateTime dt) => dt.ToString(System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern);

        /// <summary>Default data folder (backups, watcher logs) when no custom folder is set.</summary>
        public static string portDataRootDef = VSSettings.settingsDirPath;

        public static string VSGetTempPath() => Path.GetTempPath();
        public static string VSGetTempFileName() => Path.GetTempFileName();

        public static void VSDeleteDirectory(string path, bool recursive)
        {
            // Missing paths and delete failures are both ignored; VSDeleteFileSync does the same
            // for files.
            try { if (Directory.Exists(path)) Directory.Delete(path, recursive); } catch { }
        }

        public static void VSDeleteFileSync(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        public static void CopyFilesRecursively(string source, string target)
        {
            Directory.CreateDirectory(target);
            // Every subfolder, empty ones included, is created before the files are copied; target
            // paths swap the source text for target, and existing files are overwritten.
            foreach (string dir in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(dir.Replace(source, target));
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
                File.Copy(file, file.Replace(source, target), true);
        }

        /// <summary>True for a path that has no characters a file path can't hold.</summary>
        public static bool IsValidPath(string path)
        {
            // Checks only for blank text and invalid characters, not whether the path exists.
            return !string.IsNullOrWhiteSpace(path) && path.IndexOfAny(Path.GetInvalidPathChars()) < 0;
        }
    }
}
