/*
 * Exercises the cleaner's delete, backup and restore helpers against the real current-user
 * registry, plus two smaller pieces. A delete made with the second argument true is recorded,
 * SaveOperations writes the recorded operations as a named backup, LoadBackups reads it back and
 * VSRestoreRegItem puts the value or key back. The second test first runs the first so that two
 * backups exist in order. The last two check the options error counter and that TreeNode.Load
 * lists a key's subkeys.
 */
using System.IO;
using System.Linq;
using DalnoLia.CompletedOperations;
using DalnoLia.Settings;
using Microsoft.Win32;
using Xunit;
using static DalnoLia.Utils.Utils;

namespace DalnoLia.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void CleanWritesABackupThatRestoresTheValue()
        {
            VSSettings.InitSettings();
            VSSettings.VSSetSettings(VSSettings.CAT_BACKUP, VSSettings.VAL_BACKUP_PATH, Path.Combine(Path.GetTempPath(), "rrc-tests") + "/");
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\RrcTests\Clean")) key.SetValue("Stale", "C:\\gone.exe");
            var item = new RegistryGridItem { strRegKeyPath = @"HKEY_CURRENT_USER\Software\RrcTests\Clean", strValueName = "Stale" };
            // The second argument is true, as makeCO is in AutoCleanWorker, so the deletion is
            // recorded for the SaveOperations call below.
            Assert.True(VSDeleteRegItem(item, true));
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\RrcTests\Clean").GetValue("Stale"));
            CompletedOperationsHelper.SaveOperations("clean", "");
            // Last() takes the newest backup, the one just saved; backups from earlier runs stay
            // ahead of it.
            var backup = LoadBackups(null).Last();
            Assert.True(VSRestoreRegItem(backup.listCompletedOperations.Single(), true));
            Assert.Equal("C:\\gone.exe", Registry.CurrentUser.OpenSubKey(@"Software\RrcTests\Clean").GetValue("Stale"));
        }

        [Fact]
        public void CleanOfAKeyKeepsEveryValueKindBesideEarlierBackups()
        {
            // Runs the first test so that a backup named clean precedes the kinds one, letting the
            // check below see that saving a second backup keeps the first.
            CleanWritesABackupThatRestoresTheValue();
            var values = new (string name, object data, RegistryValueKind kind)[] {
                ("Multi", new[] { "a", "b" }, RegistryValueKind.MultiString), ("Bin", new byte[] { 1, 2, 3 }, RegistryValueKind.Binary),
                ("Exp", @"%TEMP%\x", RegistryValueKind.ExpandString), ("Dword", 7, RegistryValueKind.DWord), ("Qword", 1L << 40, RegistryValueKind.QWord) };
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\RrcTests\Kinds"))
                foreach (var (name, data, kind) in values) key.SetValue(name, data, kind);
            // With bIsKey true and no value name the whole key is deleted, so a single completed
            // operation must hold all five values.
            Assert.True(VSDeleteRegItem(new RegistryGridItem { strRegKeyPath = @"HKEY_CURRENT_USER\Software\RrcTests\Kinds", bIsKey = true }, true));
            CompletedOperationsHelper.SaveOperations("kinds", "");

            var backups = LoadBackups(null);
            Assert.Equal(new[] { "clean", "kinds" }, backups.Skip(backups.Count - 2).Select(b => b.strName));
            Assert.True(VSRestoreRegItem(backups.Last().listCompletedOperations.Single(), true));
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\RrcTests\Kinds"))
                foreach (var (name, data, kind) in values)
                {
                    Assert.Equal(kind, key.GetValueKind(name));
                    // DoNotExpandEnvironmentNames reads the ExpandString as stored, so %TEMP% is
                    // compared unexpanded.
                    Assert.Equal(data, key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames));
                }
        }

        [Fact]
        public void OptionsWithABadPathReportErrorsUntilMended()
        {
            // Takes a fresh option number and moves the shared counter on, so the errors counted
            // here belong to no other option.
            int nOption = ErrorsInOptions.nCurrentOption++;
            // A NUL character makes the path invalid.
            Assert.False(IsValidPath("bad\0path"));
            ErrorsInOptions.Instance.IncrementErrors(nOption);
            Assert.True(ErrorsInOptions.Instance.HasErrors);
            ErrorsInOptions.Instance.DecrementErrors(nOption);
            // One decrement after one increment must leave the option with no errors.
            Assert.True(ErrorsInOptions.Instance.HasNoErrors);
        }

        [Fact]
        public void TreeNodeListsTheSubkeysOfItsKey()
        {
            VSSettings.InitSettings();
            // Removed first (false: no error if absent) so subkeys left by earlier runs don't
            // change the list.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\RrcTests\Tree", false);
            Registry.CurrentUser.CreateSubKey(@"Software\RrcTests\Tree\Leaf");
            Registry.CurrentUser.CreateSubKey(@"Software\RrcTests\Tree\Branch\Twig");
            var node = new TreeNode { regRoot = Registry.CurrentUser, strKeyPath = @"Software\RrcTests\Tree" };
            node.Load();
            Assert.Equal(new[] { "branch", "leaf" }, node.Children.Select(c => c.Name.ToLowerInvariant()).OrderBy(n => n));
            TreeNode branch = node.Children.Single(c => c.Name.ToLowerInvariant() == "branch");
            Assert.Equal(@"HKEY_CURRENT_USER\Software\RrcTests\Tree\" + branch.Name, branch.strFullPath);
            // The test expects Branch, which has a subkey, to be left unloaded, and Leaf, which
            // has none, to count as loaded.
            Assert.False(branch.bIsLoaded);
            Assert.True(node.Children.Single(c => c != branch).bIsLoaded);
        }
    }
}
