using Microsoft.Win32;
using DorviTia;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shell;
using WF = System.Windows.Forms;

namespace DalnoLia.Helper_Dialogs
{
    /// <summary>Interaction logic for Dlg_Custom_Restore.xaml</summary>
    public partial class Dlg_Custom_Restore : Window
    {
        #region Variables

        // Keep window position and size.
        private System.Drawing.Point mouseStart;
        private Double titleTop;
        private Double titleLeft;
        private Double oldTop;
        private Double oldLeft;
        private Double oldHeight;
        private Double oldWidth;
        private int previousScreenIndex = -1;
        private WindowState oldWindowState;
        private Utils.Utils.WindowStatus windowStatus = null;
        public Utils.Utils.BackupGridItem backupData;
        private String strExport = "";
        // *************************

        // Remove main window border on Windows 10 and resize to size of current monitor - screen where mouse is.
        // DpiScale is used to adjust WPF values representation that is changed when screen resolution is different.
        private DpiScale currentDpi;
        private UIElement handle;
        // ***************************

        private enum ResizeDirection { Left = 61441, Right = 61442, Top = 61443, Bottom = 61446, BottomRight = 61448 }
        #endregion



        #region _____ WINDOW FUNCTIONS ________________________________________________________________________________
        public Dlg_Custom_Restore(Utils.Utils.BackupGridItem backupDataToRestore)
        {
            InitializeComponent();
            backupData = backupDataToRestore;
        }

        //This function is executed after the window is loaded.
        private void Window_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Display texts are looked up from resource names on every load, so they follow the
            // active language. Every entry starts unticked.
            foreach (var item in backupData.listCompletedOperations)
            {
                item.strType = (string)Application.Current.Resources[item.strTypeResName];
                item.strDescription = (string)Application.Current.Resources[item.strDescriptionResName];
                item.bChecked = false;
            }
            // The grid binds to the same list objects that onBtnRestore and the export read, so
            // ticking a box changes the backup entries directly.
            ctrlGrid.ItemsSource = backupData.listCompletedOperations;

            Utils.IconHelper.RemoveIcon(this);// remove icon on dialog title bar

            // Resize
            // Max height is diff because of a Windows bug when AutoHide taskbar is on.
            MaxHeight = SystemParameters.WorkArea.Height + 3;
            StateChanged += new EventHandler(Window_OnStateChanged);

            UpdateInfo();
            // on very first run the uiData is always empty (not yet saved to reg.)
            // and Utils.Utils.uiData.mainPostion is always given initial main window sizes.
            int currentScreenIndex = 0;
            // The screen is chosen from the main window's saved position. A negative result means
            // that position is on no current screen, and only then are the default size and
            // centring applied.
            previousScreenIndex = Utils.Utils.GetActiveScreenIndex(
                Utils.Utils.uiData.mainPostion.Left,
                Utils.Utils.uiData.mainPostion.Top,
                Utils.Utils.uiData.mainPostion.Width,
                Utils.Utils.uiData.mainPostion.Height, out currentScreenIndex);
            if (previousScreenIndex < 0)// No previous screen then use default, defined in Window properties.
            {
                Height = 760;
                Width = 1440;
                oldWindowState = WindowState.Normal;
                previousScreenIndex = currentScreenIndex;
                // The index comes from GetActiveScreenIndex and must be valid for
                // WF.Screen.AllScreens.
                Utils.Utils.currentScreen = WF.Screen.AllScreens[currentScreenIndex];
                Utils.Utils.CenterWindowOnScreen(this, Utils.Utils.currentScreen, currentDpi.DpiScaleX);
            }
        }

        private void UpdateInfo()
        {
            int nChecked = 0;
            foreach (var item in backupData.listCompletedOperations)
            {
                if (item.bChecked)
                {
                    nChecked++;
                }
            }
            // Restore and Select None need at least one tick. Select All is disabled only when the
            // tick count equals the number of grid rows. Only the top-level entries of the list
            // are counted.
            btnRestore.IsEnabled = nChecked > 0;
            btnSelectAll.IsEnabled = nChecked != ctrlGrid.Items.Count;
            btnSelectNone.IsEnabled = nChecked > 0;
            // The button shows the tick count, for example "Restore (3)". Its base text is read
            // again from the "Restore" resource each time.
            btnRestore.Content = (string)Application.Current.Resources["Restore"] + " (" + nChecked + ")";
        }

        private void OnChecked(object sender, RoutedEventArgs e)
        {
            UpdateInfo();
        }
        private void OnUnChecked(object sender, RoutedEventArgs e)
        {
            UpdateInfo();
        }
        private void btnSelectAll_Click(object sender, RoutedEventArgs e)
        {
            // The grid items and listCompletedOperations are the same objects, so the second loop
            // sets the same flags again. The casts assume every row is a RegistryGridItem.
            foreach (Utils.Utils.RegistryGridItem item in ctrlGrid.Items)
            {
                item.bChecked = true;
            }
            foreach (var item in backupData.listCompletedOperations)
            {
                item.bChecked = true;
            }
            UpdateInfo();
        }

        private void btnSelectNone_Click(object sender, RoutedEventArgs e)
        {
            foreach (Utils.Utils.RegistryGridItem item in ctrlGrid.Items)
            {
                item.bChecked = false;
            }
            foreach (var item in backupData.listCompletedOperations)
            {
                item.bChecked = false;
            }
            UpdateInfo();
        }
        private void onBtnRestore(object sender, RoutedEventArgs e)
        {
            // The user hives are loaded before any entry is written back, presumably so per-user
            // paths can be reached. They are unloaded again after the loop, in this order.
            List<string> listHives = Utils.Utils.VSLoadAllUserHives();
            foreach (var item in backupData.listCompletedOperations)
            {
                // Only ticked top-level entries are passed on. Their children are not visited
                // here.
                if (item.bChecked == true)
                {
                    Utils.Utils.VSRestoreRegItem(item, true);
                }
            }
            Utils.Utils.VSUnLoadHives(listHives);

            Dlg_MessageBoxSuccess dlg = new Dlg_MessageBoxSuccess((string)Application.Current.Resources["Item(s) Restored!"]);
            dlg.Owner = Application.Current.MainWindow;
            // The main window is blurred while the modal message box is open, and the blur is
            // cleared after ShowDialog returns.
            Application.Current.MainWindow.Effect = new BlurEffect();
            dlg.ShowDialog();
            Application.Current.MainWindow.Effect = null;
            // Setting DialogResult closes a window shown with ShowDialog.
            DialogResult = true;
            this.Close();
        }

        // Function shows the tooltip only when the text does not fit.
        private void Window_OnToolTipOpening(object sender, ToolTipEventArgs e)
        {
            // Calculate text width - ActualWidth and DesiredSize.Width are incorrect.
            TextBlock textBlock = sender as TextBlock;
            if (textBlock == null)
                return;

            Size textSize = CalculateTextSize(textBlock.Text, textBlock);
            // If the measured text fits in the visible width, the tooltip is suppressed. It is
            // shown only when the text is trimmed with an ellipsis.
            if (textBlock.ActualWidth > textSize.Width)
            {
                e.Handled = true;// to remove tooltip
                return;
            }
        }

        private Size CalculateTextSize(string text, TextBlock textBlock)
        {
            // The text is measured with the TextBlock's own font and its per-monitor
            // pixels-per-dip, so the width compares in the same units as ActualWidth.
            FormattedText formattedText = new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture,
                System.Windows.FlowDirection.LeftToRight, new Typeface(textBlock.FontFamily, textBlock.FontStyle, textBlock.FontWeight, textBlock.FontStretch), textBlock.FontSize, Brushes.Black, new NumberSubstitution(), VisualTreeHelper.GetDpi(textBlock).PixelsPerDip);
            return new Size(formattedText.Width, formattedText.Height);
        }

        // Event Handler: Determine that the window commands are allowed at the present time.
        private void OnCanExecuteWindowCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        // Event Handler: Called on closed Window.
        private void OnExecutedCloseWindow(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.CloseWindow(this);
        }

        // Event Handler: Called from command manager to execute the minimize window command.
        private void OnExecutedMinWindow(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.MinimizeWindow(this);
        }

        // Event Handler: Called from command manager to execute the maximize window command.
        private void OnExecutedMaxWindow(object sender, ExecutedRoutedEventArgs e)
        {
            MaximizeWindow();
        }

        private void MaximizeWindow()
        {
            currentDpi = VisualTreeHelper.GetDpi(this);
            // Implementet workaround from "https://stackoverflow.com/questions/22803912/wpf-splits-borderless-window-in-half-when-maximized-in-x3-monitor-configuration"
            int currentScreenIndex = 0;
            previousScreenIndex = Utils.Utils.GetActiveScreenIndex(
                Utils.Utils.uiData.mainPostion.Left,
                Utils.Utils.uiData.mainPostion.Top,
                Utils.Utils.uiData.mainPostion.Width,
                Utils.Utils.uiData.mainPostion.Height, out currentScreenIndex);

            RestoreButton.Visibility = Visibility.Visible;
            MaximizeButton.Visibility = Visibility.Collapsed;
            // The normal bounds are saved before they are overwritten, so RestoreWindow can put
            // the window back. Calling this twice in a row would overwrite them with the maximized
            // bounds.
            oldTop = this.Top;
            oldLeft = this.Left;
            oldHeight = this.Height;
            oldWidth = this.Width;
            // The working area is in device pixels, while Top, Left, Width and Height are in DIPs,
            // so each value is divided by the DPI scale. For example, a 2560x1400 working area at
            // 150% becomes 1706.67x933.33 DIPs.
            MaxHeight = Utils.Utils.currentScreen.WorkingArea.Height + 3;
            Top = Utils.Utils.currentScreen.WorkingArea.Top / currentDpi.DpiScaleY;
            Left = Utils.Utils.currentScreen.WorkingArea.Left / currentDpi.DpiScaleX;
            // Height is the working area plus 3 DIPs, matching the MaxHeight rule in
            // Window_OnLoaded. Window_OnStateChanged expects exactly this "+ 3" when it detects
            // the maximized bounds.
            MaxHeight = Utils.Utils.currentScreen.WorkingArea.Height / currentDpi.DpiScaleY + 3;
            Height = MaxHeight;
            Width = Utils.Utils.currentScreen.WorkingArea.Width / currentDpi.DpiScaleX;
            oldWindowState = WindowState.Maximized;
        }

        // Event Handler: Called from command manager to execute the restore window command.
        private void OnExecutedRestoreWindow(object sender, ExecutedRoutedEventArgs e)
        {
            RestoreWindow();
        }

        private void RestoreWindow()
        {
            currentDpi = VisualTreeHelper.GetDpi(this);
            // oldHeight stays 0 until MaximizeWindow has run once. In that case there are no saved
            // bounds, so the default 1440x760 size is centred on the current screen.
            if (oldHeight != 0)
            {
                this.Top = oldTop;
                this.Left = oldLeft;
                this.Height = oldHeight;
                this.Width = oldWidth;
            }
            else
            {
                Height = 760;
                Width = 1440;
                Utils.Utils.CenterWindowOnScreen(this, Utils.Utils.currentScreen, currentDpi.DpiScaleX);
            }

            RestoreButton.Visibility = Visibility.Collapsed;
            MaximizeButton.Visibility = Visibility.Visible;
            oldWindowState = WindowState.Normal;
        }

        /********************************************************************/
        // Called when the window is activated.
        /********************************************************************/
        private void Window_OnActivated(object sender, EventArgs e)
        {
            // The window is restored only if MinimizeAndSaveWindowStatus saved a status first, so
            // a plain user minimize is left alone.
            if (windowStatus != null && WindowState == WindowState.Minimized)
            {
                windowStatus.Restore(this);
            }
        }

        /******************************************************************************/
        // Called when this window has lost focus and another project dialog is opened.
        /******************************************************************************/
        public void MinimizeAndSaveWindowStatus()
        {
            // The status is captured once, from a non-minimized state, so repeated calls keep the
            // first snapshot.
            if (windowStatus == null && WindowState != WindowState.Minimized)
            {
                windowStatus = new Utils.Utils.WindowStatus(this);
            }
            WindowState = WindowState.Minimized;
        }

        /****************************************************************/
        // Re-open the custom dialog on top of the host window in the Z order.
        /****************************************************************/
        public void RestoreAndLoadWindowStatus()
        {
            if (windowStatus != null)
            {
                windowStatus.Restore(this);
                // Owned dialogs that were minimized along with this one are restored after it.
                foreach (Window w in this.OwnedWindows)
                {
                    if (w.WindowState == WindowState.Minimized)
                    {
                        SystemCommands.RestoreWindow(w);
                    }
                }
            }
        }

        private void Window_OnStateChanged(object sender, EventArgs e)
        {
            currentDpi = VisualTreeHelper.GetDpi(this);
            bool isMax = false;
            // A window maximized by MaximizeWindow still reports WindowState.Normal, so the
            // maximized state is inferred by comparing the bounds with the screen working area.
            // Height is compared with the "+ 3" that MaximizeWindow adds. Each value is scaled by
            // the DPI, as MaximizeWindow sets it.
            if ((int)Top == (int)(Utils.Utils.currentScreen.WorkingArea.Top / currentDpi.DpiScaleY))
            {
                if ((int)Left == (int)(Utils.Utils.currentScreen.WorkingArea.Left / currentDpi.DpiScaleX))
                {
                    if ((int)Height == (int)(Utils.Utils.currentScreen.WorkingArea.Height / currentDpi.DpiScaleY) + 3)
                    {
                        if ((int)Width == (int)(Utils.Utils.currentScreen.WorkingArea.Width / currentDpi.DpiScaleX))
                        {
                            isMax = true;
                        }
                    }
                }
            }
            // oldWindowState, not WindowState, is what the title bar, drag and resize handlers
            // test to decide whether the window counts as maximized.
            if (WindowState == WindowState.Maximized || isMax)
            {
                RestoreButton.Visibility = Visibility.Visible;
                MaximizeButton.Visibility = Visibility.Collapsed;
                oldWindowState = WindowState.Maximized;
            }
            else
            {
                RestoreButton.Visibility = Visibility.Collapsed;
                MaximizeButton.Visibility = Visibility.Visible;
                oldWindowState = WindowState;
            }
        }
        #endregion

        #region _____ EVENT HANDLERS FOR HEADER AND WINDOW RESIZING ____________________________________________________

        /******************************************************************************
        * Event handler: Double click on title or drag and move window.
        * Doubple click on title will Maximize or Restore window and Show/Hide TITLEBAR.
        * Move window by drag - single click on title bar.
        ******************************************************************************/
        private void titleBar_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A double click toggles between maximized and restored. The move started by the first
            // click is undone first, so the window does not jump with the mouse.
            if (e.ClickCount == 2)// on double click.
            {
                // this is needed because on double click we get MouseMove event and we start move operation.
                //This handles this case.
                if (handle != null){
                    handle.MouseMove -= titleBar_OnMouseMove;
                    handle.ReleaseMouseCapture();
                }
                if (oldWindowState == WindowState.Maximized) // after App resizes WindowState is always WindowState.Normal.
                {
                    RestoreWindow();   // .Normal enumerator so clicking on title bar will restore the window.
                }
                else
                {
                    MaximizeWindow();   // .Maximized enumerator so clicking on title bar will maximize the window.
                }

                return;
            }
            // if window is maximized, we do not allow to move it (we have single click on title bar).
            if (oldWindowState == WindowState.Maximized)
            {
                return;
            }

            handle = sender as UIElement;      // Get handle on UIElement that was clicked.
            if (handle == null)
                return;

            // The screen mouse position and the window position are stored as a pair. Each move
            // sets the position as the start point plus the mouse delta.
            mouseStart = WF.Control.MousePosition;
            titleTop = this.Top;
            titleLeft = this.Left;
            handle.MouseMove += titleBar_OnMouseMove;  // add event hanadlers for MouseMove so that we can move window around.
            // With the mouse captured, MouseMove keeps arriving when the cursor leaves the title
            // bar during a fast drag.
            handle.CaptureMouse();   // Set mouse capture; mouse events now get associated with the UIElement even if outside.
        }

        /******************************************************************************
        * Event handler: Titlebar mouse move (this is called when user holds title bar
        * by pressing mouse left button).
        * Function moves main window.
        ******************************************************************************/
        private void titleBar_OnMouseMove(object sender, MouseEventArgs e)
        {
            handle = sender as UIElement;      // Get handle on UIElement that was clicked.
            if (handle == null)
                return;

            // Releasing the button outside the window raises no MouseLeftButtonUp here, so the
            // drag ends on the first move seen with the button released.
            if (e.LeftButton == MouseButtonState.Released)
            {
                handle.MouseMove -= titleBar_OnMouseMove;
                handle.ReleaseMouseCapture();
                return;
            }
            // 1. Get Action start position and current mouse position.
            System.Drawing.Point mousePos = WF.Control.MousePosition;
            // 2. Get difference between current and old point.
            int diffX = mousePos.X - mouseStart.X;
            int diffY = mousePos.Y - mouseStart.Y;
            // The cursor moves in pixels, the window in DIPs: the offsets are scaled by the DPI.
            diffX = (int)(diffX / System.Windows.Media.VisualTreeHelper.GetDpi(this).DpiScaleX);
            diffY = (int)(diffY / System.Windows.Media.VisualTreeHelper.GetDpi(this).DpiScaleY);

            // 3. Move Window to: old position + difference in position.
            this.Left = titleLeft + diffX;
            //enables to mwndow up but not below screen
            if (titleTop + diffY < SystemParameters.WorkArea.Height - 10)
            {
                this.Top = titleTop + diffY;
            }
            else
            {
                this.Top = SystemParameters.WorkArea.Height - 10;
            }
            //max to min on drag title bar MouseMove
            if (SystemParameters.WorkArea.Top > 0)
            {
                if (titleTop + diffY < SystemParameters.WorkArea.Top + 5)
                {
                    this.Top = SystemParameters.WorkArea.Top + 5;
                }
            }
        }

        #region Resizing window with mouse drag

        /******************************************************************************
        * Event handler: Mouse Down - initial click on window frame.
        * User initiate window resize by pressing mouse down on frame.
        ******************************************************************************/
        private void leftSizeBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (oldWindowState == WindowState.Maximized)
            {
                return;
            }
            // Sending SC_SIZE with an edge code hands the drag to Windows' own sizing loop, so the
            // borderless window resizes like a framed one without tracking the mouse here. The
            // sender must be attached to this window's HwndSource, or the cast will fail.
            IntPtr windowHandle = ((HwndSource)HwndSource.FromVisual((Visual)sender)).Handle;
            SendMessage(windowHandle, WM_SYSCOMMAND, (IntPtr)ResizeDirection.Left, IntPtr.Zero);
        }
        private void topSizeBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (oldWindowState == WindowState.Maximized)
            {
                return;
            }
            IntPtr windowHandle = ((HwndSource)HwndSource.FromVisual((Visual)sender)).Handle;
            SendMessage(windowHandle, WM_SYSCOMMAND, (IntPtr)ResizeDirection.Top, IntPtr.Zero);
        }
        private void rightSizeBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (oldWindowState == WindowState.Maximized)
            {
                return;
            }
            IntPtr windowHandle = ((HwndSource)HwndSource.FromVisual((Visual)sender)).Handle;
            SendMessage(windowHandle, WM_SYSCOMMAND, (IntPtr)ResizeDirection.Right, IntPtr.Zero);
        }
        private void bottomSizeBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (oldWindowState == WindowState.Maximized)
            {
                return;
            }
            IntPtr windowHandle = ((HwndSource)HwndSource.FromVisual((Visual)sender)).Handle;
            SendMessage(windowHandle, WM_SYSCOMMAND, (IntPtr)ResizeDirection.Bottom, IntPtr.Zero);
        }
        private void bottomRightSizeBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (oldWindowState == WindowState.Maximized)
            {
                return;
            }
            IntPtr windowHandle = ((HwndSource)HwndSource.FromVisual((Visual)sender)).Handle;
            SendMessage(windowHandle, WM_SYSCOMMAND, (IntPtr)ResizeDirection.BottomRight, IntPtr.Zero);
        }

        /******************************************************************************
        * Event handler: Mouse Enter.
        * Change Mouse cursor when over window frame.
        ******************************************************************************/
        private void leftRightSizeBar_MouseEnter(object sender, MouseEventArgs e)
        {
            // When maximized, the resize cursors are not shown, matching the MouseDown handlers
            // that ignore edge drags.
            if (oldWindowState == WindowState.Maximized)
            {
                return;
            }
            Mouse.OverrideCursor = Cursors.SizeWE;
        }
        private void topBottomSizeBar_MouseEnter(object sender, MouseEventArgs e)
        {
            if (oldWindowState == WindowState.Maximized)
            {
                return;
            }
            Mouse.OverrideCursor = Cursors.SizeNS;
        }
        private void Bar_MouseLeave(object sender, MouseEventArgs e)
        {
            Mouse.OverrideCursor = null;
        }
        private void bottomRightSizeBar_MouseEnter(object sender, MouseEventArgs e)
        {
            if (oldWindowState == WindowState.Maximized)
            {
                return;
            }
            Mouse.OverrideCursor = Cursors.SizeNWSE;
        }

        #endregion

        /******************************************************************************
        * Event handler for KeyUp in grid to allow toggling item using hotkeys
        ******************************************************************************/
        private void OnKeyUp(object sender, KeyEventArgs e)
        {
            if (ctrlGrid.SelectedItem != null)
            {
                // Space or Enter on the selected row toggles its tick. Space is marked handled so
                // the grid does not act on it again. Enter is not marked handled.
                if (e.Key == System.Windows.Input.Key.Space || e.Key == System.Windows.Input.Key.Enter)
                {
                    Utils.Utils.RegistryGridItem item = (Utils.Utils.RegistryGridItem)ctrlGrid.SelectedItem;
                    if (item != null)
                    {
                        item.bChecked = !item.bChecked;
                        if (e.Key != System.Windows.Input.Key.Enter)
                        {
                            e.Handled = true;
                        }
                    }
                }
            }
        }



        #endregion


        #region _____ WIN32 API WORKAROUND ____________________________________________________________________________
        /// <summary>
        /// WM_SYSCOMMAND posts a system command to the window. The wParam values in ResizeDirection
        /// are SC_SIZE (0xF000) plus an edge code, so 61441 is 0xF001, the left edge, and 61448 is
        /// 0xF008, the bottom-right corner.
        /// </summary>
        private const uint WM_SYSCOMMAND = 0x0112;

        [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Auto)]
        static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);



        #endregion

        /// <summary>
        /// This appends one line per entry to strExport, then recurses into the entry's children
        /// depth-first. A key line is its path. A value line is
        /// "path&lt;TAB&gt;name=data&lt;TAB&gt;type", and an empty value name is written as
        /// "(Default)".
        /// </summary>
        void BuildExportStringItem(Utils.Utils.RegistryGridItem item)
        {

            if (item == null) return;

            string name = item.strRegKeyPath;
            if (!item.bIsKey)
            {
                if (item.strValueName.Length == 0)
                {
                    name += "\t" + "(Default)";
                }
                else
                {
                    name += "\t" + item.strValueName;
                }
                string value = item.Value;
                if (item.valueKind == Microsoft.Win32.RegistryValueKind.MultiString)
                {
                    // Multi-string data is joined with a space after each part, so "a","b" becomes
                    // "a b ". If the native value is not a string array, item.Value is used.
                    string[] multi = item.objValueNativeMultiSz as string[];
                    if (multi != null)
                    {
                        value = "";
                        foreach (string s in multi)
                        {
                            value += s + " ";
                        }
                    }
                }
                // The extended type name is preferred, and the standard RegistryValueKind name is
                // used only when it is RT_UNKNOWN. Both are looked up as resource keys.
                if (item.valueKindEx != CommonDefs.eRW_ValueDataTypes.RT_UNKNOWN)
                {
                    strExport += name + "=" + value + "\t" +
                        (string)Application.Current.Resources[item.valueKindEx.ToString()];
                }
                else
                {
                    strExport += name + "=" + value + "\t" +
                        (string)Application.Current.Resources[item.valueKind.ToString()];
                }
            }
            else
            {
                strExport += name;
            }
            strExport += "\n";
            if (item.listChildren != null)
            {
                foreach (var child in item.listChildren)
                {
                    BuildExportStringItem(child);
                }
            }
        }

        private void onBtnExport(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dlgSaveFile = new SaveFileDialog();
            dlgSaveFile.InitialDirectory = Utils.Utils.appDirPath;
            dlgSaveFile.Filter = (string)Application.Current.Resources["Text File|*.txt"];

            Nullable<Boolean> result = dlgSaveFile.ShowDialog();
            if (result == true)
            {
                // Open document 
                string filename = dlgSaveFile.FileName;
                // Only names ending in ".txt", case-sensitive, are exported. Any other choice is
                // ignored without a message.
                if (filename.EndsWith(".txt"))
                {
                    // strExport is cleared before it is rebuilt, because BuildExportStringItem
                    // only appends.
                    strExport = "";
                    foreach (var item in backupData.listCompletedOperations)
                    {
                        BuildExportStringItem(item);
                    }
                    Dlg_Please_Wait dlg = new Dlg_Please_Wait("");
                    dlg.bShowCheckBoxOnDone = true;
                    dlg.strCheckboxText = (string)Application.Current.Resources["Open the exported file"];
                    Application.Current.MainWindow.Effect = new BlurEffect();
                    dlg.Owner = Application.Current.MainWindow;
                    // The file is written on a worker thread. The UI work is marshalled back
                    // through Dispatcher.Invoke, because dlg and the main window belong to the UI
                    // thread.
                    dlg.threadWork = new Thread(delegate () {
                        try
                        {
                            using (StreamWriter file = new StreamWriter(filename))
                            {
                                if (filename.EndsWith(".txt"))
                                {
                                    file.WriteLine(strExport);
                                }
                                file.Close();
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failed write is told in the wait dialog instead of ending the program.
                            Dispatcher.Invoke(() => { dlg.bShowCheckBoxOnDone = false; dlg.Finish(ex.Message, 0, "", "error.png"); Application.Current.MainWindow.Effect = null; });
                            return;
                        }
                        Dispatcher.Invoke(() => {
                            string fileToOpen = filename;
                            dlg.Finish("", 0, "", "success.png");
                            // The open-file choice is read only after the wait dialog closes, and
                            // the file is opened with the shell's handler for .txt.
                            dlg.Closed += delegate (object sender, EventArgs e) {
                                if(dlg.bCheckBoxOnDoneResult == true)
                                {
                                    Process fileopener = new Process();
                                    fileopener.StartInfo = new ProcessStartInfo(fileToOpen) { UseShellExecute = true };
                                    fileopener.Start();
                                }
                            };
                            filename = "";
                            Application.Current.MainWindow.Effect = null;
                        });
                    });

                    // ShowDialog blocks here until the wait dialog closes. The wait dialog
                    // starts threadWork once it is shown.
                    dlg.ShowDialog();
                }
            }
        }
    }
}
