/*
 * These tests check the VSSettings store: values written through it read back with their type, a
 * missing or deleted value falls back to the given default, and a failed settings-file write must
 * not leave mutexPortableSettings held.
 */
using System.IO;
using System.Threading;
using DalnoLia.Settings;
using Xunit;

namespace DalnoLia.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SettingsRoundTripThroughRegistry()
        {
            VSSettings.InitSettings();
            Assert.True(VSSettings.VSSetSettings(VSSettings.CAT_GENERAL, "TestValue", "abc"));
            VSSettings.VSGetSettings(VSSettings.CAT_GENERAL, "TestValue", out string s, "def");
            Assert.Equal("abc", s);
            VSSettings.VSSetSettings(VSSettings.CAT_CLEANER, VSSettings.VAL_AUTO_DEL_DAYS, 12L);
            VSSettings.VSGetSettings(VSSettings.CAT_CLEANER, VSSettings.VAL_AUTO_DEL_DAYS, out long n, 30);
            Assert.Equal(12, n);
            VSSettings.VSGetSettings(VSSettings.CAT_CLEANER, "Missing value", out long m, 7);
            Assert.Equal(7, m);
            VSSettings.VSDeleteSetting(VSSettings.CAT_CLEANER, VSSettings.VAL_AUTO_DEL_DAYS);
            // Once the value is deleted, the given default 0 comes back as false.
            Assert.False(VSSettings.VSGetBoolSettings(VSSettings.CAT_CLEANER, VSSettings.VAL_AUTO_DEL_DAYS, 0));
        }

        [Fact]
        public void AFailedSettingsFileWriteLeavesItsMutexFree()
        {
            VSSettings.InitSettings();
            string strDir = VSSettings.settingsDirPath;
            // Points the settings folder at a subfolder that does not exist, so WriteSettings
            // throws. The finally block restores the real folder for later tests.
            VSSettings.settingsDirPath = Path.Combine(strDir, "missing folder");
            try { Assert.ThrowsAny<System.Exception>(() => VSSettings.WriteSettings()); }
            finally { VSSettings.settingsDirPath = strDir; }

            bool bFree = false;
            // A Mutex can be taken again by the thread that already owns it, so the check runs on
            // a new thread. WaitOne(0) does not wait, and a successful take is released again at
            // once.
            var thread = new Thread(() => { if (bFree = VSSettings.mutexPortableSettings.WaitOne(0)) VSSettings.mutexPortableSettings.ReleaseMutex(); });
            thread.Start();
            thread.Join();
            Assert.True(bFree);
        }
    }
}
