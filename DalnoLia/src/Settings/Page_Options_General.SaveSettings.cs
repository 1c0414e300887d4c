using Microsoft.Win32;
using DalnoLia.Helper_Dialogs;
using DalnoLia.Utils;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Media.Effects;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using System.IO;
using System.Text;
using System.Windows.Markup;

using ListView = System.Windows.Controls.ListView;
using System.Threading;

namespace DalnoLia.Settings
{
    /// <summary>
    /// Interaction logic for Page_Options_General.xaml
    /// </summary>
    public partial class Page_Options_General : Page, WindowBase, IOptionsPage
    {
        string lastCustomFolder = "";

        /// <summary>
        /// Writes every option and returns true when the language or the background service setting
        /// changed.
        /// </summary>
        public virtual bool SaveSettings()
        {
            bool retVal = false;
            string selectedLanguage = "";

            if (comboLang.SelectedItem != null)
            {
                selectedLanguage = ((LangDescriptions)comboLang.SelectedItem).strName;
                VSSettings.VSSetSettings("General\\", "Language", selectedLanguage);
                DalnoLia.Utils.Utils.SetLanguageDictionary(selectedLanguage);
            }

            if (cbCheckForUpdate.IsChecked == true) VSSettings.VSSetSettings("General\\", "Check For Update", 1);
            else VSSettings.VSSetSettings("General\\", "Check For Update", 0);

            if (cbAutoUpdate.IsChecked == true) VSSettings.VSSetSettings("General\\", "Auto update", 1);
            else VSSettings.VSSetSettings("General\\", "Auto update", 0);

            if (cbSkipWarnings.IsChecked == true) VSSettings.VSSetSettings("General\\", "Skip Warning Dialog", 1);
            else VSSettings.VSSetSettings("General\\", "Skip Warning Dialog", 0);

            long nServiceDisabled;

            // Compares against the stored value rather than the box's state at load, so service
            // work runs only when the setting actually flips; a stored value other than 0 or 1
            // matches neither branch.
            VSSettings.VSGetSettings("General\\", "Disable background service", out nServiceDisabled, VSSettings.DEF_DISABLE_BACKGROUND_SERVICE);

            if (nServiceDisabled == 0)
            {
                if (cbDisableBackgroundService.IsChecked == true)
                {
                    VSSettings.VSSetSettings("General\\", "Disable background service", 1);
                    retVal = true;
                    Utils.Utils.DeleteTaskForRRCAutorun();
                    Utils.Utils.StopRRCsrv();
                    // Opens the General key for writing; DeleteValue with false does not throw
                    // when RRcUpdInPrg is absent, and ?. skips the call if the key could not be
                    // opened.
                    RegistryKey? rkGeneral = Utils.Utils.VSOpenKey(Registry.CurrentUser, "Software\\VS Dorrilix Group\\Dorrilix Registry Cleaner\\General", true, true);
                    rkGeneral?.DeleteValue("RRcUpdInPrg", false);
                }
            }
            else if(nServiceDisabled == 1)
            {
                if (cbDisableBackgroundService.IsChecked == false)
                {
                    VSSettings.VSSetSettings("General\\", "Disable background service", 0);
                    retVal = true;
                    // The service is started and its autorun task recreated only in the paid
                    // edition.
                    if(!Utils.Utils.IsFreeVersion)
                    {
                        Utils.Utils.StartRRCifNotRunning();
                        Utils.Utils.CreateTaskForRRCAutorun();
                    }
                }
            }


            // With the checkbox cleared, the target falls back to the default root, so clearing it
            // moves data back there.
            string  customFolder = DalnoLia.Utils.Utils.portDataRootDef;
            if (cbUseCustomFolder.IsChecked == true)
            {
                customFolder = txtCustomFolder.Text;
                // Paths are built by plain string concatenation below, so a trailing backslash is
                // required.
                if (!customFolder.EndsWith("\\"))
                    customFolder = customFolder + "\\";
                VSSettings.VSSetSettings("General\\", "Use custom data storage folder", 1);
            }
            else
            {
                VSSettings.VSSetSettings("General\\", "Use custom data storage folder", 0);
            }

            // Runs only when the resulting root differs from the one read at load time.
            // lastCustomFolder is never updated here, so a second save in the same session
            // compares against the original folder again.
            if (lastCustomFolder.CompareTo(customFolder) != 0)
            {

                // A user-chosen folder gets an "RRC Data\" subfolder; e.g. "D:\X" becomes
                // "D:\X\RRC Data\". The default root is used as is. The comparison above ran
                // before this suffix was appended.
                if (cbUseCustomFolder.IsChecked == true)
                    customFolder = customFolder + "RRC Data\\";
                VSSettings.VSSetSettings("General\\", "Custom folder", customFolder);
                VSSettings.VSSetSettings("Backup\\", "BackupPath", customFolder);

                {
                    Helper_Dialogs.Dlg_Please_Wait dlgPleaseWait = new Helper_Dialogs.Dlg_Please_Wait("");
                    dlgPleaseWait.bAutoClose = true;
                    Application.Current.MainWindow.Effect = new BlurEffect();
                    dlgPleaseWait.Owner = Application.Current.MainWindow;
                    dlgPleaseWait.Show();

                    new Thread(() =>
                    {


                        // The directory is created on the worker thread, before any lock is taken,
                        // so the copy below always has a target even if locking fails.
                        // A folder that cannot be created fails the copy below instead.
                        try
                        {
                            if (!Directory.Exists(customFolder))
                                Directory.CreateDirectory(customFolder);
                        }
                        catch { }

                        try
                        {
                            // The mutex is created without initial ownership, and WaitOne is
                            // called after it; a Mutex is re-entrant for its owning thread, so
                            // this thread then holds it once and the single ReleaseMutex below
                            // releases it.
                            if (VSSettings.mutexRWreadingLog == null)
                            {
                                VSSettings.mutexRWreadingLog = new Mutex(false, VSSettings.strRWreadingLogMutexID);
                            }
                            VSSettings.mutexRWreadingLog.WaitOne();
                        }
                        catch { }


                        // The watcher is paused only if it was running, and nPauseBefore
                        // remembers that, so the restore below leaves a watcher the user had
                        // paused still paused.
                        long nPauseBefore = 0;
                        VSSettings.VSGetSettings("Watcher\\", "Pause realtime watcher", out nPauseBefore, 0);
                        if (nPauseBefore == 0)
                        {
                            VSSettings.VSSetSettings("Watcher\\", "Pause realtime watcher", 1);
                            VSSettings.evWatchedPauseChanged.Set();
                        }
                        // Gives the watcher time to react to the pause event before backups are
                        // locked and files are moved.
                        Thread.Sleep(200);

                        try
                        {
                            VSSettings.mutexBackup.WaitOne();
                        }
                        catch { }

                        try
                        {

                            // Backups live under <data root><machine name>\<user SID>\Backups\, so
                            // old and new paths differ only in the root prefix.
                            String strBackupPath_Old = lastCustomFolder + Environment.MachineName + "\\" + Utils.Utils.UserSID + "\\Backups\\";
                            String strBackupPath_New = (customFolder + Environment.MachineName + "\\" + Utils.Utils.UserSID + "\\Backups\\");

                            var backupList = Utils.Utils.LoadBackups(strBackupPath_Old + "backups.dat");

                            for (var i = 0; i < backupList.Count; i++)
                            {
                                // Entries flagged bIsAutoAfterClean keep their stored paths
                                // unchanged.
                                if (backupList[i].bIsAutoAfterClean == true)
                                    continue;

                                // The path is lower-cased before replacing so the prefix match
                                // ignores case; the stored path stays lower-case apart from the
                                // new prefix, which keeps its own case. For example
                                // "C:\Data\PC\S-1\Backups\b1" with old root "C:\Data\" and new
                                // root "D:\X\RRC Data\" becomes "D:\X\RRC Data\pc\s-1\backups\b1".
                                backupList[i].strPath = backupList[i].strPath.ToLower().Replace(strBackupPath_Old.ToLower(), strBackupPath_New);

                                backupList[i].strPathRoot = backupList[i].strPathRoot.ToLower().Replace(strBackupPath_Old.ToLower(), strBackupPath_New);
                            }

                            // Copy first and delete after; when the new folder lies inside the old
                            // one the old folder is kept, since deleting it would also remove the
                            // copy.
                            // The default folder is kept too, since the settings, the exclude and
                            // include lists and the languages are read from there.
                            Utils.Utils.CopyFilesRecursively(lastCustomFolder, customFolder);
                            if (!customFolder.StartsWith(lastCustomFolder) && lastCustomFolder.CompareTo(DalnoLia.Utils.Utils.portDataRootDef) != 0)
                                Utils.Utils.VSDeleteDirectory(lastCustomFolder, true);

                            // The rewritten list is saved after the files are moved, so it points
                            // at the new location.
                            Utils.Utils.SaveBackups(backupList);

                        }
                        catch
                        {
                            // A failed copy, e.g. on a locked file or a folder that cannot be
                            // created, sets the data folder back to the old one, which still holds
                            // the data.
                            VSSettings.VSSetSettings("General\\", "Custom folder", lastCustomFolder);
                            VSSettings.VSSetSettings("Backup\\", "BackupPath", lastCustomFolder);
                            VSSettings.VSSetSettings("General\\", "Use custom data storage folder", lastCustomFolder.CompareTo(DalnoLia.Utils.Utils.portDataRootDef) != 0 ? 1 : 0);
                        }


                        // Released in reverse order of acquisition. If a WaitOne above threw, this
                        // release throws on the worker thread and the steps below never run.
                        VSSettings.mutexBackup.ReleaseMutex();
                        VSSettings.mutexRWreadingLog.ReleaseMutex();

                        if (nPauseBefore == 0)
                        {
                            VSSettings.VSSetSettings("Watcher\\", "Pause realtime watcher", 0);
                            VSSettings.evWatchedPauseChanged.Set();
                        }

                        // UI work, including the restart prompt and shutdown, has to run on the
                        // dispatcher thread, not the worker.
                        this.Dispatcher.Invoke(() =>
                        {
                            dlgPleaseWait.Finish("", 0, "", "");

                            if (Application.Current != null)
                                Application.Current.MainWindow.Effect = null;

                            Helper_Dialogs.Dlg_MessageBox dlg = new Helper_Dialogs.Dlg_MessageBox((string)Application.Current.Resources["Please restart Dorrilix Registry Cleaner"], null, true, false, false, true, false);
                            dlg.Owner = Application.Current.MainWindow;
                            Application.Current.MainWindow.Effect = new BlurEffect();
                            dlg.ShowDialog();
                            if (Application.Current != null)
                                Application.Current.MainWindow.Effect = null;
                            // The program shuts down after every folder move, since the new data
                            // path is read only at startup.
                            Application.Current.Shutdown();
                        });
                    }).Start();
                }
            }

            // Returns true only when the chosen language differs from the one read at load,
            // telling the caller the language changed.
            if (selectedLanguage.Length > 0 && selectedLanguage.CompareTo(_initLanguage) != 0)
                retVal = true;

            return retVal;
        }

        private void cbUseCustomFolder_Checked(object sender, RoutedEventArgs a)
        {
            panelCustomFolderPort.Visibility = Visibility.Visible;
            // Checking the box resets the path to the default root, discarding what was typed
            // before.
            txtCustomFolder.Text = DalnoLia.Utils.Utils.portDataRootDef;
        }
    }
}
