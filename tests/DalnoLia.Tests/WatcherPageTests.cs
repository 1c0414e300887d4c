/*
 * These tests check that the watcher page and the watcher service agree on shared files. The page
 * saves watched keys with the active index, queues export tasks and removes keys with their logs,
 * and RegistryWatcherManager and ExportTaskWaiter must read the same state back.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using DalnoLia.MainPages;
using DalnoLia.Settings;
using RRCsrv;
using RRCsrv.Registry_Watcher;
using Xunit;
using static DalnoLia.Utils.Utils;

namespace DalnoLia.Tests
{
    public class WatcherPageTests
    {
        /// <summary>
        /// Builds a page tree node for a watched-key path, watched by default.
        /// </summary>
        private static TreeNode Key(string strPath, bool bIsWatched = true) => new TreeNode(false) { strFullPath = strPath, bIsWatched = bIsWatched };

        [Fact]
        public void KeysSavedByThePageAreReadByTheWatcherWithTheChosenKeyActive()
        {
            VSSettings.InitSettings();
            Page_Registry_Watcher.SaveWatchedKeys(new List<TreeNode> { Key(@"HKEY_LOCAL_MACHINE\SOFTWARE\RrcPage"), Key(@"HKEY_USERS\.DEFAULT", false) }, 1);
            var watcher = new RegistryWatcherManager();

            // The watcher turns HKEY_LOCAL_MACHINE into \REGISTRY\MACHINE and HKEY_USERS into
            // \REGISTRY\USER, and it lists the unwatched key as well.
            Assert.Equal(new[] { @"\REGISTRY\MACHINE\SOFTWARE\RrcPage", @"\REGISTRY\USER\.DEFAULT" }, watcher.ReadWatchedKeys());
            // The active index passed to SaveWatchedKeys, here 1, must show up in the watcher's
            // private activeKeyIndex field.
            Assert.Equal(1, typeof(RegistryWatcherManager).GetField("activeKeyIndex", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(watcher));
            Assert.Equal(new[] { true, false }, Page_Registry_Watcher.ReadWatchedKeys().Select(n => n.bIsWatched));
        }

        [Fact]
        public void ExportTasksWrittenByThePageAreTakenOnceByTheWatcher()
        {
            VSSettings.InitSettings();
            // Index 0 exports that key's own log file, while -1 exports the whole logs folder.
            Page_Registry_Watcher.AddExportTask(0, "key.xlsx");
            Page_Registry_Watcher.AddExportTask(-1, "logs");

            Assert.Equal(new[] { "ETT_SINGLE_FILE " + Path.Combine(rwLogsPath, "regchanges_0.dat") + " key.xlsx", "ETT_MULTIPLE_FILES " + rwLogsPath + " logs" },
                ExportTaskWaiter.TakeExportTasks().Select(t => t.type + " " + t.strInputFile + " " + t.strOutputFile));
            // Taking the tasks removes them, so a second take finds none.
            Assert.Empty(ExportTaskWaiter.TakeExportTasks());
        }

        [Fact]
        public void RemovedKeyTakesItsLogAndTheLogsBelowMoveUp()
        {
            VSSettings.InitSettings();
            Directory.CreateDirectory(rwLogsPath);
            string[] keys = { @"HKEY_CLASSES_ROOT\.rrca", @"HKEY_CLASSES_ROOT\.rrcb", @"HKEY_CLASSES_ROOT\.rrcc" };
            // Each log holds its key's path as text, so the asserts below can tell where each log
            // moved.
            for (int i = 0; i < keys.Length; i++)
                File.WriteAllText(Path.Combine(rwLogsPath, "regchanges_" + i + ".dat"), keys[i]);

            Page_Registry_Watcher.RemoveWatchedKey(keys.Select(k => Key(k)).ToList(), 1);

            Assert.Equal(new[] { keys[0], keys[2] }, Page_Registry_Watcher.ReadWatchedKeys().Select(n => n.strFullPath));
            // After key 1 is removed, key 2's log moves into slot 1 and its old file
            // regchanges_2.dat is gone.
            Assert.Equal(keys[2], File.ReadAllText(Path.Combine(rwLogsPath, "regchanges_1.dat")));
            Assert.False(File.Exists(Path.Combine(rwLogsPath, "regchanges_2.dat")));
        }
    }
}
