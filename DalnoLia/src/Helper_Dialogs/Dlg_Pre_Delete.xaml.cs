/*
 * Confirms and carries out the deletion of the registry items listed on the parent cleaner page.
 * On load it sets the restore-point, full-backup and force-delete checkboxes from stored settings,
 * and it confirms itself at once when the skip-warning setting is 1 or bQuickScan is set.
 * Confirming hides the options, starts the spinner, copies the checkbox states into public flags
 * and starts ThreadProc on a new thread. That thread can create a restore point, then a zipped
 * full registry backup, and then deletes the items, sending every UI change through
 * Dispatcher.Invoke and checking bCancelThread, which Window_Closing sets, between steps.
 * pageParent is dereferenced without a null check, so it must be set before the dialog is shown.
 */
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;

using DalnoLia.Settings;
using DalnoLia.Utils;
using static DalnoLia.Utils.Utils;

namespace DalnoLia.Helper_Dialogs
{
    public partial class Dlg_Pre_Delete : Window
    {
        /// <summary>
        /// Spinner shared by the whole dialog. The constructor also stores it in Resources under
        /// "Storyboard", and btnYes_Click and ThreadProc restart it through that key while
        /// ThreadProc stops it through this field, so both refer to the same instance.
        /// </summary>
        private Storyboard storyboardLoading = new Storyboard();

        /// <summary>
        /// Read on the worker thread both directly (registryScanner.bScanForAllUsers,
        /// ctrlGrid.Items) and inside Dispatcher.Invoke, and by the exclude-list handler.
        /// </summary>
        public MainPages.Page_Registry_Cleaner pageParent = null;
        /// <summary>
        /// When true, the dialog confirms itself on load, deletes every RegistryGridItem in the
        /// grid whether it is checked or not, and does not refresh the parent's found count
        /// afterwards.
        /// </summary>
        private bool bQuickScan = false;
        /// <summary>
        /// Stays null until the delete pass in ThreadProc assigns a new list. That list then holds
        /// every item whose delete call returned false.
        /// </summary>
        private List<RegistryGridItem> itemsFailedToDelete;

        // use the page's settings for the default checkboxes values
        public bool bUseSettingsForDefaultSelected = true;

        /// <summary>
        /// nItems is used only in the question text. The spinner combines a 0 to 360 degree turn
        /// over 2 s with an opacity pulse of 1 s that auto-reverses. One pulse cycle therefore also
        /// lasts 2 s, and both repeat together forever. bUseSettingsForDefaultSelected is read only
        /// inside the Loaded handler, so a caller can still change it after construction.
        /// </summary>
        public Dlg_Pre_Delete(int nItems, bool bQuickScan = false)
        {
            InitializeComponent();

            this.bQuickScan = bQuickScan;

            // The resource key is the English sentence itself and serves as the format string: for
            // nItems = 5, {0} becomes 5.
            txtDescription.Text = String.Format((string)Application.Current.Resources["Are you sure you want to delete {0} items?"], nItems);

            storyboardLoading.Duration = new Duration(TimeSpan.FromSeconds(2));
            storyboardLoading.RepeatBehavior = RepeatBehavior.Forever;

            var animation = new DoubleAnimation
            {
                From = 0,
                To = 360,
                Duration = storyboardLoading.Duration
            };

            // With AutoReverse, 1 s down to 0.2 plus 1 s back up gives 2 s, which matches the
            // storyboard's duration.
            var animationOpacity = new DoubleAnimation
            {
                From = 1,
                To = 0.2,
                AutoReverse = true,
                Duration = new Duration(TimeSpan.FromSeconds(1))
            };

            Storyboard.SetTarget(animation, imgLoading);
            // The path resolves only if imgLoading's RenderTransform is a RotateTransform. No
            // transform is created here.
            Storyboard.SetTargetProperty(animation, new PropertyPath("(UIElement.RenderTransform).(RotateTransform.Angle)"));
            storyboardLoading.Children.Add(animation);
            // Set the target and property for opacity 
            Storyboard.SetTarget(animationOpacity, imgLoading);
            Storyboard.SetTargetProperty(animationOpacity, new PropertyPath("(UIElement.Opacity)"));
            storyboardLoading.Children.Add(animationOpacity);

            // Registered under a fixed key so that btnYes_Click and ThreadProc can start this same
            // storyboard through Resources["Storyboard"].
            Resources.Add("Storyboard", storyboardLoading);

            // Each checkbox is set to true only when its stored value is exactly 1. Any other
            // value leaves the checkbox in its XAML state.
            Loaded += (object sender, RoutedEventArgs a) =>
            {
                // set form settings
                Int64 nResult;

                if (bUseSettingsForDefaultSelected)
                {
                    // Default mode reads the "byDefault" keys and falls back to the VSSettings
                    // DEF_ constants when a key is absent.
                    VSSettings.VSGetSettings("Cleaner\\", "SRPbyDefault", out nResult, VSSettings.DEF_SRPbyDefault);
                    if (nResult == 1)
                    {
                        cbSRP.IsChecked = true;
                    }

                    VSSettings.VSGetSettings("Cleaner\\", "FRBbyDefault", out nResult, VSSettings.DEF_FRBbyDefault);
                    if (nResult == 1)
                    {
                        cbFRB.IsChecked = true;
                    }

                    VSSettings.VSGetSettings("Cleaner\\", "ForceDeleteByDefault", out nResult, VSSettings.DEF_ForceDeleteByDefault);
                    if (nResult == 1)
                    {
                        cbForceDelete.IsChecked = true;
                    }
                }
                else
                {
                    // Reads the "byLast" keys that btnOK_Click writes. When a key is missing, the
                    // same DEF_ defaults as in the default branch apply.
                    VSSettings.VSGetSettings("Cleaner\\", "SRPbyLast", out nResult, VSSettings.DEF_SRPbyDefault);
                    if (nResult == 1)
                    {
                        cbSRP.IsChecked = true;
                    }

                    VSSettings.VSGetSettings("Cleaner\\", "FRBbyLast", out nResult, VSSettings.DEF_FRBbyDefault);
                    if (nResult == 1)
                    {
                        cbFRB.IsChecked = true;
                    }

                    VSSettings.VSGetSettings("Cleaner\\", "ForceDeleteByLast", out nResult, VSSettings.DEF_ForceDeleteByDefault);
                    if (nResult == 1)
                    {
                        cbForceDelete.IsChecked = true;
                    }
                }

                // Auto-confirm path. btnYes_Click ignores its arguments, so passing nulls is
                // enough, and it picks up the checkbox states that were just loaded above.
                VSSettings.VSGetSettings("General\\", "Skip Warning Dialog", out Int64 nSkipWarning, VSSettings.DEF_SKIP_WARNING);
                if (nSkipWarning == 1 || bQuickScan)
                {
                    btnYes_Click(null, null);
                }
            };


        }

        /// <summary>
        /// Every bound command is always enabled.
        /// </summary>
        private void CommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Minimizing this dialog also minimizes the main window, through its
        /// MinimizeAndSaveWindowStatus method.
        /// </summary>
        private void CommandBinding_Executed_Minimize(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.MinimizeWindow(this);

            if (Application.Current.MainWindow is MainWindow)
            {
                var w = (MainWindow)Application.Current.MainWindow;
                w.MinimizeAndSaveWindowStatus();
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
        /// Each time this dialog is activated, the main window is restored through
        /// RestoreAndLoadWindowStatus.
        /// </summary>
        private void Window_Activated(object sender, EventArgs e)
        {
            if (Application.Current.MainWindow is MainWindow)
            {
                var w = (MainWindow)Application.Current.MainWindow;
                w.RestoreAndLoadWindowStatus();
            }
        }

        private void Window_StateChanged(object sender, EventArgs e)
        {
            if (WindowState == WindowState.Maximized)
            {
                // Use the same border thickness as window is maximized when in full screen
                MainWindowBorder.BorderThickness = new Thickness(8);
                RestoreButton.Visibility = Visibility.Visible;
                MaximizeButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                // The restored window gets no top border, only 3 on the sides and bottom. The
                // Restore and Maximize buttons swap visibility so that only the applicable one
                // shows.
                MainWindowBorder.BorderThickness = new Thickness(3, 0, 3, 3);
                RestoreButton.Visibility = Visibility.Collapsed;
                MaximizeButton.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Drag state captured at mouse down: the cursor position in screen pixels, and the
        /// window's Top and Left in DIPs.
        /// </summary>
        Drawing.Point start;
        double startTop;
        double startLeft;

        /// <summary>
        /// Starts a manual window drag. Capturing the mouse keeps MouseMove arriving at this
        /// element even when the cursor leaves it, and the move handler is attached only for the
        /// length of the drag.
        /// </summary>
        private void OnMouseCaptureStart(object sender, MouseButtonEventArgs e)
        {
            var ui = sender as UIElement;
            if (ui is null) return;

            start = Forms.Control.MousePosition;
            startTop = Top;
            startLeft = Left;

            ui.MouseMove += OnMouseCaptureContinue;
            ui.CaptureMouse();
        }

        /// <summary>
        /// The drag ends on the first MouseMove that finds the left button released: the handler
        /// detaches itself and releases capture. Until then each move places the window at its
        /// start position plus the total cursor offset.
        /// </summary>
        private void OnMouseCaptureContinue(object sender, MouseEventArgs e)
        {
            var ui = sender as UIElement;
            if (ui is null) return;

            if (e.LeftButton == MouseButtonState.Released)
            {
                ui.MouseMove -= OnMouseCaptureContinue;
                ui.ReleaseMouseCapture();
                return;
            }

            var curr = Forms.Control.MousePosition;

            // Offsets are measured from the mouse-down position, not from the previous move, so
            // rounding errors do not add up. For example, 150 px at a scale of 1.5 becomes 100
            // DIPs.
            var dX = curr.X - start.X;
            var dY = curr.Y - start.Y;
            // The cursor moves in pixels, the window in DIPs: the offsets are scaled by the DPI.
            dX = (int)(dX / System.Windows.Media.VisualTreeHelper.GetDpi(this).DpiScaleX);
            dY = (int)(dY / System.Windows.Media.VisualTreeHelper.GetDpi(this).DpiScaleY);

            {
                Left = (startLeft + dX);
                // Clamps the top edge so the window cannot be dragged below the work area. With
                // WorkArea.Height = 1040 and startTop + dY = 1100, Top becomes 1030.
                if ((startTop + dY) < SystemParameters.WorkArea.Height - 10)
                {
                    Top = (startTop + dY);
                }
                else
                {
                    Top = SystemParameters.WorkArea.Height - 10;
                }
                // When the work area begins below the screen's top edge, the window is kept at
                // least 5 DIPs below WorkArea.Top.
                if (SystemParameters.WorkArea.Top > 0)
                {
                    if ((startTop + dY) < SystemParameters.WorkArea.Top + 5)
                        Top = SystemParameters.WorkArea.Top + 5;
                }
            }
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
        }



        /// <summary>
        /// Switches the dialog from the question to the progress view and starts the work. The
        /// three flags are only ever set to true here, never cleared. The worker is started last,
        /// after the flags hold the checkbox states.
        /// </summary>
        private void btnYes_Click(object sender, RoutedEventArgs a)
        {           

            cbFRB.Visibility = Visibility.Collapsed;
            cbSRP.Visibility = Visibility.Collapsed;
            panelForceDelete.Visibility = Visibility.Collapsed;

            btnYes.Visibility = Visibility.Collapsed;
            txtDescription.Visibility = Visibility.Collapsed;
            panelPleaseWait.Visibility = Visibility.Visible;

            this.txtTextBackup.Visibility = Visibility.Collapsed;

            ((Storyboard)Resources["Storyboard"]).Begin();

            // The worker thread reads these public flags, not the checkboxes, so it never has to
            // touch the controls.
            if (cbSRP.IsChecked == true)
            {
                bCreateRestorePoint = true;
            }
            if (cbFRB.IsChecked == true)
            {
                bCreateFullBackup = true;
            }
            if (cbForceDelete.IsChecked == true)
            {
                bForceDelete = true;
            }

            RunAllTasks();

            return;

        }

        /// <summary>
        /// Runs ThreadProc on a new thread that is neither joined nor awaited, so the UI thread
        /// returns at once and keeps the spinner animating.
        /// </summary>
        private void RunAllTasks()
        {
            Thread threadWork = new Thread(new ThreadStart(this.ThreadProc));
            threadWork.Start();
        }

        /// <summary>
        /// Attached only at the end of ThreadProc, so Enter and Escape close the dialog only after
        /// the delete pass has finished.
        /// </summary>
        private void OnKeyUpHandler(object sender, KeyEventArgs e)
        {
            // user pressed enter or esc
            if (e.Key == Key.Escape || e.Key == Key.Enter)
            {
                Close();
            }
        }

        /// <summary>
        /// Marks each failed item for exclusion, including subkeys for keys, and appends the items
        /// to the stored exclude list, which is then saved. The items are then removed from the
        /// parent grid. When the grid becomes empty a new scan starts; otherwise the found count
        /// and checkbox groups are refreshed.
        /// </summary>
        private void btnAddToExcludeList_Click(object sender, RoutedEventArgs e)
        {
            List<RegistryGridItem> listExclude = Utils.Utils.LoadExcludeList();

            foreach(var item in itemsFailedToDelete)
            {
                item.bCheckedExcInc = true;
                item.bChecked = true;
                if (item.bIsKey)
                {
                    item.bIncludeSubkeys = true;
                }
            }


            listExclude.AddRange(itemsFailedToDelete);
            Utils.Utils.SaveExcludeList(listExclude);

            // This also turns off hit testing on the button, so further clicks cannot append the
            // same items again.
            AnimateImageSwitch(imgExclude, iconExcludeCheck, btnAddToExcludeList);

            foreach(var item in itemsFailedToDelete)
            {
                ((ListCollectionView)pageParent.ctrlGrid.ItemsSource).Remove(item);
            }

            // Mirrors the refresh at the end of ThreadProc.
            int nCount = ((ListCollectionView)pageParent.ctrlGrid.ItemsSource).Count;
            if (nCount == 0)
            {
                pageParent.btnScanAgain_Click(null, null);
            }
            else
            {
                pageParent.txtTotalFound.Text = Application.Current.Resources["Found:"] + " " + nCount;
                pageParent.ParseCheckedItems();
                pageParent.UpdateGroupCheckboxes();
            }
        }

        /// <summary>
        /// elementOut fades out and shrinks to 0.3 over 150 ms. elementIn starts at 150 ms and grows from 0.3 to 1
        /// over 200 ms, with a BackEase overshoot. Both elements need a ScaleTransform as
        /// RenderTransform for the ScaleX and ScaleY paths to resolve.
        /// </summary>
        private void AnimateImageSwitch(FrameworkElement elementOut, FrameworkElement elementIn, Button btnDisableAfter)
        {
            // A new storyboard is built for every call. Phase one runs from 0 to 150 ms, and phase
            // two runs from 150 to 350 ms.
            Storyboard storyboard = new Storyboard();

            var animationPhase1 = new DoubleAnimation(
                fromValue: 1,
                toValue: 0,
                duration: TimeSpan.FromMilliseconds(150));

            Storyboard.SetTarget(animationPhase1, elementOut);
            Storyboard.SetTargetProperty(animationPhase1, new PropertyPath(UIElement.OpacityProperty));

            var animationPhase1ScaleX = new DoubleAnimation(
                fromValue: 1,
                toValue: 0.3,
                duration: TimeSpan.FromMilliseconds(150));

            Storyboard.SetTarget(animationPhase1ScaleX, elementOut);
            Storyboard.SetTargetProperty(animationPhase1ScaleX, new PropertyPath("RenderTransform.ScaleX"));

            var animationPhase1ScaleY = new DoubleAnimation(
                fromValue: 1,
                toValue: 0.3,
                duration: TimeSpan.FromMilliseconds(150));

            Storyboard.SetTarget(animationPhase1ScaleY, elementOut);
            Storyboard.SetTargetProperty(animationPhase1ScaleY, new PropertyPath("RenderTransform.ScaleY"));




            // BeginTime delays the fade-in until the fade-out has ended, so the two images never
            // show at full opacity together.
            var animationPhase2 = new DoubleAnimation(
                fromValue: 0,
                toValue: 1,
                duration: TimeSpan.FromMilliseconds(200))
            {
                BeginTime = TimeSpan.FromMilliseconds(150),
            };

            Storyboard.SetTarget(animationPhase2, elementIn);
            Storyboard.SetTargetProperty(animationPhase2, new PropertyPath(UIElement.OpacityProperty));



            var animationPhase2ScaleX = new DoubleAnimation(
                fromValue: 0.3,
                toValue: 1,
                duration: TimeSpan.FromMilliseconds(200))
            {
                BeginTime = TimeSpan.FromMilliseconds(150),
                EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.6 }
            };

            Storyboard.SetTarget(animationPhase2ScaleX, elementIn);
            Storyboard.SetTargetProperty(animationPhase2ScaleX, new PropertyPath("RenderTransform.ScaleX"));



            // The clone brings over the BeginTime, duration and BackEase, so ScaleY follows ScaleX
            // exactly. A separate timeline is needed because each one is given its own target
            // property.
            var animationPhase2ScaleY = animationPhase2ScaleX.Clone();

            Storyboard.SetTarget(animationPhase2ScaleY, elementIn);
            Storyboard.SetTargetProperty(animationPhase2ScaleY, new PropertyPath("RenderTransform.ScaleY"));



            storyboard.Children.Add(animationPhase1);
            storyboard.Children.Add(animationPhase1ScaleX);
            storyboard.Children.Add(animationPhase1ScaleY);

            storyboard.Children.Add(animationPhase2);
            storyboard.Children.Add(animationPhase2ScaleX);
            storyboard.Children.Add(animationPhase2ScaleY);


            storyboard.Begin();

            // Set as soon as the storyboard starts, not when it finishes.
            btnDisableAfter.IsHitTestVisible = false;
        }

        /// <summary>
        /// Only raises the flag. The worker tests it between steps, so a restore point, backup or
        /// delete pass that is already running is completed before the thread returns.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            bCancelThread = true;
        }

        /// <summary>
        /// Native full-registry backup. It writes into the folder given as strPath, and a true
        /// result counts as success. ThreadProc passes it the freshly emptied "Last" folder.
        /// </summary>
        [DllImport("RRCHelper.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool dll_CreateFRB(
            [MarshalAs(UnmanagedType.LPWStr)]
            string strPath
            );

        /// <summary>
        /// Stores the current checkbox states under the "Last" keys that the Loaded handler reads
        /// when bUseSettingsForDefaultSelected is false. Closing the dialog any other way does not
        /// store them.
        /// </summary>
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // save current value of the checkboxes
            VSSettings.VSSetSettings("Cleaner\\", "SRPbyLast", cbSRP.IsChecked == true ? 1 : 0);
            VSSettings.VSSetSettings("Cleaner\\", "FRBbyLast", cbFRB.IsChecked == true ? 1 : 0);
            VSSettings.VSSetSettings("Cleaner\\", "ForceDeleteByLast", cbForceDelete.IsChecked == true ? 1 : 0);

            this.DialogResult = true;
            this.Close();
        }

        /// <summary>
        /// Shows a two-line help popup next to the clicked button. The shared Utils.popupWindow is
        /// closed and replaced first, so only one such popup is open at a time. StaysOpen = false
        /// closes it on an outside click, and Handled keeps the click from bubbling further.
        /// </summary>
        private void Info_Click(object sender, RoutedEventArgs e)
        {
            var buttonClicked = sender as Button;
            if (buttonClicked is null) return;

            var border = new Border
            {
                CornerRadius = new CornerRadius(7, 7, 7, 7),
                BorderThickness = new Thickness(3),
                Background = (SolidColorBrush)Application.Current.Resources["colorHover"],
                BorderBrush = (SolidColorBrush)Application.Current.Resources["colorHover"]
            };

            var wrapPanel = new WrapPanel
            {
                Orientation = System.Windows.Controls.Orientation.Vertical,
                Background = new SolidColorBrush(Color.FromArgb(00, 00, 00, 00))
            };
            border.Child = wrapPanel;

            var textBlockTooltip = new TextBlock
            {
                Margin = new Thickness(10),
                Padding = new Thickness(5, 2, 5, 2),
                Text = (string)Application.Current.Resources["Force Delete Registry Keys"],
                Background = null,
                Foreground = (SolidColorBrush)Application.Current.Resources["colorFG"],
                MaxWidth = 400,
                TextWrapping = TextWrapping.Wrap,
                FontWeight = FontWeights.Bold
            };

            var textBlockTooltip2 = new TextBlock
            {
                Margin = new Thickness(10, 0, 10, 10),
                Padding = new Thickness(5, 2, 5, 2),
                Text = (string)Application.Current.Resources["Take permissions of keys and subkeys in order to successfully delete them."],
                Background = null,
                Foreground = (SolidColorBrush)Application.Current.Resources["colorFG"],
                MaxWidth = 400,
                TextWrapping = TextWrapping.Wrap,
            };

            if (Utils.Utils.popupWindow != null) Utils.Utils.popupWindow.IsOpen = false;
            Utils.Utils.popupWindow = new Popup
            {
                AllowsTransparency = true
            };

            wrapPanel.Children.Add(textBlockTooltip);
            wrapPanel.Children.Add(textBlockTooltip2);

            Utils.Utils.popupWindow.Child = border;
            Utils.Utils.popupWindow.PlacementTarget = buttonClicked;
            Utils.Utils.popupWindow.StaysOpen = false;
            Utils.Utils.popupWindow.IsOpen = true;

            e.Handled = true;
        }

        private void txtText2_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Opens a modal list of the items that could not be deleted.
            var dlg = new Dlg_List_Details(itemsFailedToDelete);
            dlg.ShowDialog();
        }

        #region TASK

        /// <summary>
        /// Written on the UI thread and read by ThreadProc. The cancel flag is set by
        /// Window_Closing, and the other three are set by btnYes_Click before the thread starts.
        /// </summary>
        public bool bCancelThread = false;
        public bool bCreateRestorePoint = false;
        public bool bCreateFullBackup = false;
        public bool bForceDelete = false;

        /// <summary>
        /// Runs up to three stages in a fixed order: restore point, full backup, then deletion. A
        /// failed restore point or backup does not stop the cleaning. Each finished optional stage
        /// leaves its result on screen for 2 s before the next one begins. Every UI access goes
        /// through Dispatcher.Invoke.
        /// </summary>
        private void ThreadProc()
        {

            if (bCreateRestorePoint)
            {
                // show please wait
                Dispatcher.Invoke(() =>
                {
                    txtText.Text = Application.Current.Resources["Creating System Restore Point"] + "...";
                });

                bool bResult = false;
                // An exception from the restore-point call counts as a failure, the same as a
                // false return.
                try
                {
                    if (Utils.Utils.CreateSystemRestorePoint("before clean"))
                    {
                        bResult = true;
                    }
                }
                catch { }

                // Returning here, before the Invoke, means no update is sent to the window after
                // closing has started.
                if (bCancelThread) return;

                Dispatcher.Invoke(() =>
                {
                    storyboardLoading.Stop();

                    if (bResult)
                    {
                        txtText.Text = (string)Application.Current.Resources["Restore Point created successfully"];
                        imgLoading.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/res/success.png"));
                    }
                    else
                    {
                        txtText.Text = (string)Application.Current.Resources["Failed to create Restore Point"];
                        imgLoading.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/res/error.png"));
                    }
                });
                Thread.Sleep(2000);
            }

            if (bCancelThread) return;

            if (bCreateFullBackup)
            {
                // show please wait
                Dispatcher.Invoke(() =>
                {
                    imgLoading.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/res/wait.png"));
                    ((Storyboard)Resources["Storyboard"]).Begin();

                    txtText.Text = Application.Current.Resources["Creating Full Registry Backup"] + "...";
                });

                if (bCancelThread) return;

                // One timestamp serves the whole entry. Its Ticks value names both the zip file
                // and strFolderName. lgDateOnlyCreated removes the time of day, so 14:30 on a
                // given day becomes 00:00 on that same day.
                var dt = DateTime.Now;

                var backupItem = new BackupGridItem();

                backupItem.strName = (string)Application.Current.Resources["Full before cleaning"];
                backupItem.strTimeCreated = dt.ToString(DateTimeFormatInfo.CurrentInfo.LongTimePattern);
                backupItem.strDateCreated = dt.ToString(DateTimeFormatInfo.CurrentInfo.ShortDatePattern);
                backupItem.lgDateCreated = dt.ToBinary();
                backupItem.lgDateOnlyCreated = dt.AddTicks(-(dt.TimeOfDay).Ticks).ToBinary();
                backupItem.strUserName = Environment.UserName;
                backupItem.strNote = "";

                string strPath;
                VSSettings.VSGetSettings("Backup\\", "BackupPath", out strPath, VSSettings.DEF_BACKUP_PATH);
                // No separator is inserted between BackupPath and the machine name, so the result
                // is a well-formed path only when the stored BackupPath ends with one.
                strPath = strPath + Environment.MachineName + "\\" + Utils.Utils.UserSID + "\\Backups";
                backupItem.strPathRoot = strPath;
                // For example, a root of R gives R\<ticks>.zip, the same string later used as the
                // zip target.
                strPath = strPath + "\\" + dt.Ticks + ".zip";
                backupItem.strFolderName = (dt.Ticks) + "";
                backupItem.bIsFullBackup = true;
                backupItem.strTypeResName = "Full";
                backupItem.strType = (string)Application.Current.Resources[backupItem.strTypeResName];
                backupItem.strPath = strPath;


                // The backup mutex is held from here while the "Last" folder, the zip and
                // the backup list are written. Every return after this point must release it, as
                // the cancel check below does.
                try
                {
                    VSSettings.mutexBackup.WaitOne();
                }
                catch { };

                if (bCancelThread) { VSSettings.mutexBackup.ReleaseMutex(); return; }

                // The "Last" folder is deleted and recreated for each backup, so the native call
                // always writes into an empty folder. That folder is then zipped as a whole.
                string strTempLocLast = backupItem.strPathRoot + "\\Last\\";
                Utils.Utils.VSDeleteDirectory(strTempLocLast, true);
                Directory.CreateDirectory(strTempLocLast);


                // bResult stays false when the native call returns false, and it is reset to false
                // if zipping or reading the file size throws.
                bool bResult = false;
                try
                {
                    if (dll_CreateFRB(strTempLocLast))
                    {
                        bResult = true;
                        // This target is the same string as backupItem.strPath (root + "\\" + ticks +
                        // ".zip"), which is why the FileInfo below can read its size.
                        ZipFile.CreateFromDirectory(strTempLocLast, backupItem.strPathRoot + "\\" + backupItem.strFolderName + ".zip");

                        var fi = new FileInfo(backupItem.strPath);
                        backupItem.strSize = Utils.Utils.GetSizeFormated(fi.Length);
                        backupItem.lgSize = fi.Length;
                    }
                }
                catch { bResult = false; }

                // The backup entry is saved to the list only when the backup and its zip were
                // made, so the list names no backup that can't be restored.
                if (bResult)
                {
                    // The load, add and save of the backup list happen while the backup mutex is
                    // held, so other holders of the mutex cannot write the list in between.
                    var listFull = Utils.Utils.LoadBackups(null);
                    backupItem.VerifyStringsForXML();
                    listFull.Add(backupItem);
                    Utils.Utils.SaveBackups(listFull);
                }

                // Released after the list is saved and before the UI update and the 2 s pause, so
                // the mutex is not held while the thread sleeps.
                VSSettings.mutexBackup.ReleaseMutex();

                Dispatcher.Invoke(() =>
                {
                    storyboardLoading.Stop();

                    if (bResult)
                    {
                        txtText.Text = (string)Application.Current.Resources["Done!"];
                        imgLoading.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/res/success.png"));
                    }
                    else
                    {
                        txtText.Text = (string)Application.Current.Resources["Error"];
                        imgLoading.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/res/error.png"));
                    }
                });
                Thread.Sleep(2000);
            }

            // now remove the entries from the registry
            if (bCancelThread) return;

            // Puts the wait image back and restarts the spinner, because the previous stage may
            // have stopped it and shown a result icon.
            Dispatcher.Invoke(() =>
            {
                // show please wait
                imgLoading.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/res/wait.png"));
                ((Storyboard)Resources["Storyboard"]).Begin();

                txtText.Text = (string)Application.Current.Resources["Cleaning"] + "...";
            });

            if (bCancelThread) return;

            // Holding the operations list's lock for the whole delete pass keeps other users of
            // that list from adding or saving entries until the deletions and the save below are
            // done.
            lock (((System.Collections.ICollection)CompletedOperations.CompletedOperationsHelper.listOperations).SyncRoot)
            {

                // Stays empty unless all users are scanned, in which case it holds the hives
                // loaded here, which are unloaded again after the loop.
                List<string> listHives = new List<string>();
                // When scanning for all users, the other users' hives are loaded before the loop
                // so their items can be reached, and unloaded only after every item has
                // been tried.
                if (pageParent.registryScanner.bScanForAllUsers)
                {
                    listHives = Utils.Utils.VSLoadAllUserHives();
                }

                var listDeleted = new List<RegistryGridItem>();
                itemsFailedToDelete = new List<RegistryGridItem>();
                // Entries that are not RegistryGridItem are skipped. Grid removal is deferred to
                // the UI thread, so the collection is not changed while this loop walks it.
                foreach (var item in pageParent.ctrlGrid.Items )
                {
                    if (item is RegistryGridItem)
                    {
                        var gridItem = (RegistryGridItem)item;
                        if (gridItem.bChecked || bQuickScan)
                        {
                            // delete the item
                            bool bSuccess = false;

                            if(bForceDelete)
                            {
                                // Force Delete uses the forced delete call; otherwise the normal
                                // delete runs with makeCO: true. Either way, a false result puts
                                // the item into itemsFailedToDelete.
                                bSuccess = Utils.Utils.VSDeleteRegItemForced(gridItem, true, true);
                            }
                            else
                            {
                                bSuccess = Utils.Utils.VSDeleteRegItem(gridItem, makeCO: true);
                            }

                            if (bSuccess)
                            {
                                listDeleted.Add(gridItem);
                            }
                            else
                            {
                                itemsFailedToDelete.Add(gridItem);
                            }
                        }
                    }
                }



                if (pageParent.registryScanner.bScanForAllUsers)
                {
                    Utils.Utils.VSUnLoadHives(listHives);
                }


                // Read after the loop and before SaveOperations. This is the count of the whole
                // operations list, and the same number decides the success or error icon and fills
                // the "Deleted" message.
                int nCount = CompletedOperations.CompletedOperationsHelper.listOperations.Count;

                CompletedOperations.CompletedOperationsHelper.SaveOperations("", "");

                // All grid and control changes happen here on the UI thread, still inside the
                // lock, since Invoke blocks until this block has run.
                Dispatcher.Invoke(() =>
                {
                    // delete from the grid
                    foreach (var item in listDeleted)
                    {
                        ((ListCollectionView)pageParent.ctrlGrid.ItemsSource).Remove(item);
                    }

                    storyboardLoading.Stop();

                    // Only when this count is above zero does the dialog show the success icon and
                    // the second backup text. Otherwise it shows the error icon.
                    if (nCount > 0)
                    {
                        imgLoading.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/res/success.png"));

                        txtTextBackup2.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        txtTextBackup2.Visibility = Visibility.Collapsed;
                        imgLoading.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/res/error.png"));
                    }

                    txtText.Text = String.Format((string)Application.Current.Resources["Deleted {0} Item(s)!"], nCount);

                    
                    btnCancel.Visibility = Visibility.Collapsed;
                    // The failed-items panel appears only when at least one delete returned false.
                    // Its text shows the count, for example " 3 item(s) could not be deleted".
                    if (itemsFailedToDelete.Count > 0)
                    {
                        panelFailed.Visibility = Visibility.Visible;
                        txtText2.Text = String.Format((string)Application.Current.Resources[" {0} item(s) could not be deleted"], itemsFailedToDelete.Count);
                    }

                    // From this point Enter or Escape closes the dialog.
                    KeyUp += OnKeyUpHandler;

                    // disable clean button
                    pageParent.commandsFrame.btnClean.IsEnabled = false;

                    // OK is the way out that stores the checkbox states as the "Last" values.
                    btnOK.Visibility = Visibility.Visible;

                    // After a quick scan the parent's count is left as it is. Otherwise an empty
                    // grid starts a new scan, and a non-empty one gets its found count and
                    // checkbox groups refreshed.
                    if (!bQuickScan)
                    {
                        int nGridCount = ((ListCollectionView)pageParent.ctrlGrid.ItemsSource).Count;
                        if (nGridCount == 0)
                        {
                            pageParent.btnScanAgain_Click(null, null);
                        }
                        else
                        {
                            pageParent.txtTotalFound.Text = Application.Current.Resources["Found:"] + " " + nGridCount;
                            pageParent.ParseCheckedItems();
                            pageParent.UpdateGroupCheckboxes();
                        }
                    }
                });
            }
        }

        #endregion
    }
}
