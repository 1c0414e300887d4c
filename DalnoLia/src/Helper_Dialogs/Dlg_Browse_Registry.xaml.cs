using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;

using DalnoLia.Utils;

using Res = DalnoLia.Properties.Resources;

namespace DalnoLia.Helper_Dialogs
{
    /// <summary>
    /// Displays a dialog to choose a registry path.
    /// </summary>
    public partial class Dlg_Browse_Registry : Window
    {
        /// <summary>
        /// The starting path
        /// </summary>
        public static string strStartingPath = "";

        /// <summary>
        /// stores the path that was chosen
        /// </summary>
        public string strChosenPath = "";


        /// <summary>
        /// stores the name of the value that was chosen
        /// </summary>
        public string strChosenValueName = "";


        // flag to show that the root can be chosen
        public bool bAllowRoot = false;


        /// <summary>
        /// Initializes a new instance of the <see cref="Dlg_Browse_Registry"/> class.
        /// </summary>
        /// <param name="bAllowRoot">if set to <c>true</c> [b allow root].</param>
        public Dlg_Browse_Registry(bool bAllowRoot = false)
        {
            InitializeComponent();

            this.bAllowRoot = bAllowRoot;

            CreateTree();
        }


        /// <summary>
        /// Called when [source initialized].
        /// </summary>
        /// <param name="e">The event data.</param>
        protected override void OnSourceInitialized(EventArgs e)
        {
            // Removes the window icon once a window handle exists. This step can't run any
            // earlier.
            IconHelper.RemoveIcon(this);
        }


        /// <summary>
        /// Handles the Loaded event of the dialog control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void dlg_Loaded(object sender, RoutedEventArgs e)
        {
            // The starting path is searched for only after the window has loaded, when the tree
            // items can be expanded and selected.
            if (strStartingPath.Length > 0)
                TreeNode.SearchForPathAndSelect(this.ctrlTree, rootNode, strStartingPath, lstRootNodes);
        }


        /// <summary>
        /// Fast search in the registry.
        /// </summary>
        private void FastSearch()
        {
            // The tree is collapsed while the search expands and selects nodes, so it is drawn
            // once at the end instead of after every step. It is shown again right after, whatever
            // node the search ends on.
            this.ctrlTree.Visibility = Visibility.Collapsed;
            TreeNode.SearchForPathAndSelect(this.ctrlTree, rootNode, this.txtSelectedPath.Text, lstRootNodes);
            this.ctrlTree.Visibility = Visibility.Visible;
        }



        /// <summary>
        /// Handles the Click event of the btnOk control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // With bAllowRoot set, an empty box or the bare "Computer\" prefix means the whole
            // machine is chosen. DialogResult is true while strChosenPath keeps whatever it held
            // before.
            if (bAllowRoot == true)
            {
                if (string.IsNullOrEmpty(txtSelectedPath.Text) ||
                    (txtSelectedPath.Text.CompareTo((string)Application.Current.Resources["Computer"] + "\\") == 0))
                {
                    DialogResult = true;
                    return;
                }
            }


            if (strChosenPath != null && strChosenPath.Length > 0)
            {
                DialogResult = true;
                return;
            }

            if (string.IsNullOrEmpty(txtSelectedPath.Text))
            {
                DialogResult = false;
                return;
            }

            String selected = txtSelectedPath.Text;
            selected = selected.Trim();
            // Removes the display prefix so that, for example,
            // "Computer\HKEY_CURRENT_USER\Software" becomes "HKEY_CURRENT_USER\Software" before it
            // is parsed.
            selected = selected.Replace((string)Application.Current.Resources["Computer"] + "\\", "");

            if (selected.Contains("\\"))
            {
                // A typed path is accepted only if the key actually opens. The key is closed at
                // once because only its existence is checked here.
                RegistryKey key = Utils.Utils.VSOpenKey(Utils.Utils.GetRoot(selected), Utils.Utils.GetPathWithoutRootFromString(selected), false, true);
                if (key == null)
                {
                    DialogResult = false;
                    return;
                }
                key.Close();
                strChosenPath = selected;

                DialogResult = true;
                return;
            }
            else
            {
                // With no backslash the text can only name a root hive, so a null from GetRoot
                // means the name was not recognised.
                RegistryKey key = Utils.Utils.GetRoot(selected);
                if (key == null)
                {
                    DialogResult = false;
                    return;
                }

                // list root?
                strChosenPath = selected;
                DialogResult = true;
                return;
            }
        }


        /// <summary>
        /// Handles the Click event of the btnCancel control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void onBtnCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }


        TreeNode rootNode = new TreeNode(false);
        List<TreeNode> lstRootNodes = new List<TreeNode>();

        /// <summary>
        /// Creates the tree.
        /// </summary>
        private void CreateTree()
        {
            // root node for computer
            rootNode.Name = Environment.MachineName;
            // The computer node has no registry key of its own. Only its five children carry a
            // hive in regRoot.
            rootNode.regRoot = null;
            rootNode.strImage = "pack://application:,,,/Res/pc.png";

            // create default roots
            TreeNode node = new TreeNode(true);
            node.Name = "HKEY_CLASSES_ROOT";
            node.strRootName = "HKEY_CLASSES_ROOT";
            node.strFullPath = node.strRootName;
            node.regRoot = Registry.ClassesRoot;
            node.Parent = rootNode;
            node.bIsWithLog = false;
            rootNode.Children.Add(node);

            node = new TreeNode(true);
            node.Name = "HKEY_CURRENT_USER";
            node.strRootName = "HKEY_CURRENT_USER";
            node.strFullPath = node.strRootName;
            node.regRoot = Registry.CurrentUser;
            node.Parent = rootNode;
            node.bIsWithLog = false;
            rootNode.Children.Add(node);

            node = new TreeNode(true);
            node.Name = "HKEY_LOCAL_MACHINE";
            node.strRootName = "HKEY_LOCAL_MACHINE";
            node.strFullPath = node.strRootName;
            node.regRoot = Registry.LocalMachine;
            node.Parent = rootNode;
            node.bIsWithLog = false;
            rootNode.Children.Add(node);

            node = new TreeNode(true);
            node.Name = "HKEY_USERS";
            node.strRootName = "HKEY_USERS";
            node.strFullPath = node.strRootName;
            node.regRoot = Registry.Users;
            node.Parent = rootNode;
            node.bIsWithLog = false;
            rootNode.Children.Add(node);

            node = new TreeNode(true);
            node.Name = "HKEY_CURRENT_CONFIG";
            node.strRootName = "HKEY_CURRENT_CONFIG";
            node.strFullPath = node.strRootName;
            node.regRoot = Registry.CurrentConfig;
            node.Parent = rootNode;
            node.bIsWithLog = false;
            rootNode.Children.Add(node);


            rootNode.IsExpanded = true;

            // The tree binds to a list that holds the single computer node, so that node is shown
            // as the one top-level item.
            lstRootNodes.Add(rootNode);
            ctrlTree.ItemsSource = lstRootNodes;
        }



        /// <summary>
        /// Handles the SelectedItemChanged event of the ctrlTree control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedPropertyChangedEventArgs<System.Object>" /> instance containing the event data.</param>
        private void ctrlTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            TreeNode node = ctrlTree.SelectedItem as TreeNode;
            if (node != null)
            {
                // The box shows the same "Computer\" prefix that btnOk_Click strips off again. If
                // the prefix changes here, it must change there as well, or typed paths will no
                // longer resolve.
                txtSelectedPath.Text = (string)Application.Current.Resources["Computer"] + "\\" + node.strFullPath;


                ToolTip tooltip = new ToolTip();
                tooltip.Content = (string)Application.Current.Resources["Computer"] + "\\" + node.strFullPath;
                txtSelectedPath.ToolTip = tooltip;
                e.Handled = true;

                // Choosing a node sets strChosenPath. btnOk_Click then accepts it without
                // re-checking the text box, so a tree selection wins over anything typed later.
                strChosenPath = node.strFullPath;

                try
                {
                    RegistryKey subKey;
                    if (node.strKeyPath != null && node.strKeyPath.Length > 0)
                    {
                        subKey = Utils.Utils.VSOpenKey(node.regRoot, node.strKeyPath, false, true);
                    }
                    else
                    {
                        // A root node has no key path, so its root key is listed directly. Such a
                        // key is not opened here and must not be closed.
                        subKey = node.regRoot;
                    }

                    listValueNames.Clear();
                    // The "(Default)" entry is always listed first, even for a key that has no
                    // values, so the default value can still be chosen.
                    listValueNames.Add((string)Application.Current.Resources["(Default)"]);
                    foreach (string s in subKey.GetValueNames())
                        listValueNames.Add(s);
                    if (subKey != node.regRoot) subKey.Close();

                    ctrlListValues.ItemsSource = listValueNames;
                }
                catch (Exception)
                {
                    // If the key can't be opened or read, VSOpenKey's result or GetValueNames
                    // throws. The list is then emptied instead of keeping the values of the
                    // previously selected key.
                    ctrlListValues.ItemsSource = null;
                }

                // The same listValueNames instance is reused as ItemsSource, so WPF sees no new collection.
                // Refresh is needed for the cleared and refilled items to appear.
                ctrlListValues.Items.Refresh();
            }
        }

        List<string> listValueNames = new List<string>();



        /// <summary>
        /// Handles the SelectedItemChanged event of the ctrlListValues control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="SelectionChangedEventArgs"/> instance containing the event data.</param>
        private void ctrlListValues_SelectedItemChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ctrlListValues.SelectedItem == null)
            {
                // When the list is cleared or nothing is selected, the chosen value name is reset,
                // so a value from an earlier key is never returned.
                strChosenValueName = "";
                return;
            }


            String strValueName = ctrlListValues.SelectedItem as String;

            if (strValueName != null)
            {
                TreeNode node = ctrlTree.SelectedItem as TreeNode;

                if (node != null)
                {
                    strChosenValueName = strValueName;

                    // add value name to the target path
                    txtSelectedPath.Text = (string)Application.Current.Resources["Computer"] + "\\" + node.strFullPath + " | " + strValueName;
                }
            }
        }


        /// <summary>
        /// Handles the KeyUp event of the txtSelectedPath control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="KeyEventArgs"/> instance containing the event data.</param>
        private void txtSelectedPath_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                this.Dispatcher.BeginInvoke((Action)(() => FastSearch()), null);
            }
        }

        #region TitleBar

        #region command handlers

        private void cmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }


        private void cmd_Min_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.MinimizeWindow(this);
            // Minimizing the dialog also minimizes the main window and saves its state, so the two
            // are minimized together.
            if (Application.Current.MainWindow is MainWindow)
                ((MainWindow)Application.Current.MainWindow).MinimizeAndSaveWindowStatus();
        }


        private void cmd_Max_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.MaximizeWindow(this);
        }


        private void cmd_RestoreDown_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.RestoreWindow(this);
        }


        private void cmd_Close_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.CloseWindow(this);
        }
        #endregion


        private void Dialog_Activated(object sender, EventArgs e)
        {
            // Each activation of the dialog restores the main window and reloads its saved state.
            if (Application.Current.MainWindow is MainWindow)
                ((MainWindow)Application.Current.MainWindow).RestoreAndLoadWindowStatus();
        }


        private void Dialog_StateChanged(object sender, EventArgs e)
        {
            if (this.WindowState == WindowState.Maximized)
            {
                // A maximized window is given a uniform 8-unit border. The button swap below shows
                // Restore in place of Maximize.
                this.MainWindowBorder.BorderThickness = new Thickness(8);
                RestoreButton.Visibility = Visibility.Visible;
                MaximizeButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                this.MainWindowBorder.BorderThickness = new Thickness(3, 0, 3, 3);
                RestoreButton.Visibility = Visibility.Collapsed;
                MaximizeButton.Visibility = Visibility.Visible;
            }
        }


        private System.Drawing.Point mousePoint;
        private double windowStartTop;
        private double windowStartLeft;

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            UIElement ctrl = sender as UIElement;
            if (ctrl == null)
                return;

            // Screen coordinates are taken from Windows Forms rather than WPF, so the drag offset
            // stays correct after the window moves under the cursor.
            mousePoint = System.Windows.Forms.Control.MousePosition;
            windowStartTop = this.Top;
            windowStartLeft = this.Left;
            // MouseMove is attached only while dragging. It is detached in Header_MouseMove once
            // the left button is seen as released.
            ctrl.MouseMove += Header_MouseMove;
            // Capturing the mouse keeps move events coming when the cursor leaves the header
            // during a fast drag.
            ctrl.CaptureMouse();
        }


        private void Header_MouseMove(object sender, MouseEventArgs e)
        {
            UIElement ctrl = sender as UIElement;
            if (ctrl == null)
                return;

            if (e.LeftButton == MouseButtonState.Released)
            {
                ctrl.MouseMove -= Header_MouseMove;
                ctrl.ReleaseMouseCapture();
                return;
            }

            System.Drawing.Point point = System.Windows.Forms.Control.MousePosition;
            int deltaX = point.X - mousePoint.X;
            int deltaY = point.Y - mousePoint.Y;
            // The cursor moves in pixels, the window in DIPs: the offsets are scaled by the DPI.
            deltaX = (int)(deltaX / System.Windows.Media.VisualTreeHelper.GetDpi(this).DpiScaleX);
            deltaY = (int)(deltaY / System.Windows.Media.VisualTreeHelper.GetDpi(this).DpiScaleY);
            // The offset is applied to the window position saved when the drag started. Adding it
            // to the current position would count the movement more than once.
            this.Left = windowStartLeft + deltaX;

            // The top edge is kept at least 10 units above the bottom of the work area, so the
            // title bar can't be dragged out of reach.
            if (windowStartTop + deltaY < (SystemParameters.WorkArea.Height - 10))
                this.Top = windowStartTop + deltaY;
            else
                this.Top = SystemParameters.WorkArea.Height - 10;

            // improve user experience by resetting window position if it was dragged to top
            if (SystemParameters.WorkArea.Top > 0)
            {
                // When the work area starts below the top of the screen, for example with a
                // taskbar at the top, the window is kept 5 units inside it.
                if (windowStartTop + deltaY < SystemParameters.WorkArea.Top + 5)
                    this.Top = SystemParameters.WorkArea.Top + 5;
            }
        }


        private void Header_MouseDown(object sender, MouseButtonEventArgs e)
        {

        }


        #endregion



    }
}
