using DalnoLia.MainPages;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Windows.Media.Effects;

namespace DalnoLia.UserControls
{
    /// <summary>
    /// Interaction logic for ComboBoxTuner.xaml
    /// </summary>
    public partial class ComboBoxTuner : UserControl
    {
        /// <summary>
        /// Only stored here; nothing in this class reads or updates these values, so the owning
        /// page keeps them in step.
        /// </summary>
        public int nLastAppliedValue = 0;
        public int nInitialValue = 0;
        public int nCurrValue = 0;
        public MainPages.Page_Registry_Tuner.TunerCategories Category = MainPages.Page_Registry_Tuner.TunerCategories.Other;
        public string strValueName = String.Empty;
        public string Caption
        {
            get { return (string)GetValue(CaptionProperty); }
            set { SetValue(CaptionProperty, value); }
        }

        /// <summary>
        /// Default "666" shows in the info pop-up's bold title when no Caption is set.
        /// </summary>
        public static readonly DependencyProperty CaptionProperty =
            DependencyProperty.Register("Caption", typeof(string), typeof(ComboBoxTuner), new PropertyMetadata("666"));

        /// <summary>
        /// Passes straight through to the inner ComboBox; an out-of-range value follows ComboBox
        /// rules rather than any check here.
        /// </summary>
        public int SelectedIndex
        {
            get { return ComboBox1.SelectedIndex; }
            set { ComboBox1.SelectedIndex = value; }
        }

        public bool bDisabled = false;

        /// <summary>
        /// Registered with ComboBox as owner type, yet raised by this control; handlers attach
        /// through the SelectionChanged wrapper below.
        /// </summary>
        public static readonly RoutedEvent SelectionChangedEvent = EventManager.RegisterRoutedEvent("SelectionChanged", RoutingStrategy.Bubble,
        typeof(RoutedEventHandler), typeof(ComboBox));

        public event RoutedEventHandler SelectionChanged
        {
            add
            {
                AddHandler(SelectionChangedEvent, value);
            }

            remove
            {
                RemoveHandler(SelectionChangedEvent, value);
            }
        }

        /// <summary>
        /// Hidden rather than Collapsed, so the note keeps its slot in the row and the others do
        /// not shift.
        /// </summary>
        public bool isSetByDorrilix
        {
            get { return txtByDorrilix.Visibility == Visibility.Visible ? true : false; }
            set
            {
                if (value) txtByDorrilix.Visibility = Visibility.Visible;
                else txtByDorrilix.Visibility = Visibility.Hidden;
            }
        }

        public bool isRestartRequired
        {
            get { return txtRestartRequired.Visibility == Visibility.Visible ? true : false; }
            set
            {
                if (value) txtRestartRequired.Visibility = Visibility.Visible;
                else txtRestartRequired.Visibility = Visibility.Hidden;
            }
        }

        public bool isRestartPCRequired
        {
            get { return txtRestartPCRequired.Visibility == Visibility.Visible ? true : false; }
            set
            {
                if (value) txtRestartPCRequired.Visibility = Visibility.Visible;
                else txtRestartPCRequired.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Shares txtRestartRequired with isRestartRequired, so setting either one changes what
        /// both report.
        /// </summary>
        public bool isRestartExplorerRequired
        {
            get { return txtRestartRequired.Visibility == Visibility.Visible ? true : false; }
            set
            {
                if (value) txtRestartRequired.Visibility = Visibility.Visible;
                else txtRestartRequired.Visibility = Visibility.Hidden;
            }
        }

        public bool isLogOutReqired
        {
            get { return txtLogOutRequired.Visibility == Visibility.Visible ? true : false; }
            set
            {
                if (value) txtLogOutRequired.Visibility = Visibility.Visible;
                else txtLogOutRequired.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Each entry is a resource key, not display text; SetResourceReference lets the item
        /// follow a later language swap, and a missing key leaves the item empty.
        /// </summary>
        public ComboBoxTuner(List<string> items)
        {
            InitializeComponent();
            foreach (string item in items)
            {
                ComboBoxItem c1 = new ComboBoxItem();
                // Content resolves from resources when the item is in the tree, not at this line.
                c1.SetResourceReference(ContentControl.ContentProperty, item);
                ComboBox1.Items.Add(c1);
            }
        }

        Popup popup;
        private void btnInfo_Click(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            if (btn == null)
            {
                return;
            }

            Border border = new Border();
            border.CornerRadius = new CornerRadius(7, 7, 7, 7);
            border.BorderThickness = new Thickness(3);
            border.Background = (SolidColorBrush)Application.Current.Resources["colorHover"];
            border.BorderBrush = (SolidColorBrush)Application.Current.Resources["colorHover"];
            WrapPanel popupPanel = new WrapPanel();
            popupPanel.Orientation = Orientation.Vertical;
            border.Child = popupPanel;
            popupPanel.Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));

            TextBlock text1 = new TextBlock();
            text1.Margin = new Thickness(10);
            text1.Padding = new Thickness(5, 2, 5, 2);
            text1.Text = Caption;
            text1.Background = null;
            text1.Foreground = (SolidColorBrush)Application.Current.Resources["colorFG"];
            text1.MaxWidth = 400;
            text1.TextWrapping = TextWrapping.Wrap;
            text1.FontWeight = FontWeights.Bold;

            TextBlock text2 = new TextBlock();
            text2.Margin = new Thickness(10,0,10,10);
            text2.Padding = new Thickness(5, 2, 5, 2);
            // Tag supplies the detail text; with no Tag the pop-up shows only the caption.
            if (Tag != null) text2.Text = Tag.ToString();
            text2.Background = null;
            text2.Foreground = (SolidColorBrush)Application.Current.Resources["colorFG"];
            text2.MaxWidth = 400;
            text2.TextWrapping = TextWrapping.Wrap;

            // Close the previous pop-up before replacing the field, else the old one stays open
            // with no reference left to close it.
            if (popup != null) popup.IsOpen = false;
            popup = new Popup();
            popup.AllowsTransparency = true;
            popupPanel.Children.Add(text1);
            popupPanel.Children.Add(text2);
            popup.Child = border;
            popup.PlacementTarget = btn;
            // StaysOpen false closes it on any click outside.
            popup.StaysOpen = false;
            popup.IsOpen = true;
            // Handled so the click does not bubble on to parent handlers.
            e.Handled = true;
        }

        private void ComboBoxTunerWindow_MouseEnter(object sender, MouseEventArgs e)
        {
            DoubleAnimation animation = new DoubleAnimation()
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromSeconds(0.2)
            };
            // Starting From the fixed end value means a quick enter/leave makes the button jump
            // rather than fade from its current opacity.
            btnInfo.BeginAnimation(Border.OpacityProperty, animation);
        }

        private void ComboBoxTunerWindow_MouseLeave(object sender, MouseEventArgs e)
        {
            DoubleAnimation animation = new DoubleAnimation()
            {
                From = 1,
                To = 0,
                Duration = TimeSpan.FromSeconds(0.2)
            };
            btnInfo.BeginAnimation(Border.OpacityProperty, animation);
        }

        private void ComboBox1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Re-raise as this control's own bubbling event so parents get one event per row, not
            // the inner ComboBox's.
            RoutedEventArgs args = new RoutedEventArgs(ComboBoxTuner.SelectionChangedEvent);
            RaiseEvent(args);
        }
    }
}
