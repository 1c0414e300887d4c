/*
 * Tests AutoCleanWorker.RunDueAutoCleans against the real current-user registry, calling it
 * directly without the worker's thread. A helper plants a Run value whose program is missing and
 * saves one safe-mode auto clean with a chosen period and last run. The daily case is overdue by a
 * minute, so the value must be deleted, backed up under the clean's name and the new last run
 * saved. The weekly case is a day short, so nothing runs and the value stays.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DalnoLia.Settings;
using DalnoLia.Utils;
using Microsoft.Win32;
using RRCsrv;
using Xunit;
using static DalnoLia.Utils.Utils;

namespace DalnoLia.Tests
{
    public class AutoCleanTests
    {
        private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>Plants a start-up entry whose program is missing and saves one auto clean as the window does.</summary>
        private static void PlantAndSaveAutoClean(RegistryScanner.AutoTaskPeriods period, DateTime dtLastRun)
        {
            VSSettings.InitSettings();
            VSSettings.VSSetSettings("Cleaner\\", "Exclude Windows defaults", 1);
            // Mono lists no "C:\" drive: paths on it would count as external and be left out.
            VSSettings.VSSetSettings("Cleaner\\", "Exclude paths from external drives", 0);
            // Backups go to a folder under the temp directory; the counts taken before and after
            // the run both read the backups list.
            VSSettings.VSSetSettings(VSSettings.CAT_BACKUP, VSSettings.VAL_BACKUP_PATH, Path.Combine(Path.GetTempPath(), "rrc-tests") + "/");
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKey))
                run.SetValue("RrcAutoGone", @"C:\RrcNowhere\autogone.exe");
            SaveAutoCleans(new List<AutoCleanItem> { new AutoCleanItem { strName = "Nightly", period = period, scanMode = RegistryScanner.ScanModes.esmSafe, dtLastRun = dtLastRun } });
        }

        [Fact]
        public void DueAutoCleanDeletesWhatItsScanFindsBacksItUpAndKeepsItsLastRun()
        {
            // A day and a minute ago: for atpDaily the due time is the last run plus one day,
            // which here lies a minute in the past, so the clean runs.
            PlantAndSaveAutoClean(RegistryScanner.AutoTaskPeriods.atpDaily, DateTime.Now.AddDays(-1).AddMinutes(-1));
            // Counted first because earlier test runs may have left backups; exactly one more is
            // expected afterwards.
            int nBackups = LoadBackups(null).Count;

            var (autoClean, listDeleted) = Assert.Single(new AutoCleanWorker().RunDueAutoCleans());

            Assert.Equal("Nightly", autoClean.strName);
            Assert.Contains(listDeleted, i => i.strValueName == "RrcAutoGone");
            Assert.Null(Registry.CurrentUser.OpenSubKey(RunKey).GetValue("RrcAutoGone"));
            List<BackupGridItem> listBackups = LoadBackups(null);
            Assert.Equal(nBackups + 1, listBackups.Count);
            Assert.Equal("Nightly", listBackups.Last().strName);
            Assert.Contains(listBackups.Last().listCompletedOperations, i => i.strValueName == "RrcAutoGone");
            // Read back from the file, so this proves SaveAutoCleans stored the new last run; five
            // minutes leave room for a slow scan.
            Assert.InRange(LoadAutoCleans().Single().dtLastRun, DateTime.Now.AddMinutes(-5), DateTime.Now);
        }

        [Fact]
        public void WeeklyAutoCleanIsLeftAloneBeforeItsWeekHasPassed()
        {
            // Six days ago: the weekly due time is the last run plus seven days, still a day
            // ahead, so the clean is skipped and nothing is deleted or saved.
            PlantAndSaveAutoClean(RegistryScanner.AutoTaskPeriods.atpWeekly, DateTime.Now.AddDays(-6));

            Assert.Empty(new AutoCleanWorker().RunDueAutoCleans());
            Assert.Equal(@"C:\RrcNowhere\autogone.exe", Registry.CurrentUser.OpenSubKey(RunKey).GetValue("RrcAutoGone"));
        }
    }
}
