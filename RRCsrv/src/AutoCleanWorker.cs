using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using DalnoLia.CompletedOperations;
using DalnoLia.Settings;
using DalnoLia.Utils;
using static DalnoLia.Utils.Utils;

namespace RRCsrv
{
    /// <summary>
    /// Runs the auto cleans that the main program's Dlg_Auto_Clean saved: it loads them at start
    /// and whenever evAutoCleansChanged is set, and once a minute runs each one whose period has
    /// passed since its last run, telling of each with Dlg_Notification_Auto_Clean.
    /// </summary>
    public class AutoCleanWorker
    {
        private List<AutoCleanItem> listAutoCleans = LoadAutoCleans();

        /// <summary>Runs the worker on a background thread; the notices are shown through app's Dispatcher.</summary>
        public void Start(Application app)
        {
            new Thread(() =>
            {
                while (true)
                {
                    foreach (var (autoClean, listDeleted) in RunDueAutoCleans())
                        app.Dispatcher.Invoke(() => new Dlg_Notification_Auto_Clean { autoClean = autoClean, listOperations = listDeleted }.Show());
                    if (VSSettings.evAutoCleansChanged.WaitOne(TimeSpan.FromMinutes(1)))
                        listAutoCleans = LoadAutoCleans();
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Runs each due auto clean: the cleaner page's scan in the clean's scan mode, then the
        /// backup and deletion of everything found as Dlg_Pre_Delete's clean does them. Saves the
        /// new last runs and gives each clean that ran with the items it deleted.
        /// </summary>
        public List<(AutoCleanItem, List<RegistryGridItem>)> RunDueAutoCleans()
        {
            var listDone = new List<(AutoCleanItem, List<RegistryGridItem>)>();
            foreach (AutoCleanItem autoClean in listAutoCleans)
            {
                DateTime dtLast = autoClean.dtLastRun;
                if (DateTime.Now < (autoClean.period == RegistryScanner.AutoTaskPeriods.atpMonthly ? dtLast.AddMonths(1) : dtLast.AddDays(autoClean.period == RegistryScanner.AutoTaskPeriods.atpWeekly ? 7 : 1)))
                    continue;

                List<RegistryGridItem> listFound = new RegistryScanner { scanMode = autoClean.scanMode }.ScanRegistry();
                var listDeleted = new List<RegistryGridItem>();
                lock (((System.Collections.ICollection)CompletedOperationsHelper.listOperations).SyncRoot)
                {
                    foreach (RegistryGridItem item in listFound)
                        if (VSDeleteRegItem(item, makeCO: true)) listDeleted.Add(item);
                    CompletedOperationsHelper.SaveOperations(autoClean.strName, "");
                }
                autoClean.dtLastRun = DateTime.Now;
                listDone.Add((autoClean, listDeleted));
            }
            if (listDone.Count > 0) SaveAutoCleans(listAutoCleans);
            return listDone;
        }
    }
}
