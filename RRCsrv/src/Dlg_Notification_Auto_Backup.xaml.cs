/*
 * Shows a toast-style bubble in the lower-right corner of the primary screen after an automatic
 * backup has run. The constructor applies the saved theme and places the window just below the
 * visible screen. When the window becomes visible, the visibility handler reads the saved opt-out,
 * fills in the labels, starts a one-shot ten-second countdown, and slides the bubble up while
 * fading it in. Hovering stops the countdown. Both the countdown and the close button go through
 * CloseWithAnimation, whose fade completion closes the window, and closing saves the "never show"
 * choice.
 */
namespace RRCsrv
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Diagnostics;
    using global::System.Drawing;
    using global::System.IO;
    using global::System.Linq;
    using global::System.Runtime.InteropServices;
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
    using global::DalnoLia.Settings;
    using global::DalnoLia.Utils;
    using Application = global::System.Windows.Application;


    /// <summary>
    /// Interaction logic for Dlg_Notification_Auto_Backup.xaml
    /// </summary>
    public partial class Dlg_Notification_Auto_Backup : Window
    {
        /// <summary>
        /// Provides the name, period and full/partial flag for the labels. It has to be assigned
        /// before the window is shown, because the visibility handler reads it at that moment.
        /// </summary>
        public DalnoLia.Utils.Utils.BackupAutoItem autoBackup;
        /// <summary>
        /// When true, the title is replaced by the localized failure text; otherwise the title
        /// defined in the XAML stays.
        /// </summary>
        public bool bIsFailed = false;

        /// <summary>
        /// The 10000 ms interval means an untouched bubble starts closing ten seconds after it
        /// appears; Elapsed is raised on a thread-pool thread, not on the UI thread.
        /// </summary>
        System.Timers.Timer timerCountDown = new System.Timers.Timer(10000);

        double taskBarHeight = 0;
        System.Drawing.Rectangle screen;

        private const int OFFSET_RIGHT = 10;


        public Dlg_Notification_Auto_Backup()
        {
            InitializeComponent();

            VSSettings.VSGetSettings("General\\", "Theme", out string strTheme, VSSettings.DEF_THEME);

            DalnoLia.Utils.Utils.SetTheme(strTheme);

            screen = new System.Drawing.Rectangle(0, 0, (int)SystemParameters.PrimaryScreenWidth, (int)SystemParameters.PrimaryScreenHeight);
            // Estimates the taskbar height as the full screen height minus the work area's client
            // height minus one caption bar, e.g. 1080 - 1017 - 23 = 40, so the bubble rests 40
            // units above the bottom edge.
            taskBarHeight = SystemParameters.PrimaryScreenHeight - SystemParameters.FullPrimaryScreenHeight - SystemParameters.WindowCaptionHeight;

            // Right-aligned, with Top set to the screen height so the window starts just below the
            // visible area and the show animation slides it up from there.
            Left = screen.Width - Width;
            Top = screen.Height;

            this.IsVisibleChanged += Window_IsVisibleChanged;
            this.Closing += Notify_Closing;

            this.MouseEnter += Notify_Mouse_Enter;
        }

        private void Notify_Mouse_Enter(object sender, MouseEventArgs e)
        {
            // Only a hover while the countdown is running has an effect; after that the timer
            // stays off, so the bubble waits for the close button and leaving with the mouse does
            // not restart it. After Elapsed has fired, Enabled is already false, so hovering
            // cannot interrupt a close in progress.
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


        void CountDown_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (Application.Current != null)
            {
                // Marshals the close onto the UI thread, where the animations and Close have to
                // run; the null check skips this once the application is gone.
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

            // Reverses the show slide, from the resting top (e.g. 1080 - 150 - 40 = 890) down to
            // 1080, just off screen.
            DoubleAnimation slideAnimation = new DoubleAnimation
            {
                From = screen.Height - this.Height - taskBarHeight,
                To = screen.Height,
                Duration = TimeSpan.FromSeconds(1),
            };

            // Closing is tied to the 1.2 s fade rather than the 1 s slide, so the window is
            // already off screen when it closes.
            fadeAnimation.Completed += OnCloseAnimComplete;

            this.BeginAnimation(TopProperty, slideAnimation);
            this.BeginAnimation(OpacityProperty, fadeAnimation);
        }


        private void Notify_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // The countdown ends with the bubble, so it never fires on the closed window.
            timerCountDown.Dispose();
            // Storing 0 here is what makes the visibility check of later bubbles close them at
            // once.
            if (cbNeverShow.IsChecked == true)
                VSSettings.VSSetSettings("General\\", "Auto Backup Notification", 0);
        }


        void Window_IsVisibleChanged(object? sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.IsVisible)
            {
                long show;
                VSSettings.VSGetSettings("General\\", "Auto Backup Notification", out show,VSSettings.DEF_SHOW_AUTO_BACKUP_NOTIFY);

                // Opted out: the window closes before the timer starts or any label is filled.
                if (show == 0)
                {
                    this.Close();
                    return;
                }


                // One-shot, so Elapsed fires once and Enabled turns false afterwards, which the
                // hover handler relies on.
                timerCountDown.AutoReset = false;
                timerCountDown.Elapsed += CountDown_Elapsed;
                timerCountDown.Start();

             
                // Becomes " - " plus the localized Daily, Weekly or Monthly text; if the period
                // matches none of the three checks, it stays just " - ".
                string strPeriod = " - ";

                if (autoBackup.period == RegistryScanner.AutoTaskPeriods.atpDaily)
                {
                    strPeriod += (string)Application.Current.Resources["Daily"];
                }
                if (autoBackup.period == RegistryScanner.AutoTaskPeriods.atpWeekly)
                {
                    strPeriod += (string)Application.Current.Resources["Weekly"];
                }
                if (autoBackup.period == RegistryScanner.AutoTaskPeriods.atpMonthly)
                {
                    strPeriod += (string)Application.Current.Resources["Monthly"];
                }


                if (autoBackup.bIsFullBackup)
                {
                    txtBackupType.Text = (string)Application.Current.Resources["Full"] + strPeriod;
                }
                else
                {
                    txtBackupType.Text = (string)Application.Current.Resources["Partial"] + strPeriod;
                }



                txtName.Text = autoBackup.strName;

                if (this.bIsFailed)
                {
                    txtTitle.Text = (string)Application.Current.Resources["Failed to create backup."];
                }

                // Fades in to 0.9 rather than 1.0, so the bubble rests slightly transparent; the
                // hover and close animations both start from that value.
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
    }
}
