/*
 * Wraps a combo box in a user control that takes its item list at construction, binds each item's
 * text to an application resource by key, and passes the inner combo box's selection changes on as
 * its own bubbling SelectionChanged routed event. Several boolean properties show or hide marker
 * text blocks, so their state lives in those elements' visibility rather than in fields. An info
 * button fades in and out as the mouse enters and leaves, and opens a popup built from Caption and
 * Tag.
 */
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

        public static readonly DependencyProperty CaptionProperty =
            DependencyProperty.Register("Caption", typeof(string), typeof(ComboBoxTuner), new PropertyMetadata("666"));

        /// <summary>
        /// Passes straight through to the inner combo box, so setting a different index runs
        /// comboBox_SelectionChanged and raises this control's SelectionChanged event.
        /// </summary>
        public int SelectedIndex
        {
            get { return comboBox.SelectedIndex; }
            set { comboBox.SelectedIndex = value; }
        }

        public bool bDisabled = false;

        /// <summary>
        /// Handlers attached through the SelectionChanged accessor get plain RoutedEventArgs, not
        /// the inner SelectionChangedEventArgs, so they must read SelectedIndex themselves to learn
        /// the new choice.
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
        /// Hidden rather than Collapsed keeps the marker's layout space when it is off, so the row
        /// does not shift as these flags change.
        /// </summary>
        public bool isSetByDorrilix
        {
            get { return txtByDorrilix.Visibility == Visibility.Visible; }
            set
            {
                if (value) txtByDorrilix.Visibility = Visibility.Visible;
                else txtByDorrilix.Visibility = Visibility.Hidden;
            }
        }

        public bool isRestartRequired
        {
            get { return txtRestartRequired.Visibility == Visibility.Visible; }
            set
            {
                if (value) txtRestartRequired.Visibility = Visibility.Visible;
                else txtRestartRequired.Visibility = Visibility.Hidden;
            }
        }

        public bool isRestartPCRequired
        {
            get { return txtRestartPCRequired.Visibility == Visibility.Visible; }
            set
            {
                if (value) txtRestartPCRequired.Visibility = Visibility.Visible;
                else txtRestartPCRequired.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Reads and writes the same txtRestartRequired marker as isRestartRequired, so the two
        /// properties report and set one shared value.
        /// </summary>
        public bool isRestartExplorerRequired
        {
            get { return txtRestartRequired.Visibility == Visibility.Visible; }
            set
            {
                if (value) txtRestartRequired.Visibility = Visibility.Visible;
                else txtRestartRequired.Visibility = Visibility.Hidden;
            }
        }

        public bool isLogOutRequired
        {
            get { return txtLogOutRequired.Visibility == Visibility.Visible; }
            set
            {
                if (value) txtLogOutRequired.Visibility = Visibility.Visible;
                else txtLogOutRequired.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Each string is used as a resource key, not as display text: SetResourceReference makes
        /// the item show whatever resource that key resolves to and follow later replacements of
        /// it. Items keep the list's order, so index 0 is the first key; an empty list leaves the
        /// combo box with no items.
        /// </summary>
        public ComboBoxTuner(List<string> items)
        {
            InitializeComponent();
            foreach (string item in items)
            {
                ComboBoxItem comboItem = new ComboBoxItem();
                comboItem.SetResourceReference(ContentControl.ContentProperty, item);
                comboBox.Items.Add(comboItem);
            }
        }

        /// <summary>
        /// Keeps the last opened popup so the next click can close it before building a new one,
        /// leaving at most one info popup open per control.
        /// </summary>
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
            // Fill and border share one brush, so the 3-pixel border only rounds the corners. The
            // cast throws if the resource is missing or is not a SolidColorBrush.
            border.Background = (SolidColorBrush)Application.Current.Resources["colorHover"];
            border.BorderBrush = (SolidColorBrush)Application.Current.Resources["colorHover"];
            WrapPanel popupPanel = new WrapPanel();
            popupPanel.Orientation = Orientation.Vertical;
            border.Child = popupPanel;
            popupPanel.Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));

            TextBlock textCaption = new TextBlock();
            textCaption.Margin = new Thickness(10);
            textCaption.Padding = new Thickness(5, 2, 5, 2);
            textCaption.Text = Caption;
            textCaption.Background = null;
            textCaption.Foreground = (SolidColorBrush)Application.Current.Resources["colorFG"];
            textCaption.MaxWidth = 400;
            textCaption.TextWrapping = TextWrapping.Wrap;
            textCaption.FontWeight = FontWeights.Bold;

            TextBlock textDetail = new TextBlock();
            textDetail.Margin = new Thickness(10,0,10,10);
            textDetail.Padding = new Thickness(5, 2, 5, 2);
            // A null Tag leaves the detail block empty, but its margins still add space under the
            // caption.
            if (Tag != null) textDetail.Text = Tag.ToString();
            textDetail.Background = null;
            textDetail.Foreground = (SolidColorBrush)Application.Current.Resources["colorFG"];
            textDetail.MaxWidth = 400;
            textDetail.TextWrapping = TextWrapping.Wrap;

            // The old popup must be closed here, because once the field is overwritten nothing
            // else refers to it to close it.
            if (popup != null) popup.IsOpen = false;
            popup = new Popup();
            popup.AllowsTransparency = true;
            popupPanel.Children.Add(textCaption);
            popupPanel.Children.Add(textDetail);
            popup.Child = border;
            popup.PlacementTarget = btn;
            // StaysOpen false makes the popup close on its own when the user clicks elsewhere.
            popup.StaysOpen = false;
            popup.IsOpen = true;
            // Marks the click handled so it does not bubble on to ancestor elements.
            e.Handled = true;
        }

        private void ComboBoxTunerWindow_MouseEnter(object sender, MouseEventArgs e)
        {
            // Starting From 0 on every enter makes the button snap to transparent first if a leave
            // fade was still running; BeginAnimation replaces that running animation.
            DoubleAnimation animation = new DoubleAnimation()
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromSeconds(0.2)
            };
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

        private void comboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // RaiseEvent sets this control as the source, so listeners see the tuner rather than
            // the inner combo box.
            RaiseEvent(new RoutedEventArgs(ComboBoxTuner.SelectionChangedEvent));
        }
    }
}
