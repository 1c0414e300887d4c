/*
 * Loads the cleaner options from stored settings into the page's checkboxes, combo box and two
 * registry grids, lets the user add and remove exclude and include entries, and writes everything
 * back when SaveSettings is called. The Loaded handler fills listExcludeList and listIncludeList
 * and binds them to the grids. The add and remove handlers then edit those same lists in place and
 * refresh the grids, and SaveSettings persists the lists and each option. SaveSettings writes
 * nothing until the page has loaded, and the info button builds a popup in code and keeps it in a
 * shared field.
 */
using DalnoLia.Utils;
using DalnoLia.Helper_Dialogs;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace DalnoLia.Settings
{
    /// <summary>
    /// Interaction logic for Page_Options_Cleaner.xaml
    /// </summary>
    public partial class Page_Options_Cleaner : Page, ISettingsPage
    {

        /// <summary>
        /// Entries shown in the exclude grid; null until the page first loads, after which the
        /// grid's ItemsSource is this same list, so edits made here are what SaveSettings stores.
        /// </summary>
        public List<Utils.Utils.RegistryGridItem>? listExcludeList;
        /// <summary>
        /// Entries shown in the include grid, with the same lifetime as listExcludeList: null
        /// before the first load, then shared with the grid.
        /// </summary>
        public List<Utils.Utils.RegistryGridItem>? listIncludeList;
        /// <summary>
        /// Set on the first Loaded event; it stops a second load from overwriting edits and stops
        /// SaveSettings from writing before the controls hold stored values.
        /// </summary>
        private bool isPageLoaded = false;

        public Page_Options_Cleaner()
        {
            InitializeComponent();
        }

        private void pageOptionsCleaner_Loaded(object sender, RoutedEventArgs e)
        {
            // WPF can raise Loaded more than once, for example when the page is shown again, so
            // returning here keeps unsaved edits to the lists and controls instead of reloading
            // them from storage.
            if (isPageLoaded == true)
                return;

            isPageLoaded = true;

            listExcludeList = Utils.Utils.LoadExcludeList();
            ctrlListExclude.ItemsSource = listExcludeList; //displays list in grid

            listIncludeList = Utils.Utils.LoadIncludeList();
            ctrlListIncludes.ItemsSource = listIncludeList; //displays list in grid

            // The include tab and its marker image are changed only when IsPROactivated is true;
            // otherwise they keep the state set in the XAML.
            if (Utils.Utils.IsPROactivated)
            {
                tabItemIncludeList.IsEnabled = true;
                imgIncludeListPro.Visibility = Visibility.Hidden;
            }

            long value;

            // Each option is stored as a number under the given section; only a value of 1 checks
            // the box, and any other value leaves the checkbox as it was.
            VSSettings.VSGetSettings("Cleaner\\", "Exclude paths from external drives", out value, VSSettings.DEF_EXCLUDE_EXTERNAL_DRIVES);
            if (value == 1) cbExcludeExternalDrives.IsChecked = true;

            VSSettings.VSGetSettings("Cleaner\\", "Exclude Windows defaults", out value, VSSettings.DEF_EXCLUDE_WINDOWS_DEFAULTS);
            if (value == 1) cbExcludeWindowsDefaults.IsChecked = true;

            VSSettings.VSGetSettings("Cleaner\\", "SRPbyDefault", out value, VSSettings.DEF_SRPbyDefault);
            if (value == 1) cbSRPbyDefault.IsChecked = true;
            VSSettings.VSGetSettings("Cleaner\\", "ForceDeleteByDefault", out value, VSSettings.DEF_ForceDeleteByDefault);
            if (value == 1) cbForceDelete.IsChecked = true;
            VSSettings.VSGetSettings("Cleaner\\", "FRBbyDefault", out value, VSSettings.DEF_FRBbyDefault);
            if (value == 1) cbFRBbyDefault.IsChecked = true;


            // This option lives in the General section rather than Cleaner, and SaveSettings
            // writes it back there.
            VSSettings.VSGetSettings("General\\", "Auto Clean Notification", out value, VSSettings.DEF_SHOW_AUTO_CLEAN_NOTIFY);   //it was hidden at some point
            if (value == 1) cbShowAutoCleanNotification.IsChecked = true;

            VSSettings.VSGetSettings("Cleaner\\", "Quick clean mode", out value, VSSettings.DEF_QUICK_CLEAN_MODE);
            // Stored values outside 0 to the number of ScanModes names minus two fall back to the
            // default, so the combo never gets an out-of-range index; with five names, for
            // example, 0 to 3 are kept while 4 or -1 are replaced.
            if (value < 0 || value > Enum.GetNames(typeof(RegistryScanner.ScanModes)).Length - 2) value = VSSettings.DEF_QUICK_CLEAN_MODE;
            comboQuickCleanMode.SelectedIndex = (int)value;
            
            // Hidden after its checked state is set, so its stored value is still read here and
            // written back by SaveSettings.
            cbShowAutoCleanNotification.Visibility = Visibility.Hidden;
        }

        public bool SaveSettings()
        {
            // Before the first load the lists are null and the controls hold no stored values, so
            // nothing is written.
            if (isPageLoaded == false) return false;

            // The null-forgiving operators rely on the isPageLoaded check above, since both lists
            // are assigned in the same step that sets it.
            Utils.Utils.SaveExcludeList(listExcludeList!);
            Utils.Utils.SaveIncludeList(listIncludeList!);

            // IsChecked is a nullable bool, so an indeterminate state compares unequal to true and
            // is stored as 0, the same as unchecked.
            if (cbExcludeExternalDrives.IsChecked == true)
                VSSettings.VSSetSettings("Cleaner\\", "Exclude paths from external drives", 1);
            else
                VSSettings.VSSetSettings("Cleaner\\", "Exclude paths from external drives", 0);

            if (cbExcludeWindowsDefaults.IsChecked == true)
                VSSettings.VSSetSettings("Cleaner\\", "Exclude Windows defaults", 1);
            else
                VSSettings.VSSetSettings("Cleaner\\", "Exclude Windows defaults", 0);

            if (cbSRPbyDefault.IsChecked == true)
                VSSettings.VSSetSettings("Cleaner\\", "SRPbyDefault", 1);
            else
                VSSettings.VSSetSettings("Cleaner\\", "SRPbyDefault", 0);

            if (cbFRBbyDefault.IsChecked == true)
                VSSettings.VSSetSettings("Cleaner\\", "FRBbyDefault", 1);
            else
                VSSettings.VSSetSettings("Cleaner\\", "FRBbyDefault", 0);

            if (cbForceDelete.IsChecked == true)
                VSSettings.VSSetSettings("Cleaner\\", "ForceDeleteByDefault", 1);
            else
                VSSettings.VSSetSettings("Cleaner\\", "ForceDeleteByDefault", 0);

            if (cbShowAutoCleanNotification.IsChecked == true)
                VSSettings.VSSetSettings("General\\", "Auto Clean Notification", 1);
            else
                VSSettings.VSSetSettings("General\\", "Auto Clean Notification", 0);

            // SelectedIndex is written as is; a -1 for no selection is later replaced by the
            // default through the range check on load.
            VSSettings.VSSetSettings("Cleaner\\", "Quick clean mode", comboQuickCleanMode.SelectedIndex);

            return false;
        }


        private void btnRemoveExclude_Click(object sender, RoutedEventArgs e)
        {
            // SelectedItem is null when nothing is selected, and the click then does nothing.
            Utils.Utils.RegistryGridItem? selectedItem = ctrlListExclude.SelectedItem as Utils.Utils.RegistryGridItem;
            if (selectedItem == null)
                return;
            listExcludeList!.Remove(selectedItem);
            // A plain List raises no change notifications, so the grid must be refreshed by hand
            // to show the removal.
            ctrlListExclude.Items.Refresh();
        }

        private void btnAddExclude_Click(object sender, RoutedEventArgs e)
        {
            Dlg_Browse_Registry dlg = new Dlg_Browse_Registry(false);
            dlg.Title = (string)Application.Current.Resources["Add to exclude list"];
            dlg.Owner = Application.Current.MainWindow;
            // The main window is blurred while the modal dialog is open; ShowDialog blocks until
            // the dialog closes, and the effect is cleared right after.
            Application.Current.MainWindow.Effect = new System.Windows.Media.Effects.BlurEffect();
            bool? dlgResult = dlg.ShowDialog();
            Application.Current.MainWindow.Effect = null;

            if (dlgResult == true)
            {
                Utils.Utils.RegistryGridItem item = new Utils.Utils.RegistryGridItem();
                item.strRegKeyPath = dlg.strChosenPath;
                // New entries start checked.
                item.bCheckedExcInc = true;
                // An empty value name means a whole key was chosen; otherwise the entry targets
                // one value, and its display name joins path and value name, so path Key and value
                // Val show as "Key | Val".
                if (dlg.strChosenValueName.Length > 0)
                {
                    item.bIsKey = false;
                    item.Name = dlg.strChosenPath + " | " + dlg.strChosenValueName;
                    item.strValueName = dlg.strChosenValueName;
                }
                else
                {
                    item.bIsKey = true;
                    item.Name = dlg.strChosenPath;
                }
                listExcludeList!.Add(item);
                ctrlListExclude.Items.Refresh();
            }
        }

        private void ctrlListExclude_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The remove button is enabled only while a row is selected.
            Utils.Utils.RegistryGridItem? selectedItem = ctrlListExclude.SelectedItem as Utils.Utils.RegistryGridItem;
            if (selectedItem == null)
                btnRemoveExclude.IsEnabled = false;
            else
                btnRemoveExclude.IsEnabled = true;
        }

        private void txtTooltip_ToolTipOpening(object sender, ToolTipEventArgs e)
        {
            TextBlock? textBlock = sender as TextBlock;
            if (textBlock == null) return;

            // The text is measured with the block's own font and DPI; when the block is wider than
            // the text, the text is fully visible and the tooltip is cancelled, so it only appears
            // when the text may be cut off.
            Size textSize = GetStringSize(textBlock.Text, textBlock);
            if (textBlock.ActualWidth > textSize.Width)
            {
                e.Handled = true; //prevent automatic tooltip
                return;
            }
        }

        private Size GetStringSize(string text, TextBlock textBlock)
        {
            // FormattedText lays the string out on one line with no width limit, so Width is the
            // full unwrapped width used by the tooltip handler's comparison.
            System.Windows.Media.FormattedText formattedText = new System.Windows.Media.FormattedText(
                text,
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new System.Windows.Media.Typeface(
                    textBlock.FontFamily,
                    textBlock.FontStyle,
                    textBlock.FontWeight,
                    textBlock.FontStretch),
                textBlock.FontSize,
                System.Windows.Media.Brushes.Black,
                new System.Windows.Media.NumberSubstitution(),
                System.Windows.Media.VisualTreeHelper.GetDpi(textBlock).PixelsPerDip);
            return new Size(formattedText.Width, formattedText.Height);
        }

        private void btnRemoveInclude_Click(object sender, RoutedEventArgs e)
        {
            Utils.Utils.RegistryGridItem? selectedItem = ctrlListIncludes.SelectedItem as Utils.Utils.RegistryGridItem;
            if (selectedItem == null) return;
            listIncludeList!.Remove(selectedItem);
            ctrlListIncludes.Items.Refresh();
        }

        private void btnAddInclude_Click(object sender, RoutedEventArgs e)
        {
            // Same steps as the exclude handler, except the dialog gets the include title and the
            // entry goes to listIncludeList.
            Dlg_Browse_Registry dlg = new Dlg_Browse_Registry(false);
            dlg.Title = (string)Application.Current.Resources["Add to include list"];
            dlg.Owner = Application.Current.MainWindow;
            Application.Current.MainWindow.Effect = new System.Windows.Media.Effects.BlurEffect();
            bool? dlgResult = dlg.ShowDialog();
            Application.Current.MainWindow.Effect = null;

            if (dlgResult == true)
            {
                Utils.Utils.RegistryGridItem item = new Utils.Utils.RegistryGridItem();
                item.strRegKeyPath = dlg.strChosenPath;
                item.bCheckedExcInc = true;
                if (dlg.strChosenValueName.Length > 0)
                {
                    item.bIsKey = false;
                    item.Name = dlg.strChosenPath + " | " + dlg.strChosenValueName;
                    item.strValueName = dlg.strChosenValueName;
                }
                else
                {
                    item.bIsKey = true;
                    item.Name = dlg.strChosenPath;
                }
                listIncludeList!.Add(item);
                ctrlListIncludes.Items.Refresh();
            }
        }

        private void ctrlListIncludes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The remove button is enabled only while a row is selected.
            Utils.Utils.RegistryGridItem? selectedItem = ctrlListIncludes.SelectedItem as Utils.Utils.RegistryGridItem;
            if (selectedItem == null)
                btnRemoveInclude.IsEnabled = false;
            else
                btnRemoveInclude.IsEnabled = true;
        }

        private void btnInfo_Click(object sender, RoutedEventArgs e)
        {
            Button? button = sender as Button;
            if (button == null) return;

            // The popup content is built in code: a rounded border filled with the hover color
            // holds a vertical panel with a bold title and a wrapped description, both capped at
            // 400 wide and taking their text from application resources.
            System.Windows.Controls.Border borderContainer = new System.Windows.Controls.Border();
            borderContainer.CornerRadius = new CornerRadius(7, 7, 7, 7);
            borderContainer.BorderThickness = new Thickness(3);
            borderContainer.Background = (System.Windows.Media.SolidColorBrush)Application.Current.Resources["colorHover"];
            borderContainer.BorderBrush = (System.Windows.Media.SolidColorBrush)Application.Current.Resources["colorHover"];

            System.Windows.Controls.WrapPanel mainpanel = new WrapPanel();
            mainpanel.Orientation = Orientation.Vertical;
            borderContainer.Child = mainpanel;
            // An alpha of 0 makes the panel fully transparent, so the border's hover color shows
            // through behind the text.
            mainpanel.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0, 0, 0, 0));

            System.Windows.Controls.TextBlock titleBlock = new System.Windows.Controls.TextBlock();
            titleBlock.Margin = new Thickness(10);
            titleBlock.Padding = new Thickness(5, 2, 5, 2);
            titleBlock.Text = (string)Application.Current.Resources["Force Delete Registry Keys"];
            titleBlock.Background = null;
            titleBlock.Foreground = (System.Windows.Media.SolidColorBrush)Application.Current.Resources["colorFG"];
            titleBlock.MaxWidth = 400;
            titleBlock.TextWrapping = TextWrapping.Wrap;
            titleBlock.FontWeight = FontWeights.Bold;

            System.Windows.Controls.TextBlock descriptionBlock = new System.Windows.Controls.TextBlock();
            descriptionBlock.Margin = new Thickness(10, 0, 10, 10);
            descriptionBlock.Padding = new Thickness(5, 2, 5, 2);
            descriptionBlock.Text = (string)Application.Current.Resources["Take permissions of keys and subkeys in order to successfully delete them."];
            descriptionBlock.Background = null;
            descriptionBlock.Foreground = (System.Windows.Media.SolidColorBrush)Application.Current.Resources["colorFG"];
            descriptionBlock.MaxWidth = 400;
            descriptionBlock.TextWrapping = TextWrapping.Wrap;

            // The popup is kept in a shared field, so any popup opened earlier through it is
            // closed before a new one replaces it.
            if (Utils.Utils.popupWindow != null)
                Utils.Utils.popupWindow.IsOpen = false;

            Utils.Utils.popupWindow = new System.Windows.Controls.Primitives.Popup();
            // AllowsTransparency lets the rounded corners show without a rectangular backing.
            Utils.Utils.popupWindow.AllowsTransparency = true;
            mainpanel.Children.Add(titleBlock);
            mainpanel.Children.Add(descriptionBlock);
            Utils.Utils.popupWindow.Child = borderContainer;
            Utils.Utils.popupWindow.PlacementTarget = button;
            // With StaysOpen false the popup closes when the user clicks outside it.
            Utils.Utils.popupWindow.StaysOpen = false;
            Utils.Utils.popupWindow.IsOpen = true;
            // Marking the click handled stops it from routing further up the element tree.
            e.Handled = true;
        }

    }
}
