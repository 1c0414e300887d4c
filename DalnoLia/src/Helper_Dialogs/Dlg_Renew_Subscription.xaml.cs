/*
 * Shows a borderless dialog saying the update subscription has expired, with the expiry date put
 * into a localized message, and a link that calls Settings.Links.OpenUpdateSubscriptionLink. The
 * title bar is custom: routed-command handlers minimize, maximize, restore and close the dialog,
 * and pass minimize and activation on to the application's MainWindow. Dragging the top panel
 * moves the window by hand. The mouse-down handler sets three fields that the mouse-move handler
 * reads, and the move is clamped against the work area.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DalnoLia.Utils;

namespace DalnoLia.Helper_Dialogs
{
    /// <summary>
    /// Interaction logic for Dlg_Renew_Subscription.xaml
    /// </summary>
    public partial class Dlg_Renew_Subscription : Window
    {
        /// <summary>
        /// Cursor position in screen pixels, plus the window's Top and Left, recorded when a drag
        /// starts; each move measures its offset from these, not from the previous move, so
        /// rounding does not build up.
        /// </summary>
        private System.Drawing.Point lastClickPoint;
        private double windowLeft;
        private double windowTop;
        
        public Dlg_Renew_Subscription()
        {
            InitializeComponent();

            // The resource key is the English message itself; the localized text it returns has
            // {0} replaced by the license expiry date in short-date form.
            txtDescription.Text = string.Format((string)System.Windows.Application.Current.Resources["Your Update Subscription is expired on {0}, thus you are not eligible to update your current version of Dorrilix Registry Cleaner. Please renew your Update Subscription if you want to install and use the latest version."], Utils.Utils.GetShortDateString(Utils.Utils.LicenseExpirationDate));
        }

        #region Main_Window_Buttons
        private void OnCanExecuteCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }
        private void OnExecuteCommandMinimize(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.MinimizeWindow(this);

            // The main window is minimized and its state saved along with this dialog only when it
            // is a MainWindow.
            if (Application.Current.MainWindow is MainWindow)
            {
                ((MainWindow)Application.Current.MainWindow).MinimizeAndSaveWindowStatus();

            }
        }
        private void OnExecuteCommandMaximize(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.MaximizeWindow(this);

        }
        private void OnExecuteCommandRestore(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.RestoreWindow(this);

        }
        private void OnExecuteCommandClose(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.CloseWindow(this);
        }
        private void OnActivated(object sender, EventArgs e)
        {
            if (Application.Current.MainWindow is MainWindow)
            {
                ((MainWindow)Application.Current.MainWindow).RestoreAndLoadWindowStatus();
            }

        }
        private void OnStateChanged(object sender, EventArgs e)
        {
            // Maximized gets an 8-unit border on every side and shows only Restore; any other
            // state gets 3 units with none on top and shows only Maximize.
            if (WindowState == WindowState.Maximized)
            {
                MainWindowBorder.BorderThickness = new System.Windows.Thickness(8, 8, 8, 8);
                RestoreButton.Visibility = Visibility.Visible;
                MaximizeButton.Visibility = Visibility.Collapsed;

            }
            else
            {
                MainWindowBorder.BorderThickness = new System.Windows.Thickness(3, 0, 3, 3);
                RestoreButton.Visibility = Visibility.Collapsed;
                MaximizeButton.Visibility = Visibility.Visible;
            }

        }
        private void topPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            UIElement uiElement = sender as UIElement;
            if (uiElement == null)
            {
                return;
            }
            lastClickPoint = System.Windows.Forms.Control.MousePosition;
            windowTop = Top;
            windowLeft = Left;
            // The move handler is attached only for this drag, and capturing the mouse keeps
            // MouseMove events arriving after the cursor leaves the panel.
            uiElement.MouseMove += topPanel_MouseMove;
            uiElement.CaptureMouse();

        }
        private void topPanel_MouseMove(object sender, MouseEventArgs e)
        {
            UIElement uiElement = sender as UIElement;
            if (uiElement == null)
            {
                return;
            }
            // The drag ends here rather than in a button-up handler, which removes the handler and
            // the capture set up on mouse-down.
            if (e.LeftButton == MouseButtonState.Released)
            {
                uiElement.MouseMove -= topPanel_MouseMove;
                uiElement.ReleaseMouseCapture();
                return;
            }
            System.Drawing.Point p = System.Windows.Forms.Control.MousePosition;

            int xDifference = p.X - lastClickPoint.X;
            int yDifference = p.Y - lastClickPoint.Y;
            // The cursor moves in pixels, the window in DIPs: the offsets are scaled by the DPI.
            xDifference = (int)(xDifference / System.Windows.Media.VisualTreeHelper.GetDpi(this).DpiScaleX);
            yDifference = (int)(yDifference / System.Windows.Media.VisualTreeHelper.GetDpi(this).DpiScaleY);

            Left = windowLeft + xDifference;

            // Bottom clamp: with a work-area height of 1040, windowTop 900 and a 200-unit drag
            // down, 1100 is not below 1030, so Top becomes 1030.
            if (windowTop + yDifference < SystemParameters.WorkArea.Height - 10)
            {
                Top = windowTop + yDifference;
            }
            else
            {
                Top = SystemParameters.WorkArea.Height - 10;

            }

            // Top clamp applies only when the work area starts below the screen top. For example,
            // WorkArea.Top 40 and a target of 20 give Top 45. It runs last, so it overrides the
            // bottom clamp. With WorkArea.Top at 0, the window can be dragged above the screen.
            if (SystemParameters.WorkArea.Top > 0 && windowTop + yDifference < SystemParameters.WorkArea.Top + 5)
            {
                Top = SystemParameters.WorkArea.Top + 5;
            }



        }
        private void TopPanel_MouseDown(object sender, MouseButtonEventArgs e)
        {
        }
        #endregion
        private void LnkBtnRenew_RequestNavigate(object sender, RoutedEventArgs e)
        {
            Settings.Links.OpenUpdateSubscriptionLink();
        }

    }
}
