using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using Xunit;

namespace DalnoLia.Tests
{
    public class PortableUpdaterTests
    {
        [Fact]
        public void BuiltUpdaterHoldsItsStartupWindowAndStrings()
        {
            // tests/run.sh builds the updater beside the tests, under the name Dlg_Update starts.
            string strExe = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "RRCPortableUpdater", "Release", "net48", "RRC Portable Updater.exe");
            Assembly updater = Assembly.LoadFile(Path.GetFullPath(strExe));
            using (var reader = new ResourceReader(updater.GetManifestResourceStream("RRC Portable Updater.g.resources")))
            {
                var names = reader.Cast<DictionaryEntry>().Select(e => (string)e.Key).ToList();
                // Where App.xaml's StartupUri "MainWindow.xaml" and the window's
                // "..\Res\Langs\English.xaml" resolve from the assembly's root.
                Assert.Contains("mainwindow.baml", names);
                Assert.Contains("res/langs/english.baml", names);
            }
        }
    }
}
