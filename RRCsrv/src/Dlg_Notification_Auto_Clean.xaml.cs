/*
 * Shows a toast-style bubble in the lower-right corner of the primary screen after an automatic
 * registry clean has run. The constructor applies the saved theme and places the window just below
 * the visible screen. Showing the window checks the saved opt-out, fills in the task name, the
 * deleted-item count and the scan type, starts a one-shot ten-second countdown, and slides the
 * bubble up while fading it in. The countdown, the close button and the details button all end in
 * CloseWithAnimation, whose fade completion closes the window. The details button also opens a
 * separate window built from the same operation list.
 */
namespace RRCsrv
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Collections.ObjectModel;
    using global::System.Diagnostics;
    using global::System.Drawing;
    using global::System.IO;
    using global::System.IO.Compression;
    using global::System.Linq;
    using global::System.Security.Principal;
    using global::System.Text;
    using global::System.Threading;
    using global::System.Timers;
    using global::System.Windows;
    using global::System.Windows.Controls;
    using global::System.Windows.Input;
    using global::System.Windows.Media;
    using global::System.Windows.Media.Animation;
    using global::System.Windows.Media.Imaging;
    using global::System.Xaml;
    using global::DalnoLia.Helper_Dialogs;
    using global::DalnoLia.Settings;
    using global::DalnoLia.Utils;
    using Application = global::System.Windows.Application;
    using DataFormats = global::System.Windows.DataFormats;
    using DragDropEffects = global::System.Windows.DragDropEffects;
    using MessageBox = global::System.Windows.MessageBox;
    using Orientation = global::System.Windows.Controls.Orientation;

    /// <summary>
    /// Interaction logic for Dlg_Notification_Auto_Clean.xaml
    /// </summary>
    public partial class Dlg_Notification_Auto_Clean : Window
    {
        /// <summary>
        /// Provides the name, period and scan mode for the labels. It has to be assigned before the
        /// window is shown, because the visibility handler reads it then.
        /// </summary>
        public DalnoLia.Utils.Utils.AutoCleanItem autoClean;
        /// <summary>
        /// Its Count becomes the deleted-items figure, and the same list is handed to the details
        /// window, so it must be set before showing and before the details button is used.
        /// </summary>
        public List<DalnoLia.Utils.Utils.RegistryGridItem> listOperations;

        /// <summary>
        /// After 10000 ms the one-shot timer starts the close animation; its Elapsed runs on a
        /// thread-pool thread.
        /// </summary>
        System.Timers.Timer timerCountDown = new System.Timers.Timer(10000);

        double taskBarHeight = 0;
        System.Drawing.Rectangle screen;

        private const int OFFSET_RIGHT = 10;


        public Dlg_Notification_Auto_Clean()
        {
            InitializeComponent();

            VSSettings.VSGetSettings("General\\", "Theme", out string strTheme, VSSettings.DEF_THEME);

            DalnoLia.Utils.Utils.SetTheme(strTheme);

            screen = new System.Drawing.Rectangle(0, 0, (int)SystemParameters.PrimaryScreenWidth, (int)SystemParameters.PrimaryScreenHeight);
            // Taskbar estimate: full screen height minus the work area's client height minus one
            // caption bar, e.g. 1080 - 1017 - 23 = 40.
            taskBarHeight = SystemParameters.PrimaryScreenHeight - SystemParameters.FullPrimaryScreenHeight - SystemParameters.WindowCaptionHeight;

            // Puts the window at the right edge with its top at the screen height, off screen,
            // which is where the show slide begins.
            Left = screen.Width - Width;
            Top = screen.Height;

            this.IsVisibleChanged += Window_IsVisibleChanged;
            this.Closing += Notify_Closing;

            this.MouseEnter += Notify_Mouse_Enter;
        }

        private void Notify_Mouse_Enter(object sender, MouseEventArgs e)
        {
            // The first hover while counting down disables the timer for good, so the bubble then
            // stays until a button closes it. A hover after Elapsed finds the timer already
            // disabled and leaves the closing animation alone.
            if (timerCountDown.Enabled)
            {
                timerCountDown.Enabled = false;

                DoubleAnimation fadeAnimation = new DoubleAnimation
                {
                    From = 0.9,
                    To = 1.0,
                    Duration = TimeSpan.FromSeconds(0.1),
                };
                this.BeginAnimation(OpacityProperty, fadeAnimation);
            }
        }


        void CountDown_Elapsed(object? sender, ElapsedEventArgs e)
        {
            if (Application.Current != null)
            {
                // Invoke hands the close to the UI thread that owns the window; if
                // Application.Current is null, nothing happens.
                Application.Current.Dispatcher.Invoke(new Action(this.NotifyBubble_Guarantee_Close));
            }
        }

        private void NotifyBubble_Guarantee_Close()
        {
            CloseWithAnimation();
        }

        public void CloseWithAnimation()
        {
            DoubleAnimation fadeAnimation = new DoubleAnimation
            {
                From = 0.9,
                To = 0.0,
                Duration = TimeSpan.FromSeconds(1.2),
            };

            // Slides from the resting position (e.g. 1080 - 150 - 40 = 890) down to the screen
            // height, out of view.
            DoubleAnimation slideAnimation = new DoubleAnimation
            {
                From = screen.Height - this.Height - taskBarHeight,
                To = screen.Height,
                Duration = TimeSpan.FromSeconds(1),
            };

            // Close waits for the longer 1.2 s fade, so the 1 s slide has finished first.
            fadeAnimation.Completed += OnCloseAnimComplete;

            this.BeginAnimation(TopProperty, slideAnimation);
            this.BeginAnimation(OpacityProperty, fadeAnimation);
        }


        private void Notify_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // The countdown ends with the bubble, so it never fires on the closed window.
            timerCountDown.Dispose();
            // A stored 0 makes later bubbles close themselves as soon as they become visible.
            if (cbNeverShow.IsChecked == true)
                VSSettings.VSSetSettings("General\\", "Auto Clean Notification", 0);
        }


        void Window_IsVisibleChanged(object? sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.IsVisible)
            {
                long show;
                VSSettings.VSGetSettings("General\\", "Auto Clean Notification", out show,VSSettings.DEF_SHOW_AUTO_CLEAN_NOTIFY);

                // When the user has opted out, the window closes before the timer starts or any
                // label is set.
                if (show == 0)
                {
                    this.Close();
                    return;
                }


                // AutoReset false makes the countdown fire once and leaves Enabled false
                // afterwards.
                timerCountDown.AutoReset = false;
                timerCountDown.Elapsed += CountDown_Elapsed;
                timerCountDown.Start();


                txtName.Text = autoClean.strName;
                // Inserts the list size into the localized pattern, so with 12 operations the {0}
                // placeholder becomes 12.
                txtDeletedItems.Text = string.Format((string)Application.Current.Resources["Deleted {0} Item(s)!"], listOperations.Count);

                // Starts as " - " and gains the localized period name; with no matching period
                // only " - " remains.
                string strPeriod = " - ";

                if (autoClean.period == RegistryScanner.AutoTaskPeriods.atpDaily)
                {
                    strPeriod += (string)Application.Current.Resources["Daily"];
                }
                if (autoClean.period == RegistryScanner.AutoTaskPeriods.atpWeekly)
                {
                    strPeriod += (string)Application.Current.Resources["Weekly"];
                }
                if (autoClean.period == RegistryScanner.AutoTaskPeriods.atpMonthly)
                {
                    strPeriod += (string)Application.Current.Resources["Monthly"];
                }



                // Picks the localized scan-mode name and adds the period suffix; a mode outside
                // these four leaves the label text from the XAML unchanged.
                if (autoClean.scanMode == RegistryScanner.ScanModes.esmSafe)
                {
                    txtCleanType.Text = (string)Application.Current.Resources["Safe Scan"] + strPeriod;
                }
                else if (autoClean.scanMode == RegistryScanner.ScanModes.esmModerate)
                {
                    txtCleanType.Text = (string)Application.Current.Resources["Moderate Scan"] + strPeriod;
                }
                else if (autoClean.scanMode == RegistryScanner.ScanModes.esmAdvanced)
                {
                    txtCleanType.Text = (string)Application.Current.Resources["Advanced Scan"] + strPeriod;
                }
                else if (autoClean.scanMode == RegistryScanner.ScanModes.esmCustom)
                {
                    txtCleanType.Text = (string)Application.Current.Resources["Custom Scan"] + strPeriod;
                }

                // The bubble fades in only to 0.9, the value the hover and close animations start
                // from.
                DoubleAnimation fadeAnimation = new DoubleAnimation
                {
                    From = 0.0,
                    To = 0.9,
                    Duration = TimeSpan.FromSeconds(1.2),
                };

                DoubleAnimation slideAnimation = new DoubleAnimation
                {
                    From = screen.Height,
                    To = screen.Height - this.Height - taskBarHeight,
                    Duration = TimeSpan.FromSeconds(1),
                };

                this.BeginAnimation(TopProperty, slideAnimation);
                this.BeginAnimation(OpacityProperty, fadeAnimation);

            }
        }


        void OnCloseAnimComplete(object? sender, EventArgs args)
        {
            this.Close();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            CloseWithAnimation();
        }

        private void btnViewDetails_Click(object sender, RoutedEventArgs e)
        {
            Dlg_Auto_Clean_Details dlg = new Dlg_Auto_Clean_Details(this.listOperations);
            dlg.strAutoCleanName = autoClean.strName;

            // Show returns immediately, so the details window stays open on its own while this
            // bubble slides away.
            dlg.Show();

            CloseWithAnimation();
        }
    }
}
