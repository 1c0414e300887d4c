/*
 * Loads the backup settings into the page's controls on the first Loaded event, and writes them
 * back in SaveSettings. SaveSettings returns true only when the folder text differs from the
 * folder read at load. In that case it hands a worker thread to a modal wait dialog. Holding
 * VSSettings.mutexBackup, the worker moves each listed backup, backups.dat and the Last folder to
 * the new location, then calls Finish on the dialog and clears the main window's blur through the
 * dispatcher. The checkbox handlers keep the day, size and only-automatic controls enabled to
 * match the two auto-delete checkboxes. The text handlers reset an empty or unparsable number to
 * its default.
 */
using DalnoLia.Helper_Dialogs;
using DalnoLia.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DalnoLia.Settings
{
    /// <summary>
    /// Interaction logic for Page_Options_Backup.xaml
    /// </summary>
    public partial class Page_Options_Backup : Page, IWizard
    {
        /// <summary>
        /// Set on the first Loaded event; later Loaded events only refresh the folder box.
        /// SaveSettings returns false while this is false, so controls that were never filled are
        /// not written to the settings.
        /// </summary>
        bool bPageLoaded = false;
        /// <summary>
        /// The folder read at first load. SaveSettings compares the box against it, and the worker
        /// moves the backups out of it.
        /// A completed move sets it to the new folder.
        /// </summary>
        String strOldBackupPath = "";

        public Page_Options_Backup()
        {
            InitializeComponent();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // WPF loading order of controls is different to the order which is displayed in the XAML
            if (bPageLoaded == true)
            {
                // On a reload with validation errors pending, setting DataContext to null and back
                // makes WPF re-evaluate the folder box's bindings, so its error display is
                // refreshed.
                if (ErrorsInOptions.Instance.HasErrors)
                {
                    object dataContext = txtBackupFolder.DataContext;
                    txtBackupFolder.DataContext = null;
                    txtBackupFolder.DataContext = dataContext;
                }
                return;
            }
            bPageLoaded = true;

            // Backup Path
            String backupPath;
            VSSettings.VSGetSettings("Backup\\", "BackupPath", out backupPath, VSSettings.DEF_BACKUP_PATH);
            txtBackupFolder.Text = backupPath;
            strOldBackupPath = backupPath;

            // The view model takes the current value of ErrorsInOptions.nCurrentOption and
            // advances the shared counter by one, so the next box created this way gets the next
            // number.
            txtBackupFolder.DataContext = new PathTextBoxViewModel(DalnoLia.Settings.ErrorsInOptions.nCurrentOption++, backupPath);
            txtBackupFolder.Text = backupPath;

            // Auto Delete Days
            long nAutoDelDays;
            VSSettings.VSGetSettings("Backup\\", "Auto Delete Days", out nAutoDelDays, VSSettings.DEF_AUTO_DEL_DAYS);
            // A stored value of 0 or less means disabled. Setting IsChecked raises cbDays_Checked,
            // which enables the box. Otherwise the box must be disabled here because it starts
            // enabled.
            if (nAutoDelDays > 0)
            {
                cbDays.IsChecked = true;
                txtDays.Text = nAutoDelDays.ToString();
            }
            else
            {
                txtDays.IsEnabled = false;
            }

            // Auto Delete Size
            long nAutoDelSize;
            VSSettings.VSGetSettings("Backup\\", "Auto Delete Size", out nAutoDelSize, VSSettings.DEF_AUTO_DEL_SIZE);
            if (nAutoDelSize > 0)
            {
                cbSize.IsChecked = true;
                txtSize.Text = nAutoDelSize.ToString();
            }
            else
            {
                txtSize.IsEnabled = false;
            }

            long nAutoDelOnlyAuto;
            VSSettings.VSGetSettings("Backup\\", "Auto Delete Only Auto", out nAutoDelOnlyAuto, VSSettings.DEF_AUTO_DEL_ONLY_AUTO);
            // Any positive stored value counts as on.
            if (nAutoDelOnlyAuto > 0)
            {
                cbDeleteOnlyAuto.IsChecked = true;
            }

            // With neither auto-delete rule on, the only-automatic option is greyed out, but its
            // checked state is kept.
            if (cbDays.IsChecked == false && cbSize.IsChecked == false)
            {
                cbDeleteOnlyAuto.IsEnabled = false;
            }

            long nShowAutoBackupNotification;
            VSSettings.VSGetSettings("General\\", "Auto Backup Notification", out nShowAutoBackupNotification, VSSettings.DEF_SHOW_AUTO_BACKUP_NOTIFY);
            // Only exactly 1 checks the box. Any other value leaves it unchecked, and a later save
            // writes 0 unless the user checks it.
            if (nShowAutoBackupNotification == 1)
            {
                cbShowAutoBackupNotification.IsChecked = true;
            }
        }

        /// <summary>
        /// The folder path is stored before any move. ShowDialog blocks the caller until the wait
        /// dialog closes, and the auto-delete values are written after that.
        /// </summary>
        public virtual bool SaveSettings()
        {
            if (bPageLoaded == false)
            {
                return false;
            }

            bool bRes = false;
            // Backup Path
            VSSettings.VSSetSettings("Backup\\", "BackupPath", txtBackupFolder.Text);
            // CompareTo uses the current culture and is case-sensitive, so changing only the case,
            // e.g. C:\Backups to c:\Backups, still counts as a change and starts a move.
            if (strOldBackupPath.CompareTo(txtBackupFolder.Text) != 0)
            {
                bRes = true; // CHANGE HAS OCCURED
                // copy old backups into the new folder
                String strNewBackupFolder = txtBackupFolder.Text;
                // The main window is blurred while the modal dialog runs; the worker removes the
                // blur at the end.
                Dlg_Please_Wait dlgPleaseWait = new Dlg_Please_Wait("");
                dlgPleaseWait.bAutoClose = true;
                Application.Current.MainWindow.Effect = new System.Windows.Media.Effects.BlurEffect();
                dlgPleaseWait.Owner = Application.Current.MainWindow;
                // The new folder was copied into a local first because the worker thread cannot
                // read a WPF control. The thread is not started here but handed to the dialog.
                dlgPleaseWait.threadWork = new Thread(() =>
                {
                    try
                    {
                        // An exception from the wait is swallowed and the move goes on; with
                        // AbandonedMutexException the thread still owns the mutex.
                        VSSettings.mutexBackup.WaitOne();
                    }
                    catch
                    {
                    }
                    try
                    {
                        if (!Directory.Exists(strNewBackupFolder))
                        {
                            Directory.CreateDirectory(strNewBackupFolder);
                        }

                        // backups.dat in the old folder lists the backups. Each entry is moved
                        // from the old root to the new one.
                        List<Utils.Utils.BackupGridItem> backupList = Utils.Utils.LoadBackups(Utils.Utils.GetBackupsFile(strOldBackupPath));
                        for (int i = 0; i < backupList.Count; i++)
                        {
                            Utils.Utils.MoveBackup(backupList[i], strOldBackupPath, strNewBackupFolder);
                        }
                        // backups.dat
                        {
                            string sourceFile = Utils.Utils.GetBackupsFile(strOldBackupPath);
                            if (File.Exists(sourceFile))
                            {
                                // The destination is the lowercased source path with the
                                // lowercased old folder replaced by the new one. For old
                                // C:\Backups\ and new D:\Bak\, c:\backups\pc\s-1\backups\backups.dat becomes
                                // D:\Bak\pc\s-1\backups\backups.dat. Copying with overwrite and then deleting the
                                // source acts as a move that replaces any existing file.
                                Directory.CreateDirectory(Utils.Utils.GetBackupRoot(strNewBackupFolder));
                                File.Copy(sourceFile, sourceFile.ToLower().Replace(strOldBackupPath.ToLower(), strNewBackupFolder), true);
                                File.Delete(sourceFile);
                            }
                        }

                        // "last" folder - last snapshot
                        if (Directory.Exists(strOldBackupPath + "\\Last"))
                        {
                            // The Last snapshot is copied recursively, then the old folder is
                            // deleted with its contents.
                            Utils.Utils.CopyFilesRecursively(strOldBackupPath + "\\Last", strNewBackupFolder + "\\Last");
                            Directory.Delete(strOldBackupPath + "\\Last", true);
                        }

                        // update backups.dat
                        Utils.Utils.SaveBackups(backupList);
                        strOldBackupPath = strNewBackupFolder;
                    }
                    catch (AbandonedMutexException)
                    {
                    }
                    catch (Exception)
                    {
                        // A failed move, e.g. on a locked file or a folder that cannot be
                        // created, sets the backup folder back unless backups.dat already moved.
                        if (!File.Exists(Utils.Utils.GetBackupsFile(strNewBackupFolder)))
                            VSSettings.VSSetSettings("Backup\\", "BackupPath", strOldBackupPath);
                    }
                    finally
                    {
                        // Released on the worker itself, since mutex ownership belongs to the
                        // thread that acquired it.
                        VSSettings.mutexBackup.ReleaseMutex();
                    }

                    // Dialog and window objects belong to the UI thread, so the finish steps are
                    // marshalled there. Application.Current is checked for null first.
                    this.Dispatcher.Invoke(() =>
                    {
                        dlgPleaseWait.Finish("", 0, "", "");
                        if (Application.Current != null)
                            Application.Current.MainWindow.Effect = null;
                    });
                });
                dlgPleaseWait.ShowDialog();
            }

            // An empty box takes the default, as in its TextChanged handler.
            if (txtDays.Text.Length == 0) txtDays.Text = VSSettings.DEF_AUTO_DEL_DAYS.ToString();
            if (txtSize.Text.Length == 0) txtSize.Text = VSSettings.DEF_AUTO_DEL_SIZE.ToString();
            // Auto Delete Days
            if (cbDays.IsChecked == true)
            {
                // The input filter and the TextChanged handler keep this text to digits within the
                // range of long.
                VSSettings.VSSetSettings("Backup\\", "Auto Delete Days", long.Parse(txtDays.Text));
            }
            else
            {
                // 0 is what Page_Loaded reads back as disabled.
                VSSettings.VSSetSettings("Backup\\", "Auto Delete Days", 0);
            }

            // Auto Delete Size
            if (cbSize.IsChecked == true)
            {
                VSSettings.VSSetSettings("Backup\\", "Auto Delete Size", long.Parse(txtSize.Text));
            }
            else
            {
                VSSettings.VSSetSettings("Backup\\", "Auto Delete Size", 0);
            }

            // Saved as 1 or 0 whether or not the checkbox is enabled.
            if (cbDeleteOnlyAuto.IsChecked == true)
            {
                VSSettings.VSSetSettings("Backup\\", "Auto Delete Only Auto", 1);
            }
            else
            {
                VSSettings.VSSetSettings("Backup\\", "Auto Delete Only Auto", 0);
            }

            if (cbShowAutoBackupNotification.IsChecked == true)
            {
                VSSettings.VSSetSettings("General\\", "Auto Backup Notification", 1);
            }
            else
            {
                VSSettings.VSSetSettings("General\\", "Auto Backup Notification", 0);
            }
            return bRes;
        }

        /// <summary>
        /// Shared by txtDays and txtSize in the XAML. Any typed text containing a non-digit is
        /// rejected, so "12" passes while "1a" or "-" is dropped.
        /// </summary>
        private void NumberTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var nonDigits = new Regex("[^0-9]+");
            e.Handled = nonDigits.IsMatch(e.Text);
        }

        /// <summary>
        /// The only-automatic option is enabled whenever at least one auto-delete rule is checked.
        /// </summary>
        private void cbDays_Checked(object sender, RoutedEventArgs e)
        {
            txtDays.IsEnabled = true;
            cbDeleteOnlyAuto.IsEnabled = true;
        }

        /// <summary>
        /// Same as cbSize_Unchecked with the roles of the two checkboxes swapped.
        /// </summary>
        private void cbDays_Unchecked(object sender, RoutedEventArgs e)
        {
            txtDays.IsEnabled = false;
            if (cbSize.IsChecked == false)
            {
                cbDeleteOnlyAuto.IsEnabled = false;
            }
            else
            {
                cbDeleteOnlyAuto.IsEnabled = true;
            }
        }

        private void cbSize_Checked(object sender, RoutedEventArgs e)
        {
            txtSize.IsEnabled = true;
            cbDeleteOnlyAuto.IsEnabled = true;
        }

        private void cbSize_Unchecked(object sender, RoutedEventArgs e)
        {
            txtSize.IsEnabled = false;
            if (cbDays.IsChecked == false)
            {
                cbDeleteOnlyAuto.IsEnabled = false;
            }
            else
            {
                cbDeleteOnlyAuto.IsEnabled = true;
            }
        }

        /// <summary>
        /// The box changes only when the user confirms with OK; cancelling keeps the current text.
        /// </summary>
        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog();

            dlg.SelectedPath = txtBackupFolder.Text;
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                txtBackupFolder.Text = dlg.SelectedPath;
            }
        }

        /// <summary>
        /// Clearing the box refills it with the default. A value beyond long.MaxValue, e.g.
        /// 99999999999999999999, makes Parse throw, and the text is reset too. Setting Text here
        /// raises TextChanged again, which then parses the default.
        /// </summary>
        private void DaysTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox txt = sender as TextBox;

            if (txt == null)
            {
                return;
            }

            if (String.IsNullOrEmpty(txt.Text))
            {
                txt.Text = VSSettings.DEF_AUTO_DEL_DAYS.ToString();
                return;
            }
            try
            {
                long days = Int64.Parse(txt.Text);
            }
            catch
            {
                txt.Text = VSSettings.DEF_AUTO_DEL_DAYS.ToString();
            }
        }

        /// <summary>
        /// Same as DaysTextBox_TextChanged, but falls back to DEF_AUTO_DEL_SIZE.
        /// </summary>
        private void SizeTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox txt = sender as TextBox;

            if (txt == null)
            {
                return;
            }

            if (String.IsNullOrEmpty(txt.Text))
            {
                txt.Text = VSSettings.DEF_AUTO_DEL_SIZE.ToString();
                return;
            }
            try
            {
                long newSize = Int64.Parse(txt.Text);
            }
            catch
            {
                txt.Text = VSSettings.DEF_AUTO_DEL_SIZE.ToString();
            }
        }
    }
}
