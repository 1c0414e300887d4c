/*
 * Loads the saved theme and font size into the combo box and slider on the first load and previews
 * each change at once through Utils.SetTheme and Utils.SetFontSize. SaveSettings writes both
 * values back under the "General\" key. The bLoaded flag links these steps: OnLoaded fills the
 * controls only once, and SaveSettings does nothing until that has happened. The reset link does
 * not go through SaveSettings; it writes the default theme and font size straight away, deletes
 * the stored interface data and asks for a restart.
 */
using System;
using System.Collections.Generic;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using Microsoft.Win32;

using DalnoLia.Utils;
using DalnoLia.Helper_Dialogs;

namespace DalnoLia.Settings
{
    /// <summary>
    /// Interaction logic for Page_Options_View.xaml
    /// </summary>
    //---------------------------------------------------------------------
    public partial class Page_Options_View : Page, ISettingsPage
    {
    #region Private members
        /// <summary>
        /// Font size read from settings at load; SaveSettings takes the value from the slider, not
        /// from this field.
        /// </summary>
        private long nFontSize;
        /// <summary>
        /// Set by the first OnLoaded; it stops the controls being filled again on later loads and
        /// lets SaveSettings skip a page that was never loaded.
        /// </summary>
        private bool bLoaded = false;
        /// <summary>
        /// Theme key read at load; SaveSettings compares the saved theme with it to report whether
        /// the theme changed.
        /// </summary>
        private string strInitialTheme = "";
    #endregion
        //---------------------------------------------------------------------
    #region Constructors and destructors
        //---------------------------------------------------------------------
        public Page_Options_View()
        {
            InitializeComponent();
        }
    #endregion
        //---------------------------------------------------------------------
    #region User Interface events
        //---------------------------------------------------------------------
        void OnLoaded(object sender, RoutedEventArgs e)
        {
            // WPF raises Loaded each time the page re-enters the visual tree, so reading the
            // settings again here would throw away edits that are not yet saved.
            if (bLoaded)
                return;

            bLoaded = true;
            // Theme
            strInitialTheme = VSSettings.DEF_THEME;
            VSSettings.VSGetSettings("General\\", "Theme", out strInitialTheme, VSSettings.DEF_THEME);

            // Each item is a key/value pair: the key is the theme name that is stored and passed
            // to SetTheme, and the value is the localized caption looked up in the application
            // resources.
            m_comboTheme.DisplayMemberPath = "Value";
            m_comboTheme.SelectedValuePath = "Key";
            m_comboTheme.Items.Clear();
            m_comboTheme.Items.Add(new KeyValuePair<string, string>("Default", (string)Application.Current.Resources["Default"]));
            m_comboTheme.Items.Add(new KeyValuePair<string, string>("Dark", (string)Application.Current.Resources["Dark"]));
            m_comboTheme.Items.Add(new KeyValuePair<string, string>("Green", (string)Application.Current.Resources["Green"]));
            m_comboTheme.Items.Add(new KeyValuePair<string, string>("Gray", (string)Application.Current.Resources["Gray"]));
            m_comboTheme.Items.Add(new KeyValuePair<string, string>("Black", (string)Application.Current.Resources["Black"]));
            m_comboTheme.Items.Add(new KeyValuePair<string, string>("Red", (string)Application.Current.Resources["Red"]));
            // Selecting by key raises SelectionChanged, so the saved theme is applied as soon as
            // the list is filled; a key that is not in the list leaves nothing selected.
            m_comboTheme.SelectedValue = strInitialTheme;
            // Font size
            nFontSize = VSSettings.DEF_FONT_SIZE;
            VSSettings.VSGetSettings("General\\", "Font Size", out nFontSize, VSSettings.DEF_FONT_SIZE);
            // Assigning the slider raises OnValueChanged when the value differs, which applies the
            // font size; the slider keeps the value within 8 to 20 and snaps it to whole steps.
            sliderFontSize.Value = nFontSize;
        }
        //---------------------------------------------------------------------
        public virtual bool SaveSettings()
        {
            // Returns false and writes nothing if the page was never loaded, because the controls
            // hold no settings yet.
            if (!bLoaded)
                return false;

            // Font size
            VSSettings.VSSetSettings("General\\", "Font Size", (long)sliderFontSize.Value);
            // Theme
            string strTheme = (string)m_comboTheme.SelectedValue;
            VSSettings.VSSetSettings("General\\", "Theme", strTheme);
            Utils.Utils.SetTheme(strTheme);

            // True means the saved theme differs from the one read at load, e.g. "Default" loaded
            // and "Dark" saved; saving the same theme returns false.
            if (strInitialTheme.CompareTo(strTheme) != 0)
                return true;

            return false;
        }
        //---------------------------------------------------------------------
        void ThemeComboOnLoaded(object sender, RoutedEventArgs e)
        {
            Utils.Utils.SetTheme((string)m_comboTheme.SelectedValue);
        }
        void ThemeComboSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Applies the chosen theme at once as a preview; it is stored only by SaveSettings or
            // by the reset link.
            Utils.Utils.SetTheme((string)m_comboTheme.SelectedValue);
        }
        //---------------------------------------------------------------------
        private void ChangeTitleButtonsColor(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.ColorDialog colorDlg = new System.Windows.Forms.ColorDialog();
            if (colorDlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Replaces the application-wide brush with the colour picked in the Windows Forms
                // dialog, copying it channel by channel into a WPF Color; Cancel leaves the brush
                // unchanged.
                Application.Current.Resources["colorWindowTitle"] = new SolidColorBrush(Color.FromArgb(colorDlg.Color.A, colorDlg.Color.R, colorDlg.Color.G, colorDlg.Color.B));
            }
        }
        //---------------------------------------------------------------------
        private void ChangeLeftPaneBG(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.ColorDialog colorDlg = new System.Windows.Forms.ColorDialog();
            if (colorDlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Same pattern as above, for the left pane background brush.
                Application.Current.Resources["colorLeftPaneBG"] = new SolidColorBrush(Color.FromArgb(colorDlg.Color.A, colorDlg.Color.R, colorDlg.Color.G, colorDlg.Color.B));
            }
        }
        //---------------------------------------------------------------------
        private void ChangeActiveButtonsBG(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.ColorDialog colorDlg = new System.Windows.Forms.ColorDialog();
            if (colorDlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Same pattern, for the active button background brush.
                Application.Current.Resources["colorActiveButtonBG"] = new SolidColorBrush(Color.FromArgb(colorDlg.Color.A, colorDlg.Color.R, colorDlg.Color.G, colorDlg.Color.B));
            }
        }
        //---------------------------------------------------------------------
        void TextBlockUIReset_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Index 0 is the "Default" entry added in OnLoaded; changing the selection and the
            // slider also previews the defaults through their change handlers.
            m_comboTheme.SelectedIndex = 0;
            sliderFontSize.Value = VSSettings.DEF_FONT_SIZE;

            // The defaults are stored here straight away rather than waiting for SaveSettings.
            string strTheme = (string)m_comboTheme.SelectedValue;
            VSSettings.VSSetSettings("General\\", "Theme", strTheme);
            VSSettings.VSSetSettings("General\\", "Font Size", VSSettings.DEF_FONT_SIZE);
            // Applied explicitly because the slider's handler runs only when its value actually
            // changes.
            Utils.Utils.SetFontSize(VSSettings.DEF_FONT_SIZE);

            // Deletes the stored interface data and clears bSaveUIData; the message shown next
            // asks for a restart so the reset takes effect.
            Utils.Utils.DeleteUIData();
            Utils.Utils.bSaveUIData = false;

            var msgSuccess = new Dlg_MessageBoxSuccess((string)Application.Current.Resources["Reset successful!"] + "\n" + (string)Application.Current.Resources["Restart Dorrilix Registry Cleaner to apply changes."]);
            msgSuccess.Owner = Application.Current.MainWindow;

            // While the modal message is open, the main window is blurred and manipulation is
            // turned off; ShowDialog blocks until the message closes, and then both are restored.
            Application.Current.MainWindow.Effect = new System.Windows.Media.Effects.BlurEffect();
            Application.Current.MainWindow.IsManipulationEnabled = false;
            msgSuccess.ShowDialog();

            // The null check skips the restore if no application object exists any more when the
            // dialog returns.
            if (Application.Current != null)
            {
                Application.Current.MainWindow.Effect = null;
                Application.Current.MainWindow.IsManipulationEnabled = true;
            }
        }
        //---------------------------------------------------------------------
        void OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Applies each slider value live; the long cast would truncate a fraction, but
            // snapping keeps the values whole.
            Utils.Utils.SetFontSize((long)e.NewValue);
        }
        //---------------------------------------------------------------------
    #endregion
    }
}
