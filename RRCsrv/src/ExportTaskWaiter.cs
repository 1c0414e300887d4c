using System.Collections.Generic;
using System.Threading;
using System.Windows;
using DalnoLia.Settings;
using static DalnoLia.Utils.Utils;

namespace RRCsrv
{
    /// <summary>
    /// Runs the exports that the main program hands to the watcher (Page_Registry_Watcher.AddExportTask):
    /// on evExportTasksChanged it takes the tasks and shows Dlg_Export_Task with them on the UI thread.
    /// </summary>
    public static class ExportTaskWaiter
    {
        public static void Start(Application app)
        {
            new Thread(() =>
            {
                while (true)
                {
                    VSSettings.evExportTasksChanged.WaitOne();
                    List<ExportTaskData> list = TakeExportTasks();
                    if (list.Count > 0)
                        app.Dispatcher.Invoke(() => new Dlg_Export_Task(list).Show());
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>The tasks handed over so far; their file is removed, so each runs once.</summary>
        public static List<ExportTaskData> TakeExportTasks()
        {
            try { VSSettings.mutexRegistryWatcherExportTasks.WaitOne(); }
            catch { }
            try
            {
                List<ExportTaskData> list = LoadList<ExportTaskData>(strExportTasksFile);
                VSDeleteFileSync(strExportTasksFile);
                return list;
            }
            finally { try { VSSettings.mutexRegistryWatcherExportTasks.ReleaseMutex(); } catch { } }
        }
    }
}
