/*
 * Wraps a ToggleButton in a settings row and re-raises the toggle's click as this control's own
 * bubbling Click event, so page code subscribes to the row instead of the inner switch. The
 * checked state and four badges are bool properties that read and write the inner elements
 * directly, with each badge's Visibility serving as its stored value. The info button fades in and
 * out as the mouse enters and leaves the row. Clicking it opens a popup built in code from Caption
 * as a bold header and Tag as the body text.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace DalnoLia.UserControls
{
    /// <summary>
    /// Interaction logic for ToggleButtonTuner.xaml
    /// </summary>
    public partial class ToggleButtonTuner : UserControl
    {
        // Identifies the Click routed event
        public static readonly RoutedEvent ClickEvent = EventManager.RegisterRoutedEvent("Click", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ToggleButtonTuner));

        // Provide CLR accessors for the event
        public event RoutedEventHandler Click
        {
            add { AddHandler(ClickEvent, value); }
            remove { RemoveHandler(ClickEvent, value); }
        }

        /// <summary>
        /// A dependency property, so the caption TextBlock in XAML can bind to it by element name;
        /// until it is set, the metadata default is shown.
        /// </summary>
        public static readonly DependencyProperty CaptionProperty =
               DependencyProperty.Register(
                   "Caption",
                   typeof(string),
                   typeof(ToggleButtonTuner),
                   new PropertyMetadata("666")
               );

        public string Caption
        {
            get { return (string)GetValue(CaptionProperty); }
            set { SetValue(CaptionProperty, value); }
        }

        public int nLastAppliedValue = 0;
        public int nCurrValue = 0;

        public DalnoLia.MainPages.Page_Registry_Tuner.TunerCategories Category;

        private System.Windows.Controls.Primitives.Popup infoPopup;

        /// <summary>
        /// Passes straight through to the inner ToggleButton with no backing field; setting it
        /// changes the switch on screen but does not raise Click, which comes only from the
        /// button's own click handling.
        /// </summary>
        public bool isChecked
        {
            get
            {
                return toggleSwitch.IsChecked.Value;
            }
            set
            {
                toggleSwitch.IsChecked = value;
            }
        }

        /// <summary>
        /// The badge's visibility is the only record of this flag, so the getter reports true only
        /// when the TextBlock is exactly Visible.
        /// </summary>
        public bool isSetByDorrilix
        {
            get
            {
                return txtByDorrilix.Visibility == Visibility.Visible;
            }
            set
            {
                if (value)
                {
                    txtByDorrilix.Visibility = Visibility.Visible;
                }
                else
                {
                    txtByDorrilix.Visibility = Visibility.Hidden;
                }
            }
        }

        /// <summary>
        /// Hidden rather than Collapsed keeps the badge's slot in the horizontal row, so the badges
        /// after it keep their positions whether or not it shows.
        /// </summary>
        public bool isRestartRequired
        {
            get
            {
                return txtRestartRequired.Visibility == Visibility.Visible;
            }
            set
            {
                if (value)
                {
                    txtRestartRequired.Visibility = Visibility.Visible;
                }
                else
                {
                    txtRestartRequired.Visibility = Visibility.Hidden;
                }
            }
        }

        public bool isRestartPCRequired
        {
            get
            {
                return txtRestartPCRequired.Visibility == Visibility.Visible;
            }
            set
            {
                if (value)
                {
                    txtRestartPCRequired.Visibility = Visibility.Visible;
                }
                else
                {
                    txtRestartPCRequired.Visibility = Visibility.Hidden;
                }
            }
        }

        public bool isLogOutRequired
        {
            get
            {
                return txtLogOutRequired.Visibility == Visibility.Visible;
            }
            set
            {
                if (value)
                {
                    txtLogOutRequired.Visibility = Visibility.Visible;
                }
                else
                {
                    txtLogOutRequired.Visibility = Visibility.Hidden;
                }
            }
        }

        public ToggleButtonTuner()
        {
            InitializeComponent();
        }

        public bool bDisabled = false;

        /// <summary>
        /// Wired to the inner toggle's Click in XAML; raising a fresh args object makes the event
        /// leave from this control instead of the inner button.
        /// </summary>
        void OnClick(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(ClickEvent));
        }

        /// <summary>
        /// Builds the help popup from scratch on every click: a rounded border holding a vertical
        /// WrapPanel with the header above the body, both capped at 400 wide and wrapped.
        /// </summary>
        private void btnInfo_Click(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button; if (btn == null) return;

            Border infoBorder = new Border();
            infoBorder.CornerRadius = new CornerRadius(7, 7,7,7);
            infoBorder.BorderThickness = new Thickness(3);
            infoBorder.Background = (SolidColorBrush)Application.Current.Resources["colorHover"];
            infoBorder.BorderBrush = (SolidColorBrush)Application.Current.Resources["colorHover"];

            // Wrap panel
            WrapPanel panel = new WrapPanel();
            panel.Orientation = Orientation.Vertical;
            infoBorder.Child = panel;
            panel.Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));

            // setup header text
            TextBlock header = new TextBlock();
            header.Margin = new Thickness(10);
            header.Padding = new Thickness(5, 2, 5, 2);
            header.Text = this.Caption;
            header.Background = null;
            header.Foreground = (SolidColorBrush)Application.Current.Resources["colorFG"];
            header.MaxWidth = 400;
            header.TextWrapping = TextWrapping.Wrap;
            header.FontWeight = FontWeights.Bold;

            // setup content text
            TextBlock content = new TextBlock();
            content.Margin = new Thickness(10,0,10,10);
            content.Padding = new Thickness(5, 2, 5, 2);
            // Tag carries the help text; with no Tag the body stays empty and only the header
            // shows.
            if (this.Tag != null)
            {
                content.Text = this.Tag.ToString();
            }
            content.Background = null;
            content.Foreground = (SolidColorBrush)Application.Current.Resources["colorFG"];
            content.MaxWidth = 400;
            content.TextWrapping = TextWrapping.Wrap;

            // Closes the popup from a previous click before the reference is replaced, so only the
            // latest popup stays open.
            if (infoPopup != null)
            {
                infoPopup.IsOpen = false;
            }

            // setup popup
            infoPopup = new Popup();
            infoPopup.AllowsTransparency = true;

            panel.Children.Add(header);
            panel.Children.Add(content);
            infoPopup.Child = infoBorder;
            // Anchors the popup to the info button; with no Placement set it opens below it.
            infoPopup.PlacementTarget = btn;
            // StaysOpen false lets a click outside the popup close it without further code.
            infoPopup.StaysOpen = false;
            infoPopup.IsOpen = true;

            // Marks the routed Click handled so ancestors listening for button clicks don't also
            // react to the info button.
            e.Handled = true;
        }

        /// <summary>
        /// Fades the info button from 0 to 1 over 0.2 s; BeginAnimation replaces any running fade,
        /// and because From is fixed, a half-finished fade-out jumps to 0 before rising.
        /// </summary>
        private void UserControl_MouseEnter(object sender, MouseEventArgs e)
        {
            System.Windows.Media.Animation.DoubleAnimation animation = new System.Windows.Media.Animation.DoubleAnimation();
            animation.From = 0;
            animation.To = 1;
            animation.Duration = TimeSpan.FromSeconds(0.2);

            btnInfo.BeginAnimation(UserControl.OpacityProperty, animation);
        }

        /// <summary>
        /// Mirror of the enter fade; the final value holds after the animation ends, keeping the
        /// button at 0 opacity.
        /// </summary>
        private void UserControl_MouseLeave(object sender, MouseEventArgs e)
        {
            System.Windows.Media.Animation.DoubleAnimation animation = new System.Windows.Media.Animation.DoubleAnimation();
            animation.From = 1;
            animation.To = 0;
            animation.Duration = TimeSpan.FromSeconds(0.2);
            btnInfo.BeginAnimation(UserControl.OpacityProperty, animation);
        }
    }
}
