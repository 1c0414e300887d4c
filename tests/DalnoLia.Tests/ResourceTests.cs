/*
 * Checks resources that the code uses by type or by name. The default colour dictionary and each
 * theme file must hold the same seven keys, with the brush and colour types the code casts to. An
 * unknown language must leave the English strings in place while the font size still changes.
 * Every image path the code names must be in DalnoLia's compiled resources, and a clean's backup
 * must be found through GetBackupsFile for the backup folder.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Resources;
using System.Windows;
using System.Windows.Media;
using System.Xml.Linq;
using DalnoLia.CompletedOperations;
using DalnoLia.Settings;
using Microsoft.Win32;
using Xunit;
using static DalnoLia.Utils.Utils;

namespace DalnoLia.Tests
{
    public class ResourceTests
    {
        private static readonly string[] brushKeys = { "colorActiveButtonBG", "colorBG", "colorFG", "colorHover", "colorLeftPaneBG", "colorWindowTitle" };

        [Fact]
        public void DefaultColoursAndEveryThemeHoldTheTypesTheCodeCasts()
        {
            ResourceDictionary colours = DefaultColors();
            // The casts throw if a key holds another type, so passing them is the check;
            // colorIconPressed is a Color, not a brush.
            Assert.All(brushKeys, key => Assert.NotNull((SolidColorBrush)colours[key]));
            _ = (Color)colours["colorIconPressed"];
            XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
            foreach (string theme in new[] { "Default", "Dark", "Green", "Gray", "Black", "Red" })
            {
                // Theme files are parsed as XML, not loaded, mapping each element's x:Key to its
                // element name such as SolidColorBrush; a duplicate key makes ToDictionary throw.
                var types = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Themes", theme + ".xaml")).Root.Elements()
                    .ToDictionary(e => (string)e.Attribute(x + "Key"), e => e.Name.LocalName);
                // The keys must match exactly: the six brushes plus colorIconPressed, none missing
                // and none extra.
                Assert.Equal(brushKeys.Append("colorIconPressed").OrderBy(k => k), types.Keys.OrderBy(k => k));
                Assert.All(types, t => Assert.Equal(colours[t.Key].GetType().Name, t.Value));
            }
        }

        [Fact]
        public void AMissingLanguageAndTheFontSizeLeaveTheEnglishStrings()
        {
            XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
            var english = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "English.xaml")).Root.Elements()
                .Where(e => e.Name.LocalName == "String").ToDictionary(e => (string)e.Attribute(x + "Key"), e => e.Value);
            // The English strings are put in the application resources first, so any string the
            // failed language switch replaced or removed would show in the check below.
            foreach (var s in english) Application.Current.Resources[s.Key] = s.Value;
            SetLanguageDictionary("NoSuchLanguage");
            SetFontSize(16);
            Assert.All(english, s => Assert.Equal(s.Value, Application.Current.Resources[s.Key]));
            Assert.Equal(16.0, Application.Current.Resources["TextFontSize"]);
        }

        [Fact]
        public void EveryImageTheCodeNamesIsBuiltIn()
        {
            // Names in g.resources are lower-case, hence the ToLowerInvariant on the mixed-case
            // paths below.
            var reader = new ResourceReader(typeof(DalnoLia.Utils.Utils).Assembly.GetManifestResourceStream("DalnoLia.g.resources"));
            var names = reader.Cast<DictionaryEntry>().Select(e => (string)e.Key).ToList();
            string[] named = { "res/wait.png", "res/success.png", "res/error.png", "Res/backup_manager.png", "Res/folder.png",
                "Res/options_general.png", "Res/options_view.png", "Res/pc.png", "Res/registry_cleaner.png", "Res/registry_watcher.png", "Res/exclude.png" };
            Assert.All(named, path => Assert.Contains(path.ToLowerInvariant(), names));
        }

        [Fact]
        public void TheBackupsListOfACleanIsTheOneTheFolderMoveReads()
        {
            VSSettings.InitSettings();
            string folder = Path.Combine(Path.GetTempPath(), "rrc-tests-move") + "/";
            // Emptied first so that Single() below sees only this clean's backup.
            VSDeleteDirectory(folder, true);
            VSSettings.VSSetSettings(VSSettings.CAT_BACKUP, VSSettings.VAL_BACKUP_PATH, folder);
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\RrcTests\Move")) key.SetValue("Stale", "C:\\gone.exe");
            Assert.True(VSDeleteRegItem(new RegistryGridItem { strRegKeyPath = @"HKEY_CURRENT_USER\Software\RrcTests\Move", strValueName = "Stale" }, true));
            CompletedOperationsHelper.SaveOperations("clean", "");
            // Reading the file that GetBackupsFile names for the folder must find exactly this
            // backup.
            Assert.Equal("clean", LoadBackups(GetBackupsFile(folder)).Single().strName);
        }
    }
}
