/*
 * Asks the user for a name, prefilled with "Manual". On OK the name goes into the static srpName
 * field, which the caller reads after ShowDialog returns true, and Cancel makes it return false. A
 * name made only of spaces is refused with a warning box, and the dialog stays open. The custom
 * title bar and top-panel drag work as in Dlg_Renew_Subscription. When the low-resolution flag is
 * set, the window is placed at the left edge and limited to the work-area width.
 */
using System;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using DalnoLia.Utils;
using DalnoLia.Settings;

namespace DalnoLia.Helper_Dialogs
{
    /// <summary>
    /// Interaction logic for Dlg_SRP_Details.xaml
    /// </summary>
    public partial class Dlg_SRP_Details : Window
    {
        /// <summary>
        /// Being static, it outlives the dialog and is shared by every instance. It is written only
        /// on a valid OK, so after Cancel it still holds the previous name, or the empty initial
        /// value.
        /// </summary>
        public static string srpName = "";
        private System.Drawing.Point lastClickPoint;
        private double windowLeft;
        private double windowTop;
        
        public Dlg_SRP_Details()
        {
            InitializeComponent();

            this.txtName.Text = "Manual";
        }
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Only space characters are removed for this test, so "  " is refused while " a "
            // passes and is stored with its spaces kept.
            if (this.txtName.Text.Replace(" ", "").Length == 0)
            {
                Dlg_MessageBox dlg = new Dlg_MessageBox((string)System.Windows.Application.Current.Resources["Please enter name."], System.Drawing.SystemIcons.Warning, false, false, false, true, false);
                dlg.Owner = this;
                // The dialog is blurred while the modal warning is shown; ShowDialog blocks, so
                // the blur is cleared only once the warning closes.
                this.Effect = new BlurEffect();
                dlg.ShowDialog();
                this.Effect = null;

                return;
            }
            srpName = this.txtName.Text;
            // Setting DialogResult closes the window and makes ShowDialog return true; srpName is
            // assigned first, so it is ready when the caller resumes.
            DialogResult = true;
        }
        private void onBtnCancel(object sender, RoutedEventArgs e)
        {
            // Closes the dialog with ShowDialog returning false and leaves srpName unchanged.
            DialogResult = false;
        }

        #region Main_Window_Buttons
        private void OnCanExecuteCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }
        private void OnExecuteCommandMinimize(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.MinimizeWindow(this);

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
        /// <summary>
        /// Counterpart of the minimize handler: activating this dialog asks the MainWindow to
        /// restore and reload its saved state.
        /// </summary>
        private void OnActivated(object sender, EventArgs e)
        {
            if (Application.Current.MainWindow is MainWindow)
            {
                ((MainWindow)Application.Current.MainWindow).RestoreAndLoadWindowStatus();
            }

        }
        private void OnStateChanged(object sender, EventArgs e)
        {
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
            // These three values are the drag's fixed reference until the button is released.
            lastClickPoint = System.Windows.Forms.Control.MousePosition;
            windowTop = Top;
            windowLeft = Left;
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

            // Horizontal movement is not clamped, so the window can be dragged past either side
            // edge.
            Left = windowLeft + xDifference;

            if (windowTop + yDifference < SystemParameters.WorkArea.Height - 10)
            {
                Top = windowTop + yDifference;
            }
            else
            {
                Top = SystemParameters.WorkArea.Height - 10;

            }

            if (SystemParameters.WorkArea.Top > 0 && windowTop + yDifference < SystemParameters.WorkArea.Top + 5)
            {
                Top = SystemParameters.WorkArea.Top + 5;
            }



        }
        private void TopPanel_MouseDown(object sender, MouseButtonEventArgs e)
        {
        }
        #endregion
        #region Resolution

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // On low resolution the window may not be wider than the work area and is moved to the
            // left edge, with manual placement and Left set to 0.
            if (Utils.Utils.bLowResolution)
            {
                this.MaxWidth = SystemParameters.WorkArea.Width;
                this.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
                this.Left = 0;
            }
        }

        #endregion Resolution
    }
}
