/*
 * A borderless dialog reports a finished update with the current version string and shows a
 * what's-new page in an embedded web view. After that first page loads, every later navigation is
 * blocked inside the view, and http or https links are opened in the default browser instead.
 * Custom title-bar commands minimize, maximize, restore and close the dialog, and minimizing or
 * activating it is passed on to the main window. Dragging records the screen cursor position and
 * the window origin on mouse down. It then hooks MouseMove on the pressed element and captures the
 * mouse until a move event sees the left button released.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;
using WindowsFormsControl = System.Windows.Forms.Control;

namespace DalnoLia.Helper_Dialogs
{
    public partial class Dlg_Update_Completed : Window
    {
        /// <summary>
        /// Set once by the constructor and read by LoadWhatsNewAsync to start the first navigation.
        /// </summary>
        private string url;
        /// <summary>
        /// Screen cursor position in physical pixels at drag start. With startTop and startLeft it
        /// forms a fixed origin, so each MouseMove applies the total movement since the press
        /// instead of adding up small per-event steps.
        /// </summary>
        private System.Drawing.Point pointDown;
        private double startTop;
        private double startLeft;

        public Dlg_Update_Completed(string strWhatsNewUrl)
        {
            InitializeComponent();
            url = strWhatsNewUrl;
            // The resource is used as a format template whose {0} receives the version string; if
            // the lookup yields null, string.Format throws.
            txtUpdated.Text = string.Format(Application.Current.Resources["Successfully updated to the latest version ({0})"] as string, Utils.Utils.GetVersionString());
            // Runs after url is assigned, because the navigation builds a Uri from it.
            LoadWhatsNewAsync();
            Closing += new CancelEventHandler(Dlg_Update_Completed_Closing);
        }

        private void Dlg_Update_Completed_Closing(object sender, CancelEventArgs e)
        {
        }

        private async void LoadWhatsNewAsync()
        {
            // This first navigation is the one webView_Navigating lets through by way of
            // isBrowserInit.
            webView.Navigate(new Uri(url));
            webView.Visibility = System.Windows.Visibility.Visible;
        }

        private void cmdMinimize_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void cmdMinimize_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.MinimizeWindow(this);

            // Pairs with RestoreAndLoadWindowStatus in ParentWindow_Activated, so the main window
            // follows this dialog when it is minimized and brought back.
            if (Application.Current.MainWindow is MainWindow mainWindow)
            { mainWindow.MinimizeAndSaveWindowStatus(); }
        }

        private void cmdMaximize_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.MaximizeWindow(this);
        }


        /// <summary>
        /// Restore returns this dialog from maximized to its normal size.
        /// </summary>
        private void cmdRestore_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.RestoreWindow(this);
        }

        private void cmdClose_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.CloseWindow(this);
        }

        private void ParentWindow_Activated(object sender, EventArgs e)
        {
            if (Application.Current.MainWindow is MainWindow mainWindow)
            { mainWindow.RestoreAndLoadWindowStatus(); }
        }

        private void ParentWindow_StateChanged(object sender, EventArgs e)
        {
            // Only one of the Restore and Maximize buttons is shown at a time, matching the
            // current state.
            if (this.WindowState == WindowState.Maximized)
            {
                MainWindowBorder.BorderThickness = new Thickness(8);
                RestoreButton.Visibility = System.Windows.Visibility.Visible;
                MaximizeButton.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                MainWindowBorder.BorderThickness = new Thickness(3, 0, 3, 3);
                RestoreButton.Visibility = System.Windows.Visibility.Collapsed;
                MaximizeButton.Visibility = System.Windows.Visibility.Visible;
            }
        }

        private void parentContainer_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is UIElement element)) return;
            pointDown = WindowsFormsControl.MousePosition;
            startTop = this.Top;
            startLeft = this.Left;
            // The handler is added on every press and removed only when a MouseMove sees the
            // button released. Capture keeps move events arriving even when the cursor leaves the
            // element.
            element.MouseMove += new MouseEventHandler(element_MouseMove);
            element.CaptureMouse();
        }

        private void element_MouseMove(object sender, MouseEventArgs e)
        {
            if (!(sender is UIElement element)) return;
            if (e.LeftButton == MouseButtonState.Released)
            {
                element.MouseMove -= new MouseEventHandler(element_MouseMove);
                element.ReleaseMouseCapture();
                return;
            }

            System.Drawing.Point newpoint = WindowsFormsControl.MousePosition;
            int x_offset = newpoint.X - pointDown.X;
            int y_offset = newpoint.Y - pointDown.Y;
            // The cursor moves in pixels, the window in DIPs: the offsets are scaled by the DPI.
            x_offset = (int)(x_offset / System.Windows.Media.VisualTreeHelper.GetDpi(this).DpiScaleX);
            y_offset = (int)(y_offset / System.Windows.Media.VisualTreeHelper.GetDpi(this).DpiScaleY);
            this.Left = startLeft + x_offset;

            // Top is clamped to the work-area height minus 10. With a work area 1040 high,
            // dragging lower stops Top at 1030.
            if ((startTop + y_offset) < (SystemParameters.WorkArea.Height - 10))
            {
                this.Top = startTop + y_offset;
            }
            else
            {
                this.Top = SystemParameters.WorkArea.Height - 10;
            }

            //In case there's any taskbar on the top
            if (SystemParameters.WorkArea.Top > 0)
            {
                // Example: with the work area starting at 40, a drag that would put Top at 30 sets
                // it to 45 instead.
                if ((startTop + y_offset) < (SystemParameters.WorkArea.Top + 5))
                { this.Top = SystemParameters.WorkArea.Top + 5; }
            }
        }

        private void parentContainer_MouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        bool isBrowserInit = true;
        private void webView_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            if (isBrowserInit)
            {
                //The first link is the internal page, don't redirect it
                isBrowserInit = false;
                return;
            }

            // Every navigation after the first is cancelled inside the view. Non-http schemes and
            // a null Uri are dropped without opening anything.
            e.Cancel = true;
            if (e.Uri != null && (e.Uri.Scheme == Uri.UriSchemeHttp || e.Uri.Scheme == Uri.UriSchemeHttps))
            {
                // UseShellExecute opens the URL in the default browser; without shell execution
                // Process.Start would treat the URL as an executable and throw.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo() { FileName = e.Uri.ToString(), UseShellExecute = true });
            }
        }
    }
}
