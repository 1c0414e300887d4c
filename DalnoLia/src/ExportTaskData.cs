namespace RRCsrv
{
    /// <summary>
    /// One export of watcher logs to Excel: a single log file into one workbook, or the folder of
    /// logs ("regchanges_N.dat", one per watched key) into one workbook per key in a folder.
    /// The main program writes these (Page_Registry_Watcher.AddExportTask) for the watcher to run.
    /// </summary>
    public class ExportTaskData
    {
        public enum ExportTaskType { ETT_SINGLE_FILE, ETT_MULTIPLE_FILES }

        public ExportTaskType type;
        public string strInputFile = "";
        public string strOutputFile = "";
    }
}
