using System.IO;
using System.Linq;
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
            File.WriteAllLines(Path.Combine(portDataPath, "WatchedSrv.txt"), new[] { @"True_HKEY_LOCAL_MACHINE\SOFTWARE\RrcWatched", @"|False_HKEY_CLASSES_ROOT\.rrc" });
            var watcher = new RegsitryWatcherManager();

            Assert.Equal(new[] { @"\REGISTRY\MACHINE\SOFTWARE\RrcWatched", @"\REGISTRY\MACHINE\SOFTWARE\Classes\.rrc" }, watcher.ReadWatchedKeys());
            Assert.Equal(new[] { true, false }, Page_Registry_Watcher.ReadWatchedKeys().Select(n => n.bIsWatched));

            watcher.StopWatchedKeys();
            Assert.All(Page_Registry_Watcher.ReadWatchedKeys(), n => Assert.False(n.bIsWatched));
        }
    }
}
