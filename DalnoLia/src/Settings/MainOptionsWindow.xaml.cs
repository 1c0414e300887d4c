/*
 * Hosts five option pages behind a left-hand menu; the menu entries and the page objects are kept
 * in two lists filled in the same order, so one index selects both. OK asks every page to save and
 * reports through DialogResult whether any page changed, while Cancel reapplies the stored theme
 * and font size. Export writes the application's registry key and the two list files into a
 * temporary folder and zips it into the chosen file. Import unzips such a file, loads the registry
 * file with reg.exe, replaces or removes the local lists, then restarts the application once the
 * wait dialog closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Diagnostics;
using DalnoLia.Utils;
using System.Collections.Generic;
using System;
using DalnoLia.Helper_Dialogs;
using Microsoft.Win32;
using System.IO.Compression;
using System.IO;

namespace DalnoLia.Settings
{
    /// <summary>
    /// Interaction logic for MainOptionsWindow.xaml
    /// </summary>
    public partial class MainOptionsWindow : Window
    {
        /// <summary>
        /// Page objects in the same order as the menu entries; a menu index is used directly as an
        /// index into this list.
        /// </summary>
        List<object> m_Pages;   //Pages control
        Page_Options_General m_OpGeneral;
        Page_Options_View m_OpView;
        Page_Options_Cleaner m_OpCleaner;
        Page_Options_Watcher m_OpWatcher;
        Page_Options_Backup m_OpBackup;

        /// <summary>
        /// Screen mouse position and window Top/Left captured when a drag starts; each move is
        /// computed as an offset from these.
        /// </summary>
        System.Drawing.Point dragStartMousePos = new System.Drawing.Point();
        double dragStartTop = 0;
        double dragStartLeft = 0;

        public MainOptionsWindow()
        {
            InitializeComponent();
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            // Clears errors collected by the option pages so each opening of the dialog starts
            // without stale ones.
            ErrorsInOptions.Instance.ResetErrors();

            m_Pages = new List<object>();
            Title = (string)App.Current.Resources["Options"];
            List<MainMenuItem> menuItems = new List<MainMenuItem>();
            menuItems.Add(new MainMenuItem { strTitle = (string)App.Current.Resources["General"], strImage = "pack://application:,,,/Res/options_general.png" });
            // Each page is added to m_Pages right after its menu entry, so keep the two Add calls
            // paired when adding or reordering pages.
            m_OpGeneral = new Page_Options_General();
            m_OpGeneral.mainOptionsWindow = this;
            m_Pages.Add(this.m_OpGeneral);
            menuItems.Add(new MainMenuItem { strTitle = (string)App.Current.Resources["Registry Cleaner"], strImage = "pack://application:,,,/Res/registry_cleaner.png" });
            m_OpCleaner = new Page_Options_Cleaner();
            m_Pages.Add(this.m_OpCleaner);
            menuItems.Add(new MainMenuItem { strTitle = (string)App.Current.Resources["Registry Watcher"], strImage = "pack://application:,,,/Res/registry_watcher.png" });
            m_OpWatcher = new Page_Options_Watcher();
            m_Pages.Add(this.m_OpWatcher);
            menuItems.Add(new MainMenuItem { strTitle = (string)App.Current.Resources["Backup Center"], strImage = "pack://application:,,,/Res/backup_manager.png" });
            m_OpBackup = new Page_Options_Backup();
            m_Pages.Add(this.m_OpBackup);
            menuItems.Add(new MainMenuItem { strTitle = (string)App.Current.Resources["View"], strImage = "pack://application:,,,/Res/options_view.png" });
            m_OpView = new Page_Options_View();
            m_Pages.Add(this.m_OpView);
            
            // The first page is shown directly because setting SelectedIndex alone does not put
            // content into the frame.
            m_listMenu.ItemsSource = menuItems;
            m_listMenu.SelectedIndex = 0;
            m_FramePages.Content = m_Pages[0];
        }

        //Select page
        public void SetActivePage(Type typePage)
        {
            // Matches the exact runtime type, not base types; if no page has that type, the
            // current selection and page stay unchanged.
            for (int i = 0; i < m_Pages.Count; i++)
            {
                if (m_Pages[i].GetType() == typePage)
                {
                    m_listMenu.SelectedIndex = i;
                    m_FramePages.Content = m_Pages[i];
                    return;
                }
            }
        }

        //List Box Click Event
        private void listMenu_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Finds the ListBoxItem that contains the clicked element; clicks on empty list space
            // give null and change nothing.
            ListBoxItem item = ItemsControl.ContainerFromElement(sender as ListBox,
                e.OriginalSource as DependencyObject) as ListBoxItem;
            if (item != null)
            {
                // Content is the MainMenuItem, so its index in the items equals the matching
                // page's index in m_Pages.
                int iSelectedIndex = m_listMenu.Items.IndexOf(item.Content);
                m_FramePages.Content = m_Pages[iSelectedIndex];
            }
        }
        //Window Source Initialized
        protected override void OnSourceInitialized(EventArgs e)
        {
            IconHelper.RemoveIcon(this);
        }
        //Close Button
        private void btn_Cancel_Click(object sender, RoutedEventArgs e)
        {
            //set theme, font
            string theme;
            // Re-reads the saved theme and font size, falling back to the defaults, and reapplies
            // them before closing.
            VSSettings.VSGetSettings(@"General\", "Theme", out theme, VSSettings.DEF_THEME);
            Utils.Utils.SetTheme(theme);
            long fontSize;
            VSSettings.VSGetSettings(@"General\", "Font Size", out fontSize, VSSettings.DEF_FONT_SIZE);
            Utils.Utils.SetFontSize(fontSize);
            // Setting DialogResult throws if the window was not opened with ShowDialog; the
            // finally still closes it in that case.
            try
            {
                DialogResult = false;
            }
            finally
            {
                Close();
            }
        }

        //Save button
        private void btn_Ok_Click(object sender, RoutedEventArgs e)
        {
            bool bSetChanged = false;
            // Every page is saved even after one reports a change, since the loop does not stop
            // early; each page must implement IControlOption or the cast throws.
            foreach (var page in m_Pages)
            {
                if (((IControlOption)page).SaveSettings())
                    bSetChanged = true;
            }
            // True only if at least one page reported that its settings changed.
            DialogResult = bSetChanged;
            Close();
        }

        private void CommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Bound to the minimize command; minimizes this window and also minimizes the main window
        /// through its own status-saving method.
        /// </summary>
        private void CommandBinding_Executed_Minimize(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.MinimizeWindow(this);
            if (Application.Current.MainWindow is MainWindow mainWnd)
            {
                mainWnd.MinimizeAndSaveWindowStatus();
            }
        }

        private void CommandBinding_Executed_Maximize(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.MaximizeWindow(this);
        }

        private void CommandBinding_Executed_Restore(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.RestoreWindow(this);
        }

        private void CommandBinding_Executed_Close(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.CloseWindow(this);
        }

        /// <summary>
        /// Each time this dialog gains focus, the main window is restored as well.
        /// </summary>
        private void Window_Activated(object sender, EventArgs e)
        {
            if (Application.Current.MainWindow is MainWindow mainWnd)
            {
                mainWnd.RestoreAndLoadWindowStatus();
            }
        }

        private void Window_StateChanged(object sender, EventArgs e)
        {
            // Swaps which caption button is visible so only Restore shows while maximized and only
            // Maximize shows otherwise.
            if (this.WindowState == WindowState.Maximized)
            {
                this.MainWindowBorder.BorderThickness = new Thickness(8);
                this.RestoreButton.Visibility = Visibility.Visible;
                this.MaximizeButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                this.MainWindowBorder.BorderThickness = new Thickness(3, 0, 3, 3);
                this.RestoreButton.Visibility = Visibility.Collapsed;
                this.MaximizeButton.Visibility = Visibility.Visible;
            }
        }

        private void parentContainer_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            UIElement target = sender as UIElement;
            if (target == null) return;
            //capture mous position
            dragStartMousePos = System.Windows.Forms.Control.MousePosition;
            dragStartTop = this.Top;
            dragStartLeft = this.Left;

            // Capturing the mouse keeps MouseMove arriving even when the cursor leaves the title
            // bar during a fast drag.
            target.MouseMove += Target_MouseMove;
            target.CaptureMouse();
        }

        private void Target_MouseMove(object sender, MouseEventArgs e)
        {
            UIElement target = sender as UIElement;
            if (target == null) return;
            // The drag ends on the first move seen after the left button is up; the handler is
            // removed so repeated drags do not stack handlers.
            if (e.LeftButton == MouseButtonState.Released)
            {
                target.MouseMove -= Target_MouseMove;
                target.ReleaseMouseCapture();

                return;
            }
            //move
            System.Drawing.Point absoluteMousePos = System.Windows.Forms.Control.MousePosition;
            int movedX = absoluteMousePos.X - dragStartMousePos.X;
            int movedY = absoluteMousePos.Y - dragStartMousePos.Y;
            // The cursor moves in pixels, the window in DIPs: the offsets are scaled by the DPI.
            movedX = (int)(movedX / System.Windows.Media.VisualTreeHelper.GetDpi(this).DpiScaleX);
            movedY = (int)(movedY / System.Windows.Media.VisualTreeHelper.GetDpi(this).DpiScaleY);

            this.Left = dragStartLeft + movedX;

            // Keeps the top edge above the bottom of the work area; e.g. with height 1040, start
            // Top 900 and a 200 move, 1100 is not below 1030, so Top becomes 1030.
            if (dragStartTop + movedY < SystemParameters.WorkArea.Height - 10) this.Top = dragStartTop + movedY;
            else this.Top = SystemParameters.WorkArea.Height - 10;

            // Only when the work area starts below the screen top (such as a taskbar at the top)
            // is Top held at least 5 below that edge.
            if (SystemParameters.WorkArea.Top > 0)
            {
                if (dragStartTop + movedY < (SystemParameters.WorkArea.Top + 5)) this.Top = SystemParameters.WorkArea.Top + 5;
            }
        }

        private void parentContainer_MouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        //export settings
        private void btnExportAll_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog saveFile = new SaveFileDialog();
            saveFile.InitialDirectory = Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
            saveFile.Filter = "RRC settings|*.rrcset";

            if (saveFile.ShowDialog() != true)
                return;

            string strPath = saveFile.FileName;

            //export all
            string path = Utils.Utils.VSGetTempPath();
            // Tick count gives each export its own temporary folder name.
            path += DateTime.Now.Ticks.ToString() + @"\";
            Directory.CreateDirectory(path);

            string excludeListPath = Utils.Utils.appDirPath + @"exludeList.dat";
            string includeListPath = Utils.Utils.appDirPath + @"includeList.dat";

            var dlgPleaseWait = new Dlg_Please_Wait("");
            Application.Current.MainWindow.Effect = new System.Windows.Media.Effects.BlurEffect();
            dlgPleaseWait.Owner = this;
            // Blurring both windows and disabling hit testing blocks input until the wait dialog
            // closes and ExportWaitDialog_Closed undoes it.
            IsHitTestVisible = false;
            Effect = new System.Windows.Media.Effects.BlurEffect();
            dlgPleaseWait.Show();
            dlgPleaseWait.Closed += ExportWaitDialog_Closed;

            Utils.Utils.ExportRegistryKey(@"HKEY_CURRENT_USER\SOFTWARE\VS Dorrilix Group\Dorrilix Registry Cleaner", path + "rrc_reg");

            // List files are included only if they exist, so an archive may hold just the registry
            // file.
            if (File.Exists(excludeListPath))
                File.Copy(excludeListPath, path + @"exludeList.dat", true);
            if (File.Exists(includeListPath))
                File.Copy(includeListPath, path + @"includeList.dat", true);

            // ZipFile.CreateFromDirectory throws if the target file already exists, so an existing
            // file is removed first.
            if (File.Exists(strPath))
                Utils.Utils.VSDeleteFileSync(strPath);

            ZipFile.CreateFromDirectory(path, strPath);
            Utils.Utils.VSDeleteDirectory(path, true);
            dlgPleaseWait.Finish("", 0, "", "success.png");
        }

        /// <summary>
        /// Runs when the wait dialog closes; removes the blur and re-enables input set up by
        /// export.
        /// </summary>
        private void ExportWaitDialog_Closed(object? sender, EventArgs e)
        {
            if (Application.Current != null)
                Application.Current.MainWindow.Effect = null;

            IsHitTestVisible = true;
            Effect = null;
        }

        //import settings
        private void btnImportAll_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFile = new OpenFileDialog();
            openFile.InitialDirectory = Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
            openFile.Filter = "RRC settings|*.rrcset";

            if (openFile.ShowDialog() != true)
                return;

            string strPath = openFile.FileName;

            //import all
            string path = Utils.Utils.VSGetTempPath();
            path += DateTime.Now.Ticks.ToString() + @"\";
            Directory.CreateDirectory(path);

            string excludeListPath = Utils.Utils.appDirPath + @"exludeList.dat";
            string includeListPath = Utils.Utils.appDirPath + @"includeList.dat";
            
            var dlgPleaseWait = new Dlg_Please_Wait("");
            Application.Current.MainWindow.Effect = new System.Windows.Media.Effects.BlurEffect();
            dlgPleaseWait.Owner = this;
            IsHitTestVisible = false;
            Effect = new System.Windows.Media.Effects.BlurEffect();
            dlgPleaseWait.Show();
            dlgPleaseWait.Closed += ImportWaitDialog_Closed;

            // The archive is expected to hold the registry file named rrc_reg at its root, as
            // export writes it.
            ZipFile.ExtractToDirectory(strPath, path);

            using (Process regProcess = new Process())
            {
                regProcess.StartInfo.FileName = @"reg.exe";
                regProcess.StartInfo.UseShellExecute = false;
                regProcess.StartInfo.RedirectStandardOutput = true;
                regProcess.StartInfo.RedirectStandardError = true;
                regProcess.StartInfo.CreateNoWindow = true;
                // The path is quoted so folders with spaces reach reg.exe as one argument.
                regProcess.StartInfo.Arguments = "import \"" + path + "rrc_reg\"";

                regProcess.Start();

                // Output is read and discarded; with redirection on, the process is waited for
                // only after its streams are read.
                regProcess.StandardOutput.ReadToEnd();
                regProcess.StandardError.ReadToEnd();

                regProcess.WaitForExit();
            }

            // A list missing from the archive causes the local list to be deleted, so local lists
            // end up matching the archive; File.Delete does not throw when the file is absent.
            if (File.Exists(path + @"exludeList.dat"))
                File.Copy(path + @"exludeList.dat", excludeListPath, true);
            else
                File.Delete(excludeListPath);
            if (File.Exists(path + @"includeList.dat"))
                File.Copy(path + @"includeList.dat", includeListPath, true);
            else
                File.Delete(includeListPath);

            Utils.Utils.VSDeleteDirectory(path, true);
            dlgPleaseWait.Finish("Settings imported! Dorrilix Registry Cleaner will restart to apply them!", 0, "", "success.png");
        }

        /// <summary>
        /// Runs when the import wait dialog closes; besides undoing the blur, it closes this window
        /// if owned and restarts the application.
        /// </summary>
        private void ImportWaitDialog_Closed(object? sender, EventArgs e)
        {
            if (Application.Current != null)
                Application.Current.MainWindow.Effect = null;

            IsHitTestVisible = true;
            Effect = null;

            if (Owner != null)
            {
                Close();
            }

            // The mutex is released and disposed before restart; any failure, such as releasing a
            // mutex this thread does not own, is ignored.
            try
            {
                App.mutexAppInstances.ReleaseMutex();
                App.mutexAppInstances.Dispose();
            }
            catch
            {
            }

            Utils.Utils.isAppClosing = true;
            Utils.Utils.RestartApplication();
        }
    }

    /// <summary>
    /// Menu entry data; the XAML item template binds its image and text to these two properties.
    /// </summary>
    public class MainMenuItem
    {
        public string strImage { get; set; }

        public string strTitle { get; set; }
    }
}
