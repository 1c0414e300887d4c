using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Security;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using DalnoLia.Utils;
using System.Drawing;
using Microsoft.Win32;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using DalnoLia.Helper_Dialogs;
using System.Windows.Markup;
using System.IO.Compression;

namespace DalnoLia.Helper_Dialogs
{
    /// <summary>
    /// Interaction logic for Dlg_Translate.xaml
    /// </summary>
    public partial class Dlg_Translate : Window
    {
        private ObservablePairCollection<string, string> list;
        private ObservablePairCollection<string, string> untranslatedList;

        private ResourceDictionary langDict;

        ObservablePairCollection<String, string> languages = new ObservablePairCollection<String, string>();
        bool isSaved = true;
        bool populateChange = false;

        public string strCurrFile;

        string currentVersion = "";

        public Dlg_Translate(string strFileToOpen)
        {
            InitializeComponent();
            this.MaxHeight = SystemParameters.MaximizedPrimaryScreenHeight;
            this.MaxWidth = SystemParameters.MaximizedPrimaryScreenWidth;

            PopulateLanguageCB();
            

            strCurrFile = Path.GetFileNameWithoutExtension(strFileToOpen);

            LoadNewLangFile(strCurrFile);

            foreach (Pair<string, string> p in languages)
            {
                if (string.Compare(p.Value, strCurrFile, true) == 0)
                {
                    comboLang.SelectedItem = p;
                }
            }

            btnSave.IsEnabled = false;
            this.StateChanged += Window_StateChanged;
        }

        /// <summary>
        /// Fills combobox with all language resource files from Directory "DalnoLia/Res/Langs"
        /// </summary>
        private void PopulateLanguageCB()
        {
            if (Directory.Exists(Utils.Utils.strLangDirPath))
            {
                string[] files = Directory.GetFiles(Utils.Utils.strLangDirPath);

                foreach (string file in files)
                {
                    string fileName = Path.GetFileNameWithoutExtension(file);

                    ResourceDictionary dictionary = new ResourceDictionary();

                    FileInfo info = new FileInfo(file);

                    info.IsReadOnly = false;

                    FileStream stream = null;

                    ParserContext context = new ParserContext();
                    context.XmlnsDictionary.Add("", "http://schemas.microsoft.com/winfx/2006/xaml/presentation");
                    context.XmlnsDictionary.Add("x", "http://schemas.microsoft.com/winfx/2006/xaml");
                    try
                    {
                        stream = new FileStream(file, FileMode.Open);

                        string strXaml;
                        using (StreamReader streamReader = new StreamReader(stream))
                        {
                            strXaml = streamReader.ReadToEnd();
                        }


                        dictionary = (ResourceDictionary)XamlReader.Load(new MemoryStream(Encoding.UTF8.GetBytes(strXaml)), context);

                        languages.Add(new Pair<String, string>(dictionary["_Language"].ToString(), fileName));
                    }

                    catch (Exception)
                    {

                    }
                    finally
                    {
                        if (stream != null)
                        {
                            stream.Close();
                        }
                    }
                }
            }
            comboLang.ItemsSource = languages;
        }

        /// <summary>
        /// Loads new language file
        /// </summary>
        private void LoadNewLangFile(string langFile)
        {
            langDict = new ResourceDictionary();

            FileStream stream = null;
            string file = Utils.Utils.strLangDirPath + langFile + ".xaml";


            ParserContext context = new ParserContext();
            context.XmlnsDictionary.Add("", "http://schemas.microsoft.com/winfx/2006/xaml/presentation");
            context.XmlnsDictionary.Add("x", "http://schemas.microsoft.com/winfx/2006/xaml");
            try
            {
                stream = new FileStream(file, FileMode.Open);

                string strXaml;
                using (StreamReader streamReader = new StreamReader(stream))
                {
                    strXaml = streamReader.ReadToEnd();
                }


                langDict = (ResourceDictionary)XamlReader.Load(new MemoryStream(Encoding.UTF8.GetBytes(strXaml)), context);

                ResourceDictionary englishDictionary = new ResourceDictionary();
                englishDictionary.Source = new Uri("..\\Res\\Langs\\English.xaml", UriKind.Relative);

                list = new ObservablePairCollection<string, string>();
                untranslatedList = new ObservablePairCollection<string, string>();

                populateChange = true;
                txtLanguageName.Text = (string)langDict["_Language"];
                populateChange = true;
                txtTranslator.Text = (string)langDict["_Translator"];

                currentVersion = (string)langDict["_LangVersion"];

                foreach (string str in englishDictionary.Keys)
                {
                    if (str.CompareTo("_Translator") != 0 && str.CompareTo("_Language") != 0 && str.CompareTo("_LangVersion") != 0)
                    {
                        if (langDict.Contains(str))
                        {
                            list.Add(new Pair<String, string>(str, (string)langDict[str]));
                        }
                        else
                        {
                            Pair<string, string> entry = new Pair<string, string>(str, (string)Application.Current.Resources[str]);
                            list.Add(entry);
                            untranslatedList.Add(entry);
                        }
                    }
                }

                if (cbShowOnlyUntranslated.IsChecked == true)
                {
                    ctrlGrid.ItemsSource = untranslatedList;
                }
                else
                {
                    ctrlGrid.ItemsSource = list;
                }
            }

            catch (Exception)
            {
                return;
            }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                }
            }
        }

        /// <summary>
        /// Asks whether unsaved edits are to be saved and saves them if so; either way they count
        /// as handled afterwards.
        /// </summary>
        private void OfferToSaveChanges()
        {
            if (!isSaved)
            {
                Dlg_MessageBox dialog = new Dlg_MessageBox((string)Application.Current.Resources["Do you want to save changes?"], System.Drawing.SystemIcons.Question, false, true, false, true, false);
                dialog.Owner = this;
                this.Effect = new BlurEffect();

                bool? answer = dialog.ShowDialog();

                this.Effect = null;

                if (answer == true)
                {
                    btnSave_Click(null, null);
                }

            }
            isSaved = true;
        }

        /// <summary>
        /// Selection changed handler
        /// </summary>
        private void comboLang_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            OfferToSaveChanges();
            btnSave.IsEnabled = false;
            strCurrFile = ((sender as ComboBox).SelectedItem as Pair<string, string>).Value;
            LoadNewLangFile(strCurrFile);
        }


        /// <summary>
        /// Save language to resource file handler
        /// </summary>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            string fileName = "";

            if (txtLanguageName.Text == null || txtLanguageName.Text.Length == 0)
            {
                Dlg_MessageBox dialog = new Dlg_MessageBox("Language Name field is required!", SystemIcons.Error, false, false, false, true, false);
                dialog.Owner = this;
                this.Effect = new BlurEffect();
                dialog.ShowDialog();
                this.Effect = null;

                return;
            }

            int nSameName = 0;

            foreach (Pair<string, string> p in languages)
            {
                if (p.Key.CompareTo(txtLanguageName.Text) == 0)
                {
                    nSameName++;
                }
            }

            if (nSameName > 1)
            {
                Dlg_MessageBox dialog = new Dlg_MessageBox("Language with that name already exists!", SystemIcons.Error, false, false, false, true, false);
                dialog.Owner = this;
                this.Effect = new BlurEffect();
                dialog.ShowDialog();
                this.Effect = null;

                return;
            }

            if (!Directory.Exists(Utils.Utils.strLangDirPath))
            {
                Directory.CreateDirectory(Utils.Utils.strLangDirPath);
            }


            if (strCurrFile.Length == 0)
            {

                SaveFileDialog newFileDialog = new SaveFileDialog();

                newFileDialog.Filter = "XAML File|*.xaml";
                newFileDialog.InitialDirectory = Utils.Utils.strLangDirPath;

                bool? fileChosen = newFileDialog.ShowDialog();

                if (fileChosen == true)
                {
                    fileName = newFileDialog.FileName;
                }
                else
                {
                    return;
                }
            }
            else
            {
                fileName = Utils.Utils.strLangDirPath + strCurrFile + ".xaml";
            }

            var sortedlist = list.OrderBy(pair => pair.Key);

            try
            {
                using (StreamWriter sw = new StreamWriter(fileName, false))
                {
                    sw.WriteLine("<ResourceDictionary  xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" ");
                    sw.WriteLine("        xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" ");
                    sw.WriteLine("         xmlns:system=\"clr-namespace:System;assembly=mscorlib\">");
                    sw.WriteLine("");
                    sw.Write("<system:String x:Key=\"");
                    sw.Write("_Language\">");
                    sw.Write(SecurityElement.Escape(txtLanguageName.Text) + "</system:String>");
                    sw.WriteLine("");
                    sw.Write("<system:String x:Key=\"");
                    sw.Write("_Translator\">");
                    sw.Write(SecurityElement.Escape(txtTranslator.Text) + "</system:String>");
                    sw.WriteLine("");
                    sw.Write("<system:String x:Key=\"");
                    sw.Write("_LangVersion\">");
                    sw.Write(currentVersion + "</system:String>\r\n");

                    sw.WriteLine("");
                    sw.WriteLine("<!-- If you are manually editing this file please do not edit lines above this -->");
                    sw.WriteLine("");


                    foreach (Pair<string, string> pair in sortedlist)
                    {
                        string resKey = pair.Key;

                        if (pair.Value != null && pair.Value.Length > 0)
                        {
                            sw.Write("<system:String x:Key=\"");
                            sw.Write(resKey.Replace("\"", "&quot;") + "\">");
                            sw.Write(SecurityElement.Escape(pair.Value) + "</system:String>\r\n");
                        }
                        else
                        {
                            sw.Write("<system:String x:Key=\"");
                            sw.Write(resKey.Replace("\"", "&quot;") + "\">");
                            sw.Write(SecurityElement.Escape(Application.Current.Resources[resKey] + "") + "</system:String>\r\n");
                        }
                    }

                    sw.WriteLine("</ResourceDictionary>");
                }

            }

            catch (Exception ex)
            {
                // The write failed: the error is shown and the edits stay unsaved.
                Dlg_MessageBox dialog = new Dlg_MessageBox(ex.Message, SystemIcons.Error, false, false, false, true, false);
                dialog.Owner = this;
                this.Effect = new BlurEffect();
                dialog.ShowDialog();
                this.Effect = null;

                return;
            }

            isSaved = true;

            btnSave.IsEnabled = false;
        }

        private void btnSend_Click(object sender, RoutedEventArgs e)
        {
            string tempZip = Utils.Utils.strLangDirPath + @"Output\Langs.zip";

            if (File.Exists(tempZip))
                Utils.Utils.VSDeleteFileSync(tempZip);

            if (!Directory.Exists(Utils.Utils.strLangDirPath + "Output"))
                Directory.CreateDirectory(Utils.Utils.strLangDirPath + "Output");

            try
            {
                // The language files alone: the archive is written into Output, a subfolder of
                // that folder, and can't hold itself.
                using (ZipArchive zip = ZipFile.Open(tempZip, ZipArchiveMode.Create))
                    foreach (string file in Directory.GetFiles(Utils.Utils.strLangDirPath))
                        zip.CreateEntryFromFile(file, Path.GetFileName(file));
            }

            catch
            {

            }

            Process.Start("explorer.exe", Utils.Utils.strLangDirPath + "Output");
        }


        /// <summary>
        /// Ctrl cell end editing handler
        /// </summary>
        private void ctrlGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            isSaved = false;

            btnSave.IsEnabled = true;

            
        }

        private void txtTranslator_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (btnSave == null) return;

            if (!populateChange)
            {
                isSaved = false;
                btnSave.IsEnabled = true;
            }
            else
            {
                populateChange = false;
            }
        }


        private void btnAddNew_Click(object sender, RoutedEventArgs e)
        {
            // Unsaved edits are offered for saving while the list, the name and the file are still
            // the current language's; selecting the new language below then asks no more.
            OfferToSaveChanges();

            populateChange = true;
            txtLanguageName.Text = "";

            populateChange = true;
            txtTranslator.Text = "";


            ResourceDictionary englishDictionary = new ResourceDictionary();
            englishDictionary.Source = new Uri("..\\Res\\Langs\\English.xaml", UriKind.Relative);

            list = new ObservablePairCollection<string, string>();

            populateChange = true;
            txtLanguageName.Text = "New Language";

            populateChange = true;
            txtTranslator.Text = "";
            foreach (string str in englishDictionary.Keys)
            {
                if (str.CompareTo("_Translator") != 0 && str.CompareTo("_Language") != 0 && str.CompareTo("_LangVersion") != 0)
                {
                    list.Add(new Pair<String, string>(str, ""));
                }
            }

            ctrlGrid.ItemsSource = list;

            newLang = new Pair<string, string>("New Language", "");

            languages.Add(newLang);

            comboLang.ItemsSource = languages;

            comboLang.SelectedItem = newLang;

            btnSave.IsEnabled = true;
        }

        private Pair<string, string> newLang;

        private void txtLanguageName_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (btnSave == null) return;

            if (!populateChange)
            {
                isSaved = false;
                btnSave.IsEnabled = true;
            }
            else
            {
                populateChange = false;
            }

            if (newLang != null)
            {
                newLang.Key = txtLanguageName.Text;
            }
        }

        private void CommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void CommandBinding_Executed_Exit(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.CloseWindow(this);
        }

        /// <summary>
        /// Minimize button click handler
        /// </summary>
        private void CommandBinding_Executed_Minimize(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.MinimizeWindow(this);
        }

        /// <summary>
        /// Maximize button click handler
        /// </summary>
        private void CommandBinding_Executed_Maximize(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.MaximizeWindow(this);
        }

        /// <summary>
        /// Restore button click handler
        /// </summary>
        private void CommandBinding_Executed_Restore(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.RestoreWindow(this);
        }

        private void Window_StateChanged(object sender, EventArgs e)
        {
            if (this.WindowState == WindowState.Maximized)
            {
                // When maximized, controls that need adjustment
                MainWindowBorder.BorderThickness = new Thickness(8);
                RestoreButton.Visibility = Visibility.Visible;
                MaximizeButton.Visibility = Visibility.Collapsed;

            }
            else
            {
                // Window back to not maximize, different control again
                MainWindowBorder.BorderThickness = new Thickness(3, 0, 3, 3);
                RestoreButton.Visibility = Visibility.Collapsed;
                MaximizeButton.Visibility = Visibility.Visible;
            }
        }

        System.Drawing.Point mouseStartPosition;
        double top = 0;
        double left = 0;


        private void Header_MouseDown(object sender, MouseButtonEventArgs e)
        {
            UIElement header = sender as UIElement;
            if (header == null) return;

            mouseStartPosition = System.Windows.Forms.Control.MousePosition; //get mouse position on screen
            top = this.Top;
            left = this.Left;
            header.MouseMove += Header_MouseMove;
            header.CaptureMouse();
        }


        private void Header_MouseMove(object sender, MouseEventArgs e)
        {
            UIElement header = sender as UIElement;
            if (header == null) return;

            if (e.LeftButton == MouseButtonState.Released)
            {
                header.MouseMove -= Header_MouseMove;
                header.ReleaseMouseCapture();
                return;
            }

            // get the current cursor position
            var p = System.Windows.Forms.Control.MousePosition;

            var dY = p.Y - mouseStartPosition.Y;
            var dX = p.X - mouseStartPosition.X;
            // The cursor moves in pixels, the window in DIPs: the offsets are scaled by the DPI.
            dX = (int)(dX / System.Windows.Media.VisualTreeHelper.GetDpi(this).DpiScaleX);
            dY = (int)(dY / System.Windows.Media.VisualTreeHelper.GetDpi(this).DpiScaleY);

            this.Left = left + dX;

            if (top + dY < SystemParameters.WorkArea.Height - 10)
            {
                this.Top = top + dY;
            }
            else
            {
                this.Top = SystemParameters.WorkArea.Height - 10;
            }
            if (SystemParameters.WorkArea.Top > 0)
                if (top + dY < SystemParameters.WorkArea.Top + 5)
                {
                    this.Top = SystemParameters.WorkArea.Top + 5;
                }
        }

        private void parentContainer_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Double click on header toggles between maximized and normal size
            if (e.ClickCount == 2)
            {
                if (this.WindowState == WindowState.Maximized)
                {
                    this.WindowState = WindowState.Normal;
                }
                else
                {
                    this.WindowState = WindowState.Maximized;
                }
            }
        }
        void DialogClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!isSaved)
            {
                Dlg_MessageBox dialog = new Dlg_MessageBox((string)Application.Current.Resources["Do you want to save changes?"], System.Drawing.SystemIcons.Question, false, true, false, true, false);
                dialog.Owner = this;
                this.Effect = new BlurEffect();

                bool? result = dialog.ShowDialog();

                if (result == true)
                {

                    btnSave_Click(null, null);
                }

            }
        }

        void ctrlGrid_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (btnSave == null) return;

            isSaved = false;

            btnSave.IsEnabled = true;
        }


        void ctrlGrid_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (btnSave == null) return;

            isSaved = false;

            btnSave.IsEnabled = true;
        }

        private void cbShowOnlyUntranslated_Click(object sender, RoutedEventArgs e)
        {
            if (cbShowOnlyUntranslated.IsChecked == true)
            {
                ctrlGrid.ItemsSource = untranslatedList;
            }
            else
            {
                ctrlGrid.ItemsSource = list;
            }
        }
    }
}
