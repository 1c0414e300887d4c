/*
 * Collects the details of a new registry backup: a name, a note, and either a full backup or one
 * registry key picked from a tree. The constructor stamps a default name and time and builds a
 * tree of the machine and its five hives. Selecting a tree node updates the key path box and,
 * until the user edits it, the note. It also enables or disables OK from the node's partial-backup
 * flag. On OK the input is checked, the per-machine, per-user backup folder is created, and the
 * static Page_Backup_Center.newBackupData is filled before DialogResult closes the window. The
 * rest is custom window chrome: minimize, maximize and close commands, and dragging the window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;
using Microsoft.Win32;
using DalnoLia.Helper_Dialogs;
using DalnoLia.MainPages;
using DalnoLia.Settings;
using DalnoLia.Utils;

namespace DalnoLia.Helper_Dialogs
{
    /// <summary>
    /// Interaction logic for Dlg_Backup_Details.xaml
    /// </summary>
    public partial class Dlg_Backup_Details : Window
    {
        /// <summary>
        /// Default name the constructor writes into txtName: the current culture's short date
        /// pattern, a space, then its short time pattern.
        /// </summary>
        string strDefName = null;
        /// <summary>
        /// Taken once at construction. onBtnOK uses it for every creation field and for the
        /// ticks-based folder or zip name, so the backup carries the time the dialog opened, not
        /// the time OK was pressed.
        /// </summary>
        DateTime dtDefTime;
        /// <summary>
        /// Together with bWasSetByApp, this tells apart note text set by tree selection from text
        /// typed by the user. Once the user edits the note, selecting nodes no longer overwrites
        /// it.
        /// </summary>
        bool bWasUserChangedNote = false;
        bool bWasSetByApp = false;
        /// <summary>
        /// Holds only machineNode. It is bound as the tree's ItemsSource and is also passed to
        /// SearchForPathAndSelect.
        /// </summary>
        List<TreeNode> treeRoot = new List<TreeNode>();
        private TreeNode machineNode;

        public Dlg_Backup_Details()
        {
            InitializeComponent();

            txtName.Text = strDefName = DateTime.Now.ToString(System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern + " " +
                                                System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern) ;
            dtDefTime = DateTime.Now;

            // Must come after InitializeComponent, because CreateTree assigns
            // ctrlTree.ItemsSource.
            CreateTree();

        }

        /// <summary>
        /// Builds a two-level tree: a machine node with no registry root, and one child per hive
        /// whose strFullPath is just the hive name.
        /// </summary>
        private void CreateTree()
        {
            // regRoot stays null here; onBtnOK relies on that to refuse the machine node as a
            // partial-backup target.
            machineNode = new TreeNode(false);
            machineNode.Name = Environment.MachineName;
            machineNode.regRoot = null;
            machineNode.strImage = "pack://application:,,,/Res/pc.png";

            TreeNode tn = new TreeNode(true);
            tn.Name = "HKEY_CLASSES_ROOT";
            tn.strRootName = "HKEY_CLASSES_ROOT";
            tn.strFullPath = tn.strRootName;
            tn.regRoot = Registry.ClassesRoot;
            tn.Parent = machineNode;
            tn.bIsWithLog = false;
            tn.bCanCreatePartialBackup = false;
            machineNode.Children.Add(tn);

            tn = new TreeNode(true);
            tn.Name = "HKEY_CURRENT_USER";
            tn.strRootName = "HKEY_CURRENT_USER";
            tn.strFullPath = tn.strRootName;
            tn.regRoot = Registry.CurrentUser;
            tn.Parent = machineNode;
            tn.bIsWithLog = false;
            machineNode.Children.Add(tn);

            tn = new TreeNode(true);
            tn.Name = "HKEY_LOCAL_MACHINE";
            tn.strRootName = "HKEY_LOCAL_MACHINE";
            tn.strFullPath = tn.strRootName;
            tn.regRoot = Registry.LocalMachine;
            tn.Parent = machineNode;
            tn.bIsWithLog = false;
            machineNode.Children.Add(tn);

            tn = new TreeNode(true);
            tn.Name = "HKEY_USERS";
            tn.strRootName = "HKEY_USERS";
            tn.strFullPath = tn.strRootName;
            tn.regRoot = Registry.Users;
            tn.Parent = machineNode;
            tn.bIsWithLog = false;
            machineNode.Children.Add(tn);

            tn = new TreeNode(true);
            tn.Name = "HKEY_CURRENT_CONFIG";
            tn.strRootName = "HKEY_CURRENT_CONFIG";
            tn.strFullPath = tn.strRootName;
            tn.regRoot = Registry.CurrentConfig;
            tn.Parent = machineNode;
            tn.bIsWithLog = false;
            tn.bCanCreatePartialBackup = false;
            machineNode.Children.Add(tn);

            // Expanded so the five hives show as soon as the dialog opens.
            machineNode.IsExpanded = true;

            treeRoot.Add(machineNode);

            ctrlTree.ItemsSource = treeRoot;

        }


        /// <summary>
        /// Checks run in order: name, then backup folder, then key selection for a partial backup.
        /// Each failure shows a message box and returns, leaving the dialog open. Only when all
        /// pass is newBackupData replaced and DialogResult set.
        /// </summary>
        private void onBtnOK(object sender, RoutedEventArgs e)
        {
            bool bIsFullBackup = cbFullBackup.IsChecked.Value;
            TreeNode tnSelected = ctrlTree.SelectedItem as TreeNode;

            // Only spaces are stripped, so a name of nothing but spaces counts as empty.
            if (txtName.Text.Replace(" ", "").Length == 0)
            {
                Dlg_MessageBox mb = new Dlg_MessageBox((string)Application.Current.Resources["Please enter name."], System.Drawing.SystemIcons.Warning, false, false, false, true);
                mb.Owner = this;
                // The owner is blurred while the modal message box is up, and the blur is cleared
                // after the box closes.
                this.Effect = new System.Windows.Media.Effects.BlurEffect();
                mb.ShowDialog();
                this.Effect = null;
                return;
            }
            
            string strPath;
            VSSettings.VSGetSettings(@"Backup\", "BackupPath", out strPath, VSSettings.DEF_BACKUP_PATH);
                        
            // Parts are joined without a separator after the setting, so the stored path must end
            // with a backslash. For example, "D:\Bk\" gives D:\Bk\<machine>\<user SID>\Backups.
            strPath = strPath + Environment.MachineName + @"\" + Utils.Utils.UserSID + @"\Backups";

            try
            {
                if (!Directory.Exists(strPath))
                {
                    // CreateDirectory also creates any missing parent folders.
                    Directory.CreateDirectory(strPath);
                }
            }
            catch
            {
                // Any exception from the check or the create lands here. After the message, the
                // main window's options are shown with true, and the dialog stays open.
                Dlg_MessageBox mb = new Dlg_MessageBox((string)Application.Current.Resources["Could not access the path. Please make sure it is valid and accessible."], System.Drawing.SystemIcons.Warning, false, false, false, true);
                mb.Owner = this;
                this.Effect = new System.Windows.Media.Effects.BlurEffect();
                mb.ShowDialog();
                this.Effect = null;
                ((MainWindow)Application.Current.MainWindow).ShowOptionsWindow(true);
                return;
            }

            if (!bIsFullBackup)
            {
                //NOTE: the root object is selectable
                if ((tnSelected == null) || (tnSelected.regRoot == null))
                {
                    Dlg_MessageBox mb = new Dlg_MessageBox((string)Application.Current.Resources["Please select key to backup."], System.Drawing.SystemIcons.Warning, false, false, false, true);
                    mb.Owner = this;
                    this.Effect = new System.Windows.Media.Effects.BlurEffect();
                    mb.ShowDialog();
                    this.Effect = null;
                    return;
                }
            }

            // A new object is made on each successful OK, replacing whatever the static field held
            // before.
            Page_Backup_Center.newBackupData = new Utils.Utils.BackupGridItem();

            Page_Backup_Center.newBackupData.strName = txtName.Text;
            Page_Backup_Center.newBackupData.strTimeCreated = dtDefTime.ToString(System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern);
            Page_Backup_Center.newBackupData.strDateCreated = dtDefTime.ToString(System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern);
            // ToBinary keeps the DateTime's Kind along with its ticks.
            Page_Backup_Center.newBackupData.lgDateCreated = dtDefTime.ToBinary();
            //truunc time part of date
            Page_Backup_Center.newBackupData.lgDateOnlyCreated = dtDefTime.AddTicks(-dtDefTime.TimeOfDay.Ticks).ToBinary();
            Page_Backup_Center.newBackupData.strUserName = Environment.UserName;
            Page_Backup_Center.newBackupData.strNote = txtNote.Text;
            // strPathRoot keeps the Backups folder before the per-backup suffix is added below.
            Page_Backup_Center.newBackupData.strPathRoot = strPath;
            if (bIsFullBackup)
            {
                // A full backup is one file named "<ticks>.zip". A partial backup is a folder
                // named "<ticks>" and also records the chosen key's path.
                strPath = strPath + "\\" + dtDefTime.Ticks.ToString() + ".zip";
            }
            else
            {
                strPath = strPath + "\\" + dtDefTime.Ticks.ToString();

                Page_Backup_Center.newBackupData.strBackedupKeyPath = tnSelected.strFullPath;
            }

            // Always the bare ticks string, even for a full backup whose file has the .zip
            // extension.
            Page_Backup_Center.newBackupData.strFolderName = dtDefTime.Ticks.ToString();
            Page_Backup_Center.newBackupData.bIsFullBackup = bIsFullBackup;
            if (bIsFullBackup)
            {
                Page_Backup_Center.newBackupData.strTypeResName = "Full";
            }
            else
            {
                Page_Backup_Center.newBackupData.strTypeResName = "Partial";
            }
            // strTypeResName keeps the resource key "Full" or "Partial", and strType holds its
            // localized text.
            Page_Backup_Center.newBackupData.strType = (string)Application.Current.Resources[Page_Backup_Center.newBackupData.strTypeResName];
            Page_Backup_Center.newBackupData.strPath = strPath;

            // Setting DialogResult closes the window shown with ShowDialog and makes that call
            // return true.
            DialogResult = true;

        }

        private void onBtnCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void onChkFull(object sender, RoutedEventArgs e)
        {
            // Checked handlers can fire while the XAML is still loading, before ctrlTree is
            // assigned, so the null check guards that case.
            if (ctrlTree != null)
            {
                // The tree column collapses to zero width; onChkPartial restores it to 400.
                columnTree.Width = new GridLength(0);
                ctrlTree.Visibility = Visibility.Hidden;
                txtRegKey.Visibility = Visibility.Hidden;
                // A full backup needs no selected key, so OK is enabled whatever key is selected.
                btnOK.IsEnabled = true;
            }
        }

        private void onChkPartial(object sender, RoutedEventArgs e)
        {
            if (ctrlTree != null)
            {
                columnTree.Width = new GridLength(400);
                ctrlTree.Visibility = Visibility.Visible;
                txtRegKey.Visibility = Visibility.Visible;
                // OK is disabled only when the selected node forbids partial backup. With no
                // selection it stays enabled, and onBtnOK then reports the missing key.
                btnOK.IsEnabled = !(ctrlTree.SelectedItem is TreeNode tn && tn.bCanCreatePartialBackup == false);
            }
        }

        private void onTxtNoteChanged(object sender, TextChangedEventArgs e)
        {
            // Text set by onTreeSelectionChanged raises this with bWasSetByApp true, which
            // consumes the flag. Any other change marks the note as user-edited for good.
            if (!bWasSetByApp)
            {
                bWasUserChangedNote = true;
            }
            bWasSetByApp = false;
        }

        private void onItemSelected(object sender, RoutedEventArgs a)
        {
            // TreeViewItem.Selected bubbles, so ancestor items would raise it as well. Marking it
            // handled keeps an ancestor's path from overwriting txtRegKey.
            var treeItem = (sender as TreeViewItem);
            if (treeItem != null)
            {
                TreeNode node = treeItem.DataContext as TreeNode;

                txtRegKey.Text = node.strFullPath;

                ToolTip toolTip = new ToolTip();
                toolTip.Content = node.strFullPath;
                txtRegKey.ToolTip = toolTip;

                a.Handled = true;
            }
        }
        private void onItemToolTipOpen(object sender, ToolTipEventArgs e)
        {
        }

        private void onTxtKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // The search is queued on the dispatcher, so it runs after the current key event
                // finishes.
                this.Dispatcher.BeginInvoke(new Action(setSelectedItemAccordingToTxt), null);
            }
        }

        private void setSelectedItemAccordingToTxt()
        {
            // The tree is hidden while SearchForPathAndSelect works on the typed path, then shown
            // again.
            this.ctrlTree.Visibility = System.Windows.Visibility.Collapsed;
            TreeNode.SearchForPathAndSelect(this.ctrlTree, this.machineNode, this.txtSelectedPath.Text, this.treeRoot);
            this.ctrlTree.Visibility = System.Windows.Visibility.Visible;
        }

        private void onTreeSelectionChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (e.NewValue is TreeNode)
            {
                TreeNode tn = e.NewValue as TreeNode;
                
                // Shown as the localized "Computer" text, a backslash, then the node path, for
                // example Computer\HKEY_CURRENT_USER. Pressing Enter in this box feeds the text
                // back to the search.
                txtSelectedPath.Text = (string)Application.Current.Resources["Computer"] + @"\" + tn.strFullPath;
                if (!bWasUserChangedNote)
                {
                    bWasSetByApp = true;
                    txtNote.Text = tn.strFullPath;
                }

                // Nodes marked as not allowing partial backup disable OK. This applies to
                // HKEY_CLASSES_ROOT and HKEY_CURRENT_CONFIG as built in CreateTree. The button
                // stays disabled until a node that allows it is selected or full backup is chosen.
                if (tn.bCanCreatePartialBackup == false)
                {
                    btnOK.IsEnabled = false;
                }
                else
                {
                    // Selecting the machine node also enables OK, and onBtnOK then rejects it for
                    // a partial backup.
                    btnOK.IsEnabled = true;
                }
                
            }
        }

        private void onWindowActivated(object sender, EventArgs e)
        {
            // Activating the dialog also restores the main window through
            // RestoreAndLoadWindowStatus.
            if (Application.Current.MainWindow is MainWindow)
            {
                ((MainWindow)Application.Current.MainWindow).RestoreAndLoadWindowStatus();
            }
        }

        #region COMMANDS

        private void onMinimizeCMDCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void onMinimizeCMDExecute(object sender, ExecutedRoutedEventArgs e)
        {

            // Minimizing this dialog also minimizes the main window and saves its state.
            SystemCommands.MinimizeWindow(this);

            if (Application.Current.MainWindow is MainWindow)
            {
                ((MainWindow)Application.Current.MainWindow).MinimizeAndSaveWindowStatus();
            }

        }

        private void onMaximizeCMDExecute(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.MaximizeWindow(this);
        }

        private void onRestoreCMDExecute(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.RestoreWindow(this);
        }

        private void onCloseCMDExecute(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.CloseWindow(this);
        }

        private void onStateChanged(object sender, EventArgs e)
        {
            // The Restore and Maximize buttons swap visibility, and the border thickness changes
            // with the window state.
            if (WindowState == WindowState.Maximized)
            {
                MainWindowBorder.BorderThickness = new Thickness(8);
                this.RestoreButton.Visibility = Visibility.Visible;
                this.MaximizeButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                MainWindowBorder.BorderThickness = new Thickness(3, 0, 3, 3);
                this.RestoreButton.Visibility = Visibility.Collapsed;
                this.MaximizeButton.Visibility = Visibility.Visible;

            }
        }


        /// <summary>
        /// Drag state: the screen cursor position and the window position captured when the drag
        /// starts.
        /// </summary>
        private System.Drawing.Point posStart;
        private double top;
        private double left;
        /// <summary>
        /// Starts a manual drag. It records the cursor in screen pixels and the window's position,
        /// then attaches onMouseMove and captures the mouse so moves keep arriving outside the
        /// element.
        /// </summary>
        private void onMove(object sender, MouseButtonEventArgs e)
        {
            UIElement uie = sender as UIElement;
            if (uie == null) return;

            posStart = System.Windows.Forms.Control.MousePosition;
            top = this.Top;
            left = this.Left;
            uie.MouseMove += new MouseEventHandler(onMouseMove);
            uie.CaptureMouse();
        }

        private void onMouseMove(object sender, MouseEventArgs e)
        {
            UIElement uie = sender as UIElement;
            if (uie == null) return;

            // The drag ends on the first move seen after the left button is released: the handler
            // is detached and capture is released.
            if (e.LeftButton == MouseButtonState.Released)
            {
                uie.MouseMove -= new MouseEventHandler(onMouseMove);
                uie.ReleaseMouseCapture();
                return;
            }

            System.Drawing.Point posCur = System.Windows.Forms.Control.MousePosition;
            int offsetX = posCur.X - posStart.X;
            int offsetY = posCur.Y - posStart.Y;
            // The cursor moves in pixels, the window in DIPs: the offsets are scaled by the DPI.
            offsetX = (int)(offsetX / System.Windows.Media.VisualTreeHelper.GetDpi(this).DpiScaleX);
            offsetY = (int)(offsetY / System.Windows.Media.VisualTreeHelper.GetDpi(this).DpiScaleY);

            this.Left = left + offsetX;
            // Keeps the top above the work area's bottom edge less 10. For example, with a height
            // of 1040 and a computed top of 1100, Top becomes 1030.
            if (top + offsetY < System.Windows.SystemParameters.WorkArea.Height - 10)
                this.Top = top + offsetY;
            else
                this.Top = System.Windows.SystemParameters.WorkArea.Height - 10;

            // Applies only when the work area starts below zero, such as a taskbar docked at the
            // top. The window is then kept at least 5 below the work area's top.
            if ((System.Windows.SystemParameters.WorkArea.Top > 0))
            {
                if (top + offsetY < System.Windows.SystemParameters.WorkArea.Top + 5)
                    this.Top = System.Windows.SystemParameters.WorkArea.Top + 5;
            }

        }

        private void onMouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        #endregion //COMMANDS

        private void onWindowLoaded(object sender, RoutedEventArgs e)
        {
            // On a low-resolution screen, the dialog is limited to the work area's width and
            // placed at the left edge.
            if (Utils.Utils.bLowResolution)
            {
                MaxWidth = SystemParameters.WorkArea.Width;
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = 0;
            }
        }
    }
}
