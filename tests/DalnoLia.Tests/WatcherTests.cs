/*
 * These tests cover RegistryWatcherManager's file handling. It reads watched keys from
 * WatchedSrv.txt in the portable data folder and writes pending change records to per-key logs. A
 * bad log must be replaced by the new records, and a failed write must leave both watcher mutexes
 * free.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using DalnoLia.MainPages;
using DalnoLia.Settings;
using RRCsrv.Registry_Watcher;
using Xunit;
using static DalnoLia.Utils.Utils;

namespace DalnoLia.Tests
{
    public class WatcherTests
    {
        [Fact]
        public void WatchedKeysAreReadFromTheirFileAndStoppedThere()
        {
            VSSettings.InitSettings();
            // The second line starts with a vertical bar and still has to be read. The
            // HKEY_CLASSES_ROOT key is expected back under \REGISTRY\MACHINE\SOFTWARE\Classes.
            File.WriteAllLines(Path.Combine(portDataPath, "WatchedSrv.txt"), new[] { @"True_HKEY_LOCAL_MACHINE\SOFTWARE\RrcWatched", @"|False_HKEY_CLASSES_ROOT\.rrc" });
            var watcher = new RegistryWatcherManager();

            Assert.Equal(new[] { @"\REGISTRY\MACHINE\SOFTWARE\RrcWatched", @"\REGISTRY\MACHINE\SOFTWARE\Classes\.rrc" }, watcher.ReadWatchedKeys());
            Assert.Equal(new[] { true, false }, Page_Registry_Watcher.ReadWatchedKeys().Select(n => n.bIsWatched));

            // After StopWatchedKeys, the page reads every key back as not watched.
            watcher.StopWatchedKeys();
            Assert.All(Page_Registry_Watcher.ReadWatchedKeys(), n => Assert.False(n.bIsWatched));
        }

        /// <summary>A watcher on one key with one record waiting to be written to its log.</summary>
        private static RegistryWatcherManager WatcherWithPendingRecord()
        {
            VSSettings.InitSettings();
            File.WriteAllLines(Path.Combine(portDataPath, "WatchedSrv.txt"), new[] { @"True_HKEY_LOCAL_MACHINE\SOFTWARE\RrcWatched" });
            var watcher = new RegistryWatcherManager();
            watcher.ReadWatchedKeys();
            // The private pendingRecords field holds one list per watched key, and index 0 is the
            // single key read from the file.
            var pending = (List<List<CRegWatcherRecord>>)typeof(RegistryWatcherManager).GetField("pendingRecords", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(watcher);
            pending[0].Add(new CRegWatcherRecord { strRegPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\RrcWatched", strValueName = "v" });
            Directory.CreateDirectory(rwLogsPath);
            return watcher;
        }

        [Fact]
        public void AnUnreadableLogIsReplacedByTheNewRecords()
        {
            var watcher = WatcherWithPendingRecord();
            string strLog = Path.Combine(rwLogsPath, "regchanges_0.dat");
            // 100000 x characters make a log that cannot be parsed. After WriteAllData, it must
            // hold only the one new record.
            File.WriteAllText(strLog, new string('x', 100000));
            try
            {
                watcher.WriteAllData();
                Assert.Equal(new[] { "v" }, ReadRegistryChanges(strLog).Select(r => r.strValueName));
            }
            finally { File.Delete(strLog); }
        }

        [Fact]
        public void AFailedLogWriteLeavesTheWatcherMutexesFree()
        {
            var watcher = WatcherWithPendingRecord();
            // A folder in the log's place, so the log cannot be written.
            string strLog = Path.Combine(rwLogsPath, "regchanges_0.dat");
            File.Delete(strLog);
            Directory.CreateDirectory(strLog);
            try
            {
                // ReadWatchedKeys is expected to throw here, because it reaches the write of the
                // pending record into the blocked log.
                Assert.ThrowsAny<System.Exception>(() => watcher.ReadWatchedKeys());
                Assert.True(FreeOnOtherThread(VSSettings.mutexRWreadingLog));
                Assert.True(FreeOnOtherThread(VSSettings.mutexRegistryWatcherFiles));
            }
            finally { Directory.Delete(strLog); }
        }

        /// <summary>
        /// Tries the mutex from a fresh thread, because the test thread may still own it and could
        /// take it again. A successful take is released at once.
        /// </summary>
        private static bool FreeOnOtherThread(Mutex mutex)
        {
            bool bFree = false;
            var thread = new Thread(() => { if (bFree = mutex.WaitOne(0)) mutex.ReleaseMutex(); });
            thread.Start();
            thread.Join();
            return bFree;
        }
    }
}
