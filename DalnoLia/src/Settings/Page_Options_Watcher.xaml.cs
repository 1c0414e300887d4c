/*
 * Edits the watcher settings under the "Watcher\" key: the largest size allowed for the logs
 * folder, whether watching stops when the application closes, and the logs folder path. OnLoaded
 * fills the controls once and binds the path box to a PathTextBoxViewModel, whose validation
 * reports invalid folders to the shared ErrorsInOptions counter. SaveSettings writes all three
 * values. When the folder has changed, it also runs a worker thread behind a modal wait dialog:
 * the worker takes the log mutex, pauses the realtime watcher, moves the regchanges_N.dat files to
 * the new folder and restores the pause state. The size box accepts only digits and falls back to
 * the default when it is empty or cannot be parsed.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;

using Microsoft.Win32;

using DalnoLia.Utils;
using DalnoLia.Helper_Dialogs;

namespace DalnoLia.Settings
{
    /// <summary>
    /// Interaction logic for Page_Options_Watcher.xaml
    /// </summary>
    //---------------------------------------------------------------------
    public partial class Page_Options_Watcher : Page, ISettingsPage
    {
    #region Private members
        /// <summary>
        /// Set by the first OnLoaded; SaveSettings writes nothing before it is set.
        /// </summary>
        private bool bLoaded = false;
        /// <summary>
        /// Destination folder for the move; SaveSettings sets it before the worker thread reads it.
        /// </summary>
        private string strSaveLogsFolder = "";
        /// <summary>
        /// Folder read at load; it is both the source of the moved files and the value the new path
        /// is compared with.
        /// A completed move sets it to the new folder, so a later save moves the logs from there.
        /// </summary>
        private string strInitialLogsFolder = "";
    #endregion
        public Page_Options_Watcher()
        {
            InitializeComponent();
        }

        //---------------------------------------------------------------------
    #region UI Interface
        //---------------------------------------------------------------------
        void OnLoaded(object sender, RoutedEventArgs e)
        {
            // On later loads the controls are kept as they are; if the options have validation
            // errors, clearing and restoring the DataContext rebinds the path box, so WPF queries
            // the view model again and shows the error.
            if (bLoaded)
            {
                // Workaround
                if (ErrorsInOptions.Instance.HasErrors)
                {
                    var dataContext = txtRWFolder.DataContext;
                    txtRWFolder.DataContext = null;
                    txtRWFolder.DataContext = dataContext;
                }
                return;
            }

            bLoaded = true;
            
            // Max folder size
            long maxFolderSize = VSSettings.DEF_LOGS_FOLDER_MAX_SIZE;
            VSSettings.VSGetSettings("Watcher\\", "Logs folder max size", out maxFolderSize, VSSettings.DEF_LOGS_FOLDER_MAX_SIZE);
            txtSize.Text = maxFolderSize.ToString();
            // Logs path
            string strWatcherLogsPath;
            strWatcherLogsPath = Utils.Utils.rwLogsPath;
            // The free version hides the stop-on-close option, so the checkbox stays unchecked and
            // SaveSettings stores 0 for it.
            if (Utils.Utils.IsFreeVersion)
            {
                cbDoNotWatch.Visibility = Visibility.Hidden;
            }
            else
            {
                // Do not watch
                if (VSSettings.VSGetBoolSettings("Watcher\\", "Stop Watcher on app close", VSSettings.DEF_RW_STOP_ON_CLOSE))
                    cbDoNotWatch.IsChecked = true;
            }

            // The post-increment gives each view model created here its own index into
            // ErrorsInOptions, so errors from different option fields are counted separately.
            txtRWFolder.DataContext = new PathTextBoxViewModel(ErrorsInOptions.nCurrentOption++, strWatcherLogsPath);
            // Setting Text pushes the path into FolderPath through the binding, which updates on
            // every change and runs validation.
            txtRWFolder.Text = strWatcherLogsPath;

            strInitialLogsFolder = strWatcherLogsPath;
        }
        //---------------------------------------------------------------------
        public virtual bool SaveSettings()
        {
            if (!bLoaded)
                return false;

            // Max folder size
            VSSettings.VSSetSettings("Watcher\\", "Logs folder max size", Int64.Parse(txtSize.Text));
            // do not watch
            bool bFolderChanged = false;
            // IsChecked is a nullable bool, so only an explicit true stores 1; false or null both
            // store 0.
            if (cbDoNotWatch.IsChecked == true) VSSettings.VSSetSettings("Watcher\\", "Stop Watcher on app close", 1);
            else VSSettings.VSSetSettings("Watcher\\", "Stop Watcher on app close", 0);
            // Logs path
            VSSettings.VSSetSettings("Watcher\\", "Watcher logs path", txtRWFolder.Text);
            // Any difference in the text counts as a change and starts the move, even one only in
            // letter case.
            if (strInitialLogsFolder.CompareTo(txtRWFolder.Text) != 0)
            {
                bFolderChanged = true;
                strSaveLogsFolder = txtRWFolder.Text;
                // Move the logs to the new folder
                var waitDialog = new Dlg_Please_Wait("");
                waitDialog.bAutoClose = true;
                Application.Current.MainWindow.Effect = new System.Windows.Media.Effects.BlurEffect();
                waitDialog.Owner = Application.Current.MainWindow;
                waitDialog.threadWork = new System.Threading.Thread(() =>
                {
                    // Wait file free
                    try
                    {
                        // The named mutex is shared with whatever reads the watcher log; it is
                        // created on first use, and WaitOne blocks until the log is free. Failures
                        // here are swallowed, so the move is still attempted.
                        if (VSSettings.mutexRWreadingLog == null)
                            VSSettings.mutexRWreadingLog = new System.Threading.Mutex(false, VSSettings.strRWreadingLogMutexID);
                        VSSettings.mutexRWreadingLog.WaitOne();
                    }
                    catch { }

                    // Pauses the realtime watcher only if it was running and records this in
                    // nPause, so the finally block resumes it only in that case; a pause the user
                    // set stays in place.
                    long nPause = 0;
                    VSSettings.VSGetSettings("Watcher\\", "Pause realtime watcher", out nPause, 0);
                    if (nPause == 0)
                    {
                        VSSettings.VSSetSettings("Watcher\\", "Pause realtime watcher", 1);
                        VSSettings.evWatchedPauseChanged.Set();
                    }

                    System.Threading.Thread.Sleep(200); // Time to write some changes if there are changes

                    // Move watcher logs
                    try
                    {
                        if (!System.IO.Directory.Exists(strSaveLogsFolder))
                            System.IO.Directory.CreateDirectory(strSaveLogsFolder);

                        string strDataPath = Utils.Utils.portDataPath;
                        string strFile = "WatchedSrv.txt";
                        if (!System.IO.Directory.Exists(strDataPath))
                            System.IO.Directory.CreateDirectory(strDataPath);
                        string strSrvLogFile = System.IO.Path.Combine(strDataPath, strFile);
                        if (System.IO.File.Exists(strSrvLogFile))
                        {
                            string[] strListFiles = null;
                            using (System.IO.StreamReader sr = new System.IO.StreamReader(strSrvLogFile))
                            {
                                // Each non-empty line of WatchedSrv.txt counts as one log file;
                                // e.g. three lines move regchanges_0.dat, regchanges_1.dat and
                                // regchanges_2.dat. If WatchedSrv.txt is missing, nothing is
                                // moved.
                                strListFiles = sr.ReadToEnd().Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                            }

                            int nFilesCount = strListFiles.Length;
                            for (int nId = 0; nId < nFilesCount; ++nId)
                            {
                                string strOldFileName = "regchanges_" + nId.ToString() + ".dat";
                                string strLogFilePath = System.IO.Path.Combine(strInitialLogsFolder, strOldFileName);

                                string strNewFileName = "regchanges_" + nId.ToString() + ".dat";
                                string strNewFileLogPath = System.IO.Path.Combine(strSaveLogsFolder, strNewFileName);

                                if (System.IO.File.Exists(strLogFilePath))
                                {
                                    // Copying with overwrite and then deleting replaces a file of
                                    // the same name already in the new folder; files that are
                                    // missing from the old folder are skipped.
                                    System.IO.File.Copy(strLogFilePath, strNewFileLogPath, true);
                                    System.IO.File.Delete(strLogFilePath);
                                }
                            }
                        }
                        strInitialLogsFolder = strSaveLogsFolder;
                    }
                    catch (System.Threading.AbandonedMutexException)
                    {
                        // do nothing
                    }
                    catch (Exception)
                    {
                        // A failed move, e.g. on a locked file, sets the logs path back to the
                        // folder it moves from, which keeps the logs not yet moved.
                        VSSettings.VSSetSettings("Watcher\\", "Watcher logs path", strInitialLogsFolder);
                    }
                    finally
                    {
                        // Releases the log mutex and, if this thread paused the watcher, resumes
                        // it and signals the change, even when the move threw.
                        VSSettings.mutexRWreadingLog.ReleaseMutex();
                        if (nPause == 0)
                        {
                            VSSettings.VSSetSettings("Watcher\\", "Pause realtime watcher", 0);
                            VSSettings.evWatchedPauseChanged.Set();
                        }
                    }

                    // UI objects belong to the dispatcher thread, so finishing the wait dialog and
                    // removing the blur are marshalled back to it with Dispatcher.Invoke.
                    Dispatcher.Invoke(new Action(() =>
                    {
                        waitDialog.Finish("", 0, "", "");

                        if (Application.Current != null)
                            Application.Current.MainWindow.Effect = null;
                    }));
                });
                // SaveSettings does not return until the modal wait dialog closes.
                waitDialog.ShowDialog();
            }

            // True only when the logs folder path changed.
            return bFolderChanged;

        }

        //---------------------------------------------------------------------
        // ONLY NUMBERS
        private void MaxSizeTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Setting e.Handled to true rejects typed text that contains any non-digit, such as
            // "5a" or "-"; pasted text does not raise this event and is handled by MaxSizeTextBox_TextChanged
            // instead.
            Regex regex = new Regex("[^0-9]+"); //regex that matches disallowed text

            e.Handled = regex.IsMatch(e.Text);
        }

        //---------------------------------------------------------------------
        private void MaxSizeTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox box = sender as TextBox;
            if (box == null)
                return;

            // Empty text, or text that Int64.Parse rejects, such as twenty digits that overflow,
            // is replaced with the default. Assigning Text raises TextChanged again, but the
            // default parses, so it stops there.
            if (String.IsNullOrEmpty(box.Text))
            {
                box.Text = VSSettings.DEF_LOGS_FOLDER_MAX_SIZE.ToString();
            }
            else
            {
                try
                {
                    long lVal = Int64.Parse(box.Text);
                }
                catch
                {
                    box.Text = VSSettings.DEF_LOGS_FOLDER_MAX_SIZE.ToString();
                }
            }
        }
        //---------------------------------------------------------------------
        private void BrowseFolders(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog fbDlg = new System.Windows.Forms.FolderBrowserDialog();

            // The dialog opens at the current path; on OK the chosen path goes into the text box,
            // and the binding validates it again.
            fbDlg.SelectedPath = txtRWFolder.Text;
            if (fbDlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                txtRWFolder.Text = fbDlg.SelectedPath;
            }
        }
        //---------------------------------------------------------------------
    #endregion
        //---------------------------------------------------------------------

    }

    //---------------------------------------------------------------------
    // Another way to do the data binding validation
    public class PathTextBoxViewModel : INotifyPropertyChanged, IDataErrorInfo
    {
        private bool _IsReadOnly;
        /// <summary>
        /// When true, the indexer skips validation and reports no error.
        /// </summary>
        public bool IsReadOnly
        {
            get { return _IsReadOnly; }
            set { _IsReadOnly = value; }
        }
        /// <summary>
        /// This field's index into ErrorsInOptions.
        /// </summary>
        private int nOptionIndex;
        /// <summary>
        /// Path read from settings; while the value is unchanged it is never flagged, even if the
        /// folder has since been deleted.
        /// </summary>
        private string strInitialValue;
        public PathTextBoxViewModel(int nOptionIndex, string strInitialValue)
        {
            this.nOptionIndex = nOptionIndex;
            this.strInitialValue = strInitialValue;
            FolderPath = strInitialValue;
        }

        private string _FolderPath;
        public string FolderPath
        {
            get { return _FolderPath; }
            set { _FolderPath = value; }
        }
        
        /// <summary>
        /// No object-level error is ever reported; validation runs per property through the
        /// indexer.
        /// </summary>
        public string Error
        {
            get { return null; }
        }
        
        public string this[string columnName]
        {
            get
            {
                // Whatever column is asked for, a path is flagged only when it is invalid or
                // missing and also differs from the initial value; then this option's error count
                // is incremented, and every other outcome decrements it. E.g. an unchanged path to
                // a deleted folder gives no error, while typing a folder that does not exist gives
                // one.
                if (IsReadOnly || (FolderPath == null))
                    return null;

                if (!Utils.Utils.IsValidPath(FolderPath) || !System.IO.Directory.Exists(FolderPath))
                {
                    if (FolderPath.CompareTo(strInitialValue) != 0)
                    {
                        ErrorsInOptions.Instance.IncrementErrors(nOptionIndex);
                        return (string)Application.Current.Resources["Folder does not exist or path is invalid."];
                    }
                }
                ErrorsInOptions.Instance.DecrementErrors(nOptionIndex);

                return null;
            }
        }
        
        public event PropertyChangedEventHandler PropertyChanged;
        
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            // CallerMemberName fills in the calling member's name when no name is given.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
