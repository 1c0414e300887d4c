using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

using System.Windows.Media;
using DalnoLia.Utils;

namespace DalnoLia.Settings {
    public partial class Page_Options_View : Page {
        private long m_nFontSize;
        private bool m_bLoaded = false;
        private string m_strTheme = "";
        public Page_Options_View() {
            InitializeComponent();
        }

        /// <summary>
        /// Loaded fires again each time the page is navigated back to, so this guard keeps the
        /// user's unsaved choices from being overwritten by the stored values.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e) {
            //Skip if reloaded
            if (m_bLoaded) {
                return;
            }

            m_bLoaded = true;

            //Theme
            m_strTheme = VSSettings.DEF_THEME;
            VSSettings.VSGetSettings("General\\", "Theme", out m_strTheme, VSSettings.DEF_THEME);
           
            m_comboTheme.DisplayMemberPath = "Value";
            m_comboTheme.SelectedValuePath = "Key";
            m_comboTheme.Items.Clear();
            m_comboTheme.Items.Add(new KeyValuePair<string, string>("Default", (string)App.Current.Resources["Default"]));
            m_comboTheme.Items.Add(new KeyValuePair<string, string>("Dark", (string)App.Current.Resources["Dark"]));
            m_comboTheme.Items.Add(new KeyValuePair<string, string>("Green", (string)App.Current.Resources["Green"]));
            m_comboTheme.Items.Add(new KeyValuePair<string, string>("Gray", (string)App.Current.Resources["Gray"]));
            m_comboTheme.Items.Add(new KeyValuePair<string, string>("Black", (string)App.Current.Resources["Black"]));
            m_comboTheme.Items.Add(new KeyValuePair<string, string>("Red", (string)App.Current.Resources["Red"]));

            // This matches against the Key because of SelectedValuePath. It raises
            // SelectionChanged, which applies the theme at once. A stored name that is not one of
            // the six keys leaves nothing selected.
            m_comboTheme.SelectedValue = m_strTheme;

            //FontSize slider
            m_nFontSize = VSSettings.DEF_FONT_SIZE;
            VSSettings.VSGetSettings("General\\", "Font Size", out m_nFontSize, VSSettings.DEF_FONT_SIZE);
            // Setting the value raises ValueChanged, so the stored font size is applied here as
            // well.
            sliderFontSize.Value = m_nFontSize;
           
            
        }

        /// <summary>
        /// Returns true only when the saved theme differs from the one read at load, which is the
        /// signal to suggest a restart. Before the page has loaded, nothing is written and it
        /// returns false.
        /// </summary>
        public virtual bool SaveSettings() {
            if(!m_bLoaded) {
                return false;
            }

            VSSettings.VSSetSettings("General\\", "Font Size", (long)sliderFontSize.Value);

            string strSelectedTheme = (string)m_comboTheme.SelectedValue;
            VSSettings.VSSetSettings("General\\", "Theme", strSelectedTheme);
            Utils.Utils.SetTheme(strSelectedTheme);

            
            //theme changed (Application restart suggested)
            if (m_strTheme.CompareTo(strSelectedTheme) != 0) {
                return true;
            }
            
            return false;
        }

        private void ComboTheme_Loaded(object sender, RoutedEventArgs e) {
            Utils.Utils.SetTheme((string)m_comboTheme.SelectedValue);
        }

        private void ComboTheme_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            Utils.Utils.SetTheme((string)m_comboTheme.SelectedValue);
        }

        private void BtnColorWindow_Click(object sender, RoutedEventArgs e) {
            System.Windows.Forms.ColorDialog colorDlg = new System.Windows.Forms.ColorDialog();
            if (colorDlg.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
                (Application.Current.Resources["colorWindowTitle"]) = new SolidColorBrush(Color.FromArgb(colorDlg.Color.A, colorDlg.Color.R, colorDlg.Color.G, colorDlg.Color.B));
            }
        }

        private void BtnColorLeftPaneBG_Click(object sender, RoutedEventArgs e) {
            System.Windows.Forms.ColorDialog colorDlg = new System.Windows.Forms.ColorDialog();
            if (colorDlg.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
                (Application.Current.Resources["colorLeftPaneBG"]) = new SolidColorBrush(Color.FromArgb(colorDlg.Color.A, colorDlg.Color.R, colorDlg.Color.G, colorDlg.Color.B));
            }
        }

        private void BtnColorActiveButtonBG_Click(object sender, RoutedEventArgs e) {
            System.Windows.Forms.ColorDialog colorDlg = new System.Windows.Forms.ColorDialog();
            if (colorDlg.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
                (Application.Current.Resources["colorActiveButtonBG"]) = new SolidColorBrush(Color.FromArgb(colorDlg.Color.A, colorDlg.Color.R, colorDlg.Color.G, colorDlg.Color.B));
            }
        }

        private void TextBlockRevertToDefault_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            // Index 0 is the "Default" entry. The SelectionChanged handler applies it before
            // SelectedValue is read below, so this must come first.
            m_comboTheme.SelectedIndex = 0;
            sliderFontSize.Value = VSSettings.DEF_FONT_SIZE;
           
            string strSelectedTheme = (string)m_comboTheme.SelectedValue;
            VSSettings.VSSetSettings("General\\", "Theme", strSelectedTheme);
            VSSettings.VSSetSettings("General\\", "Font Size", VSSettings.DEF_FONT_SIZE);

            Utils.Utils.SetFontSize(VSSettings.DEF_FONT_SIZE);

            // Deleting the stored layout and turning off its saving together make the next start
            // use the default layout. If only the file were deleted, it could be written again on
            // exit.
            Utils.Utils.DeleteUIData();
            Utils.Utils.bSaveUIData = false;

            Helper_Dialogs.Dlg_MessageBoxSuccess messageBox = new Helper_Dialogs.Dlg_MessageBoxSuccess((String)App.Current.Resources["Reset successful!"] + "\n" +
                (String)App.Current.Resources["Restart Dorrilix Registry Cleaner to apply changes."]);
            messageBox.Owner = Application.Current.MainWindow;
            // The main window is blurred and blocked for input while the modal message is shown.
            Application.Current.MainWindow.Effect = new System.Windows.Media.Effects.BlurEffect();
            Application.Current.MainWindow.IsManipulationEnabled = false;
            messageBox.ShowDialog();
            // The application may have shut down while the dialog was open, so it is checked
            // before the window is restored.
            if (Application.Current != null) {
                Application.Current.MainWindow.Effect = null;
                Application.Current.MainWindow.IsManipulationEnabled = true;
            }
        }

        private void SliderFontSize_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
            Utils.Utils.SetFontSize((long)e.NewValue);
        }
    }
    //======================================================================================
    public class PathTextBoxViewModel : INotifyPropertyChanged, IDataErrorInfo {
        private bool bIsReadOnly = false;
        public bool IsReadOnly {
            get { return bIsReadOnly; }
            set {
                bIsReadOnly = value;
            }
        }
        private int m_nOptionIndex;
        private string m_strInitialValue;

        public PathTextBoxViewModel(int nOptionIndex, string strInitialvalue) {
            m_nOptionIndex = nOptionIndex;
            m_strInitialValue = strInitialvalue;
            FolderPath = strInitialvalue;
        }
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name when none is passed.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        private string m_strFolderPath;
        public string FolderPath {
            get {
                return m_strFolderPath;
            }
            set {
                m_strFolderPath = value;
            }
        }
        //Interface IDataErrorInfo
        public string Error
        {
            get { return null; }
        }
        
        /// <summary>
        /// The column name is ignored, so every bound property is checked against FolderPath. Each
        /// evaluation also changes the shared error count for this option index.
        /// </summary>
        public string this[string columnName]
        {
            get {
                // A read-only or null path is never an error and leaves the error count untouched.
                if(IsReadOnly || FolderPath == null) {
                    return null;
                }
                if (!Utils.Utils.IsValidPath(FolderPath) || !System.IO.Directory.Exists(FolderPath) ) {
                    // An invalid path that still equals the initial value is accepted. This way a
                    // stored path that has since gone missing does not block the options.
                    if (FolderPath.CompareTo(m_strInitialValue) != 0) {
                        ErrorsInOptions.Instance.IncrementErrors(m_nOptionIndex);
                        return (String)Application.Current.Resources["Folder does not exist or path is invalid."];
                    }
                }
                // Reached for valid paths and for an unchanged initial value.
                ErrorsInOptions.Instance.DecrementErrors(m_nOptionIndex);
                return null;
            }
        }
    }//class PathTextBoxViewModel
}
