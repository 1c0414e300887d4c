/*
 * Copies general settings from the settings store into the page's controls once, lets the user
 * edit them, and writes them back when SaveSettings is called. The language list is built by
 * parsing each XAML resource dictionary in the language folder for its display name and
 * translator. If none parse, an English file is written from the bundled resources. Choosing a
 * language re-reads its file to show its translator. Saving a change to the background service
 * option stops or starts the service and removes or recreates its autorun task, and SaveSettings
 * returns true when that option or the language changed.
 */
using Microsoft.Win32;
using DalnoLia.Helper_Dialogs;
using DalnoLia.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;

namespace DalnoLia.Settings
{
    public partial class Page_Options_General : Page, WindowBase, IOptionsPage
    {
        /// <summary>
        /// The confirmation dialog in cbDisableBackgroundService_Checked is owned by and blurs this
        /// window, so it must be set before the user can check that box while the stored value is
        /// 0.
        /// </summary>
        public MainOptionsWindow mainOptionsWindow;
		/// <summary>
		/// Used directly as comboLang's ItemsSource, so LoadTranslations clears and refills this
		/// same list rather than replacing it.
		/// </summary>
		List<LangDescriptions> m_translations = new List<LangDescriptions>();
        /// <summary>
        /// Set on the first Loaded event so later ones skip the body, which would otherwise reset
        /// every control to its stored value and discard unsaved edits.
        /// </summary>
        bool                _loaded = false;
		/// <summary>
		/// The language name selected after loading; SaveSettings compares the saved selection
		/// against it to report a language change.
		/// </summary>
		string				_initLanguage = "";
		
        public Page_Options_General()
        {
            InitializeComponent();
        }

        private void Page_Options_General_Load(object sender, RoutedEventArgs e)
        {
            if(_loaded)
            {
                if(ErrorsInOptions.Instance.HasErrors)
                {
                    // Clearing and restoring the DataContext makes the text box's bindings
                    // re-evaluate, so validation is refreshed while ErrorsInOptions reports
                    // errors.
                    object? dataContext = txtCustomFolder.DataContext;
                    txtCustomFolder.DataContext = null;
                    txtCustomFolder.DataContext = dataContext;
                }
                return;
            }

            _loaded = true;

            LoadTranslations();

            long storedValue;

            // Each stored flag counts as on only when it equals 1; any other value leaves the
            // checkbox unchecked as declared in XAML.
            VSSettings.VSGetSettings("General\\", "Check For Update", out storedValue, VSSettings.DEF_CHECK_FOR_UPDATE);

            if (storedValue == 1)
            {
                cbCheckForUpdate.IsChecked = true;
            }

            VSSettings.VSGetSettings("General\\", "Auto update", out storedValue, VSSettings.DEF_AUTO_UPDATE);

            // Auto update implies update checks, so that box is forced on and locked, the same
            // rule cbAutoUpdate_Click applies.
            if (storedValue == 1)
            {
                cbCheckForUpdate.IsChecked = true;
                cbCheckForUpdate.IsEnabled = false;
                cbAutoUpdate.IsChecked = true;
            }

            // Runs after the stored value is applied, so in the free edition auto update ends
            // unchecked and disabled whatever is stored, and the PRO badge is shown.
            if(Utils.Utils.IsFreeVersion)
            {
                cbAutoUpdate.IsChecked = false;
                cbAutoUpdate.IsEnabled = false;
                imgRWpro.Visibility = Visibility.Visible;
            }

            VSSettings.VSGetSettings("General\\", "Skip Warning Dialog", out storedValue, VSSettings.DEF_SKIP_WARNING);

            if (storedValue == 1)
            {
                cbSkipWarnings.IsChecked = true;
            }

            string storedFolder;
            cbUseCustomFolder.Visibility = Visibility.Visible;
            VSSettings.VSGetSettings("General\\", "Use custom data storage folder", out storedValue, 0);
            if (storedValue == 1) cbUseCustomFolder.IsChecked = true;
            VSSettings.VSGetSettings("General\\", "Custom folder", out storedFolder, DalnoLia.Utils.Utils.portDataRootDef);
            // Each path box takes the next number from the shared counter so its errors can be
            // told apart in ErrorsInOptions.
            txtCustomFolder.DataContext = new PathTextBoxViewModel(ErrorsInOptions.nCurrentOption++, storedFolder);
            txtCustomFolder.Text = storedFolder;
            lastCustomFolder = storedFolder;

            // The free edition hides the whole background service row and never reads its stored
            // value.
            if(Utils.Utils.IsFreeVersion)
            {
                panelDisableBGService.Visibility = Visibility.Collapsed;
            }
            else
            {
                VSSettings.VSGetSettings("General\\", "Disable background service", out storedValue, VSSettings.DEF_DISABLE_BACKGROUND_SERVICE);

                if (storedValue == 1)
                {
                    // Setting IsChecked raises the Checked handler; because the stored value is
                    // already 1 there, it skips the warning dialog and only shows the warning
                    // icon.
                    cbDisableBackgroundService.IsChecked = true;
                }
            }
        }

        /// <summary>
        /// Rebuilds the language list from the language folder, falls back to a generated English
        /// file when nothing parses, then selects the entry matching the stored language.
        /// </summary>
        private void LoadTranslations()
        {
            m_translations.Clear();

            if (Directory.Exists(Utils.Utils.strLangDirPath))
            {
                foreach (var file in Directory.GetFiles(Utils.Utils.strLangDirPath))
                {
                    var fileName = Path.GetFileNameWithoutExtension(file);

                    var dict = new ResourceDictionary();

                    var fileInfo = new FileInfo(file);
                    // FileStream with only FileMode.Open asks for read-write access, which fails
                    // on a read-only file, so the attribute is cleared first.
                    fileInfo.IsReadOnly = false;

                    FileStream fileStream = null;

                    var context = new ParserContext();
                    context.XmlnsDictionary.Add("", "http://schemas.microsoft.com/winfx/2006/xaml/presentation");
                    context.XmlnsDictionary.Add("x", "http://schemas.microsoft.com/winfx/2006/xaml");

                    try
                    {
                        fileStream = new FileStream(file, FileMode.Open);
                        string xml = "";
                        using (StreamReader reader = new StreamReader(fileStream))
                        {
                            xml = reader.ReadToEnd();
                        }
                        // The root must be a ResourceDictionary holding _Language and _Translator
                        // keys; otherwise the cast or lookup throws and the empty catch skips that
                        // file.
                        dict = (ResourceDictionary)XamlReader.Load(new MemoryStream(Encoding.UTF8.GetBytes(xml)), context);
                        m_translations.Add(new LangDescriptions(fileName.ToLower(), dict["_Language"].ToString(), dict["_Translator"].ToString()));
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        if (fileStream != null)
                        {
                            fileStream.Close();
                        }
                    }
                }
            }

            if(m_translations.Count > 0)
            {
                comboLang.ItemsSource = m_translations;
            }
            else
            {
                // Reached when the folder is missing, empty, or holds no parsable file; the
                // bundled English dictionary is loaded so it can be written out as a file.
                var tempDict = new ResourceDictionary();
                tempDict.Source = new Uri("..\\Res\\Langs\\English.xaml", UriKind.Relative);

                if (!Directory.Exists(Utils.Utils.strLangDirPath))
                {
                    Directory.CreateDirectory(Utils.Utils.strLangDirPath);
                }

                // Plain concatenation, so strLangDirPath must already end with a separator.
                var langPath = Utils.Utils.strLangDirPath + "English.xaml";

                try
                {
                    using (StreamWriter writer = new StreamWriter(langPath, false))
                    {
                        writer.WriteLine("<ResourceDictionary  xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" ");
                        writer.WriteLine("        xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" ");
                        writer.WriteLine("         xmlns:system=\"clr-namespace:System;assembly=mscorlib\">");
                        writer.WriteLine("");

                        foreach(string key in tempDict.Keys)
                        {
                            // Each key becomes a system:String element, with quotes in the key
                            // turned into &quot; so the attribute stays well formed; the cast
                            // below requires every bundled value to be a string.
                            writer.Write("<system:String x:Key=\"");
                            writer.Write(key.Replace("\"", "&quot;") + "\">");
                            writer.Write(System.Security.SecurityElement.Escape((string)tempDict[key]) + "</system:String>\r\n");
                        }

                        writer.WriteLine("</ResourceDictionary>");
                    }
                }
                catch (Exception)
                {
                }

                // Added even when writing the file failed, so the combo always has one entry, and
                // the stored language is reset to English.
                m_translations.Add(new LangDescriptions("English", "English", "VS Dorrilix Group"));

                comboLang.ItemsSource = m_translations;
                comboLang.SelectedIndex = 0;
                VSSettings.VSSetSettings("General\\", "Language", "English");
            }

            ((CollectionView)comboLang.Items).Refresh();

            string strLanguage;

            VSSettings.VSGetSettings("General\\", "Language", out strLanguage, VSSettings.DEF_LANGUAGE);

            // Matching ignores case, so a stored "English" selects an entry named "english".
            strLanguage = strLanguage.ToLower();

            foreach (LangDescriptions item in comboLang.ItemsSource as List<LangDescriptions>)
            {
                if (item.strName.ToLower().CompareTo(strLanguage) == 0)
                {
                    comboLang.SelectedItem = item;
                    txtTranslator.Text = (string)Application.Current.Resources["Translator:"] + " " + (string)Application.Current.Resources["_Translator"];
                    break;
                }
            }

            // Empty when no entry matched the stored language.
            _initLanguage = (comboLang.SelectedItem as LangDescriptions)?.strName ?? "";
        }

        /// <summary>
        /// Keeps the update-check box checked and locked while auto update is on, and unlocks it
        /// without unchecking when auto update is turned off.
        /// </summary>
        private void cbAutoUpdate_Click(object sender, RoutedEventArgs e)
        {
            if (cbAutoUpdate.IsChecked == true)
            {
                cbCheckForUpdate.IsChecked = true;
                cbCheckForUpdate.IsEnabled = false;
            }
            else
            {
                cbCheckForUpdate.IsEnabled = true;
            }
        }

        /// <summary>
        /// Re-reads the selected language file only to show its translator; a file that fails to
        /// read or parse leaves the previous text.
        /// </summary>
        private void comboLang_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (comboLang.SelectedItem == null)
            {
                return;
            }

            var tempDict = new ResourceDictionary();

            FileStream? fileStream = null;

            // The entry's strName is used as the file name, so it must match a file in the
            // language folder.
            var path = Utils.Utils.strLangDirPath + ((LangDescriptions)comboLang.SelectedItem).strName + ".xaml";

            var context = new ParserContext();
            context.XmlnsDictionary.Add("", "http://schemas.microsoft.com/winfx/2006/xaml/presentation");
            context.XmlnsDictionary.Add("x", "http://schemas.microsoft.com/winfx/2006/xaml");

            try
            {
                fileStream = new FileStream(path, FileMode.Open);
                string xml = "";
                using (StreamReader reader = new StreamReader(fileStream))
                {
                    xml = reader.ReadToEnd();
                }
                tempDict = (ResourceDictionary)XamlReader.Load(new MemoryStream(Encoding.UTF8.GetBytes(xml)), context);
                txtTranslator.Text = (string)Application.Current.Resources["Translator:"] + " " + tempDict["_Translator"].ToString();
            }
            catch (Exception)
            {
            }
            finally
            {
                if (fileStream != null)
                {
                    fileStream.Close();
                }
            }
        }

        /// <summary>
        /// Expects a language to be selected, since strName is read from the current selection.
        /// With none selected, e.g. when the stored language has no file, the click does nothing.
        /// </summary>
        private void btnTranslate_Click(object sender, RoutedEventArgs e)
        {
            if (comboLang.SelectedItem == null)
            {
                return;
            }
            new Dlg_Translate(((LangDescriptions)comboLang.SelectedItem).strName + ".xaml").Show();
        }

        private void cbUseCustomFolder_Unchecked(object sender, RoutedEventArgs e)
        {
            panelCustomFolderPort.Visibility = Visibility.Collapsed;
        }

        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            // Starts at the folder typed in the box; a chosen path is stored with a trailing
            // backslash.
            var folderBrowser = new System.Windows.Forms.FolderBrowserDialog();
            folderBrowser.SelectedPath = txtCustomFolder.Text;
            if (folderBrowser.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                txtCustomFolder.Text = folderBrowser.SelectedPath + "\\";
            }
        }

        /// <summary>
        /// The warning dialog appears only when the stored setting is still 0, i.e. when the user
        /// is turning the service off; the owner window is blurred while the modal dialog is open.
        /// </summary>
        private void cbDisableBackgroundService_Checked(object sender, RoutedEventArgs e)
        {
            VSSettings.VSGetSettings("General\\", "Disable background service", out long storedValue, VSSettings.DEF_DISABLE_BACKGROUND_SERVICE);
            if (storedValue == 0)
            {
                var dlgWarning = new Dlg_MessageBox((string)Application.Current.Resources["While the background service is disabled, the following features will not function: Auto Clean, Auto Backup, Registry Watcher."], System.Drawing.SystemIcons.Warning, true, false, false, true, false);
                dlgWarning.Owner = mainOptionsWindow;
                mainOptionsWindow.Effect = new System.Windows.Media.Effects.BlurEffect();
                dlgWarning.ShowDialog();
                if (Application.Current != null) mainOptionsWindow.Effect = null;
            }

            imgWarning.Visibility = Visibility.Visible;
        }

        private void cbDisableBackgroundService_Unchecked(object sender, RoutedEventArgs e)
        {
            imgWarning.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Builds a small popup, styled with the theme colours, that repeats the background service
        /// warning beside the clicked button.
        /// </summary>
        private void btnWarning_Click(object sender, RoutedEventArgs e)
        {
            Button clickedButton = sender as Button;
            if (clickedButton == null)
            {
                return;
            }

            Border popupBorder = new Border();
            popupBorder.CornerRadius = new CornerRadius(7.0, 7.0, 7.0, 7.0);
            popupBorder.BorderThickness = new Thickness(3.0);
            popupBorder.Background = (SolidColorBrush)Application.Current.Resources["colorHover"];
            popupBorder.BorderBrush = (SolidColorBrush)Application.Current.Resources["colorHover"];

            WrapPanel panel = new WrapPanel();
            panel.Orientation = Orientation.Vertical;

            popupBorder.Child = panel;
            panel.Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));

            TextBlock titleTxt = new TextBlock();
            titleTxt.Margin = new Thickness(10);
            titleTxt.Padding = new Thickness(5.0, 2.0, 5.0, 2.0);
            titleTxt.Text = (string)Application.Current.Resources["Warning!"];
            titleTxt.Background = null;
            titleTxt.Foreground = (SolidColorBrush)Application.Current.Resources["colorFG"];
            titleTxt.MaxWidth = 400;
            titleTxt.TextWrapping = TextWrapping.Wrap;
            titleTxt.FontWeight = FontWeights.Bold;

            TextBlock descriptionTxt = new TextBlock();
            descriptionTxt.Margin = new Thickness(10, 0, 10, 10);
            descriptionTxt.Padding = new Thickness(5.0, 2.0, 5.0, 2.0);
            descriptionTxt.Text = (string)Application.Current.Resources["While the background service is disabled, the following features will not function: Auto Clean, Auto Backup, Registry Watcher."];
            descriptionTxt.Background = null;
            descriptionTxt.Foreground = (SolidColorBrush)Application.Current.Resources["colorFG"];
            descriptionTxt.MaxWidth = 400;
            descriptionTxt.TextWrapping = TextWrapping.Wrap;

            // One popup is shared through Utils.popupWindow; any open one is closed before being
            // replaced so only one shows at a time.
            if (Utils.Utils.popupWindow != null)
            {
                Utils.Utils.popupWindow.IsOpen = false;
            }

            Utils.Utils.popupWindow = new Popup();
            Utils.Utils.popupWindow.AllowsTransparency = true;

            panel.Children.Add(titleTxt);
            panel.Children.Add(descriptionTxt);

            Utils.Utils.popupWindow.Child = popupBorder;
            Utils.Utils.popupWindow.PlacementTarget = clickedButton;
            // With StaysOpen false the popup closes on a click elsewhere, and marking the event
            // handled keeps the click from reaching parent elements.
            Utils.Utils.popupWindow.StaysOpen = false;
            Utils.Utils.popupWindow.IsOpen = true;

            e.Handled = true;
        }
    }
}
