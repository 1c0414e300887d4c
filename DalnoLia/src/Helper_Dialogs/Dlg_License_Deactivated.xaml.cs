/*
 * Window with its own title-bar chrome. Its command handlers minimize, maximize, restore and close
 * it, and the state handler swaps the maximize and restore buttons to match. Minimizing and
 * activating this dialog also save or restore the main window's status when the main window is a
 * MainWindow. Dragging is done by hand: a mouse-down records the start positions, then mouse moves
 * shift the window until the left button is seen released. The register button ends the dialog
 * with a true result.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Point = System.Drawing.Point;
using Control = System.Windows.Forms.Control;

namespace DalnoLia.Helper_Dialogs
{
    /// <summary>
    /// Interaction logic for Dlg_License_Deactivated.xaml
    /// </summary>
    public partial class Dlg_License_Deactivated : Window
    {
        public Dlg_License_Deactivated()
        {
            InitializeComponent();
        }

        #region MainWindow Commands
        private void CloseCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Closing is allowed in every state.
            e.CanExecute = true;
        }

        private void MinimizeCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.MinimizeWindow(this);
            // The cast is guarded so nothing happens when the application's main window is of
            // another type.
            if (System.Windows.Application.Current.MainWindow is MainWindow)
            {
                ((MainWindow)System.Windows.Application.Current.MainWindow).MinimizeAndSaveWindowStatus();
            }
        }

        private void MaximizeCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.MaximizeWindow(this);
        }

        private void RestoreCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.RestoreWindow(this);
        }

        private void CloseCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.CloseWindow(this);
        }

        private void Window_Activated(object sender, EventArgs e)
        {
            if (System.Windows.Application.Current.MainWindow is MainWindow)
            {
                ((MainWindow)System.Windows.Application.Current.MainWindow).RestoreAndLoadWindowStatus();
            }
        }

        private void Window_StateChanged(object sender, EventArgs e)
        {
            // Only one of the Restore and Maximize buttons is visible at a time, always the one
            // that fits the new state.
            if (WindowState == WindowState.Maximized)
            {
                MainWindowBorder.BorderThickness = new Thickness(8);
                RestoreButton.Visibility = Visibility.Visible;
                MaximizeButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                MainWindowBorder.BorderThickness = new Thickness(3, 0, 3, 3);
                RestoreButton.Visibility = Visibility.Collapsed;
                MaximizeButton.Visibility = Visibility.Visible;
            }
        }
        #endregion

        /// <summary>
        /// Start-of-drag snapshot: the cursor in screen pixels and the window's Top and Left. Each
        /// move is measured from here, not from the previous move.
        /// </summary>
        private Point screenPosition;
        private double winTop;
        private double winLeft;
        /// <summary>
        /// Window Drag Function
        /// </summary>
        private void MouseDrag_Start(object sender, MouseButtonEventArgs e)
        {
            UIElement parent = sender as UIElement;
            if (parent == null) return;

            screenPosition = Control.MousePosition;
            winTop = Top;
            winLeft = Left;

            parent.MouseMove += MouseDrag_Move;
            // Capturing the mouse keeps MouseMove events arriving at the element even when a fast
            // drag takes the cursor outside it.
            parent.CaptureMouse();
        }

        private void MouseDrag_Move(object sender, System.Windows.Input.MouseEventArgs e)
        {
            UIElement self = sender as UIElement;
            if (self == null) return;

            // The drag ends on the first move seen without the left button. This detaches the
            // handler and releases the capture taken at the start.
            if (e.LeftButton == MouseButtonState.Released)
            {
                self.MouseMove -= MouseDrag_Move;
                self.ReleaseMouseCapture();
                return;
            }

            Point m = Control.MousePosition;
            int diffX = m.X - screenPosition.X;
            int diffY = m.Y - screenPosition.Y;
            // The cursor moves in pixels, the window in DIPs: the offsets are scaled by the DPI.
            diffX = (int)(diffX / System.Windows.Media.VisualTreeHelper.GetDpi(this).DpiScaleX);
            diffY = (int)(diffY / System.Windows.Media.VisualTreeHelper.GetDpi(this).DpiScaleY);

            Left = winLeft + diffX; //Move horizontal

            // Example: WorkArea.Height 1040, winTop 1000, diffY 50 gives 1050, which is not below
            // 1030, so Top is pinned at 1030.
            if (winTop + diffY < SystemParameters.WorkArea.Height - 10) //Prevent title bar from moving below desktop working area
            {
                Top = winTop + diffY; //Move vertical
            }
            else
            {
                Top = SystemParameters.WorkArea.Height - 10;
            }

            // This lower bound is applied only when the work area starts below the screen top. Top
            // is then kept at least 5 below WorkArea.Top.
            if (SystemParameters.WorkArea.Top > 0) //Taskbar only 1 time
            {
                if (winTop + diffY < (SystemParameters.WorkArea.Top + 5)) //Prevent title bar from moving above desktop working area
                {
                    Top = SystemParameters.WorkArea.Top + 5;
                }
            }
        }

        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            
        }

        private void btnRegister_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a dialog shown with ShowDialog closes it, and ShowDialog
            // returns true.
            DialogResult = true;
        }
    }
}
