using System.Collections.Generic;

namespace DalnoLia.Utils
{
    /// <summary>
    /// The auto cleans list (autocleans.dat beside backups.dat): Dlg_Auto_Clean saves it and the
    /// background service (RRCsrv) reads it and keeps each clean's last run in it.
    /// </summary>
    public static partial class Utils
    {
        public static List<AutoCleanItem> LoadAutoCleans() => LoadList<AutoCleanItem>(GetBackupRoot() + "\\autocleans.dat");
        public static void SaveAutoCleans(List<AutoCleanItem> list) => SaveList(GetBackupRoot() + "\\autocleans.dat", list);
    }
}
