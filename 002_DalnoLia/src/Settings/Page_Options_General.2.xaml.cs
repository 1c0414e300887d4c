using Microsoft.Win32;
using DalnoLia.Helper_Dialogs;
using DalnoLia.ObjectsEasy;
using DalnoLia.Utils;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Media.Effects;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using System.IO;
using System.Text;
using System.Windows.Markup;

using ListView = System.Windows.Controls.ListView;
using System.Threading;

namespace DalnoLia.Settings
{
    /// <summary>
    /// Interaction logic for Page_Options_General.xaml
    /// </summary>
    public partial class Page_Options_General : System.Windows.Controls.Page, IOptionsPage
    {
        public MainOptionsWindow mainOptionsWindow;
        bool bIsLoaded = false;

        List<LangDescriptions> langs = new List<LangDescriptions>();
        string _setting_lang = "";

        string LastCustomFolder = "";

        public Page_Options_General()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Loaded fires again each time the page is shown; only the first time reads the settings.
        /// On later loads, resetting DataContext forces the custom folder binding to re-validate so
        /// the error state is shown.
        /// </summary>
        private void Options_General_Loaded(object sender, RoutedEventArgs a)
        {
            if (bIsLoaded == true)
            {
                if (ErrorsInOptions.Instance.HasErrors)
                {
                    object tmpVal = txtCustomFolder.DataContext;
                    txtCustomFolder.DataContext = null;
                    txtCustomFolder.DataContext = tmpVal;
                }
                return;
            }
            bIsLoaded = true;
            long temp;
            string stemp;

            LoadLanguages();
            VSSettings.VSGetSettings("General\\", "Check For Update", out temp, VSSettings.DEF_CHECK_FOR_UPDATE);
            if (temp == (long)1) cbCheckForUpdate.IsChecked = true;

            VSSettings.VSGetSettings("General\\", "Auto update", out temp, VSSettings.DEF_AUTO_UPDATE);
            // Auto update implies checking for updates, so the check box is forced on and locked,
            // as in AutoUpdateUnchecked.
            if (temp == (long)1)
            {
                cbCheckForUpdate.IsChecked = true;
                cbCheckForUpdate.IsEnabled = false;
                cbAutoUpdate.IsChecked = true;
            }
            // Applied after the stored value, so the free version always shows auto update off and
            // disabled whatever is saved.
            if (DalnoLia.Utils.Utils.IsFreeVersion)
            {
                cbAutoUpdate.IsChecked = false;
                cbAutoUpdate.IsEnabled = false;
                imgRWpro.Visibility = Visibility.Visible;
            }

            VSSettings.VSGetSettings("General\\", "Skip Warning Dialog", out temp, VSSettings.DEF_SKIP_WARNING);
            if (temp == (long)1) cbSkipWarnnings.IsChecked = true;

            cbUseCustomFolder.Visibility = Visibility.Visible;
            VSSettings.VSGetSettings("General\\", "Use custom data storage folder", out temp, 0);
            if (temp == (long)1) cbUseCustomFolder.IsChecked = true;
            VSSettings.VSGetSettings("General\\", "Custom folder", out stemp, DalnoLia.Utils.Utils.portDataRootDef);
            // Each path box takes the next number from the shared counter so its errors can be
            // told apart in ErrorsInOptions.
            txtCustomFolder.DataContext = new PathTextBoxViewModel(ErrorsInOptions.nCurrentOption++, stemp);
            txtCustomFolder.Text = stemp;
            LastCustomFolder = stemp;
            panelDisableBGService.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Builds the language list from the .xaml files in the language folder. Files that fail to
        /// parse or lack _Language or _Translator are skipped. If none load, an English file is
        /// written from the built-in dictionary and English is selected and stored.
        /// </summary>
        void LoadLanguages()
        {
            langs.Clear();

            if (System.IO.Directory.Exists(DalnoLia.Utils.Utils.strLangDirPath) == true)
            {
                string[] files = System.IO.Directory.GetFiles(DalnoLia.Utils.Utils.strLangDirPath);

                foreach (string langDefinitionFile in files)
                {
                    string langNameTmp = System.IO.Path.GetFileNameWithoutExtension(langDefinitionFile);
                    ResourceDictionary langDefinition = new ResourceDictionary(); ;
                    var fileInfo = new FileInfo(langDefinitionFile);
                    // Read-only is cleared on each file, presumably so it can later be edited in
                    // the translation editor.
                    fileInfo.IsReadOnly = false;
                    FileStream fs2 = null;
                    ParserContext pc = new System.Windows.Markup.ParserContext();

                    pc.XmlnsDictionary.Add("", "http://schemas.microsoft.com/winfx/2006/xaml/presentation");
                    pc.XmlnsDictionary.Add("x", "http://schemas.microsoft.com/winfx/2006/xaml");
                    try
                    {
                        fs2 = new FileStream(langDefinitionFile, System.IO.FileMode.Open);
                        String sKeyValueList;
                        using (StreamReader sr = new StreamReader(fs2))
                        {
                            sKeyValueList = sr.ReadToEnd();
                        }
                        langDefinition = (ResourceDictionary)XamlReader.Load(new MemoryStream(Encoding.UTF8.GetBytes(sKeyValueList)), pc);

                        // strName is the lower-cased file name, not the _Language display text,
                        // and it is used below to find the file again.
                        langs.Add(new LangDescriptions(langNameTmp.ToLower(), langDefinition["_Language"].ToString(), langDefinition["_Translator"].ToString()));
                    }
                    catch (Exception e)
                    {
                        continue;
                    }
                    finally
                    {
                        if (fs2 != null)
                            fs2.Close();
                    }
                }
            }

            if (langs.Count > 0)
            {
                comboLang.ItemsSource = langs;
            }
            else
            {
                //	English is the default lang
                ResourceDictionary langDefinition = new ResourceDictionary();
                langDefinition.Source = new Uri("..\\Res\\Langs\\English.xaml", UriKind.Relative);

                if (!System.IO.Directory.Exists(DalnoLia.Utils.Utils.strLangDirPath))
                {
                    System.IO.Directory.CreateDirectory(DalnoLia.Utils.Utils.strLangDirPath);
                }
                string strFullLangDefPath = DalnoLia.Utils.Utils.strLangDirPath + "English.xaml";
                try
                {
                    using (StreamWriter sw = new StreamWriter(strFullLangDefPath, false))
                    {
                        sw.WriteLine("<ResourceDictionary  xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" ");
                        sw.WriteLine("        xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" ");
                        sw.WriteLine("         xmlns:system=\"clr-namespace:System;assembly=mscorlib\">");
                        sw.WriteLine("");

                        foreach (string lkey in langDefinition.Keys)
                        {
                            sw.Write("<system:String x:Key=\"");
                            // Only quotes in keys are escaped; values are written verbatim.
                            sw.Write(lkey.Replace("\"", "&quot;") + "\">");
                            sw.Write((string)langDefinition[lkey] + "</system:String>\r\n");
                        }

                        sw.WriteLine("</ResourceDictionary>");
                    }

                }
                catch (Exception e)
                {

                }

                langs.Add(new LangDescriptions("English", "English", "VS Dorrilix Group"));
                comboLang.ItemsSource = langs;
                comboLang.SelectedIndex = 0;
                VSSettings.VSSetSettings("General\\", "Language", "English");
            }

            comboLang.Items.Refresh();
            string temp;
            VSSettings.VSGetSettings("General\\", "Language", out temp, VSSettings.DEF_LANGUAGE);
            // Matching ignores case because strName is lower-cased while the stored setting may
            // not be.
            temp = temp.ToLower();
            foreach (LangDescriptions lang in comboLang.ItemsSource)
            {
                if (lang.strName.ToLower().CompareTo(temp) == 0)
                {
                    comboLang.SelectedItem = lang;
                    // The translator shown comes from the active application resources, not from
                    // the matched file.
                    txtTransalator.Text = (string)Application.Current.Resources["Translator:"] + " " + (string)Application.Current.Resources["_Translator"];
                    break;
                }
            }
            // Throws if no item matched the stored language and none was selected.
            _setting_lang = ((LangDescriptions)comboLang.SelectedItem).strName;
        }

        public virtual bool SaveSettings()
        {
            bool retVal = false;
            string selectedLanguage = "";

            if (comboLang.SelectedItem != null)
            {
                selectedLanguage = ((LangDescriptions)comboLang.SelectedItem).strName;
                VSSettings.VSSetSettings("General\\", "Language", selectedLanguage);
                DalnoLia.Utils.Utils.SetLanguageDictionary(selectedLanguage);
            }

            if (cbCheckForUpdate.IsChecked == true) VSSettings.VSSetSettings("General\\", "Check For Update", 1);
            else VSSettings.VSSetSettings("General\\", "Check For Update", 0);

            if (cbAutoUpdate.IsChecked == true) VSSettings.VSSetSettings("General\\", "Auto update", 1);
            else VSSettings.VSSetSettings("General\\", "Auto update", 0);

            if (cbSkipWarnnings.IsChecked == true) VSSettings.VSSetSettings("General\\", "Skip Warning Dialog", 1);
            else VSSettings.VSSetSettings("General\\", "Skip Warning Dialog", 0);


            // With the checkbox cleared, the target falls back to the default root, so clearing it
            // moves data back there.
            string  CustomFolder = DalnoLia.Utils.Utils.portDataRootDef;
            if (cbUseCustomFolder.IsChecked == true)
            {
                CustomFolder = txtCustomFolder.Text;
                // Paths are built by plain string concatenation below, so a trailing backslash is
                // required.
                if (!CustomFolder.EndsWith("\\"))
                    CustomFolder = CustomFolder + "\\";
                VSSettings.VSSetSettings("General\\", "Use custom data storage folder", 1);
            }
            else
            {
                VSSettings.VSSetSettings("General\\", "Use custom data storage folder", 0);
            }

            // Runs only when the resulting root differs from the one read at load time.
            // LastCustomFolder is never updated here, so a second save in the same session
            // compares against the original folder again.
            if (LastCustomFolder.CompareTo(CustomFolder) != 0)
            {

                // A user-chosen folder gets an "RRC Data\" subfolder; e.g. "D:\X" becomes
                // "D:\X\RRC Data\". The default root is used as is. The comparison above ran
                // before this suffix was appended.
                if (cbUseCustomFolder.IsChecked == true)
                    CustomFolder = CustomFolder + "RRC Data\\";
                VSSettings.VSSetSettings("General\\", "Custom folder", CustomFolder);
                VSSettings.VSSetSettings("Backup\\", "BackupPath", CustomFolder);

                {
                    Helper_Dialogs.Dlg_Please_Wait dlgPleaseWait = new Helper_Dialogs.Dlg_Please_Wait("");
                    dlgPleaseWait.bAutoClose = true;
                    Application.Current.MainWindow.Effect = new BlurEffect();
                    dlgPleaseWait.Owner = Application.Current.MainWindow;
                    dlgPleaseWait.Show();

                    new Thread(() =>
                    {


                        // The directory is created on the worker thread, before any lock is taken,
                        // so the copy below always has a target even if locking fails.
                        if (!Directory.Exists(CustomFolder))
                            Directory.CreateDirectory(CustomFolder);

                        try
                        {
                            // The mutex is created with initial ownership, and WaitOne is still
                            // called after it; a Mutex is re-entrant for its owning thread, so
                            // this thread then holds it twice and the single ReleaseMutex below
                            // releases only one level.
                            if (VSSettings.mutexRWreadingLog == null)
                            {
                                VSSettings.mutexRWreadingLog = new Mutex(true, VSSettings.strmutexRWreadingLogMutexID);
                            }
                            VSSettings.mutexRWreadingLog.WaitOne();
                        }
                        catch { }


                        // The watcher is paused only if it was running, and dwPauseChangeValue
                        // remembers that, so the restore below leaves a watcher the user had
                        // paused still paused.
                        long dwPauseChangeValue = 0;
                        VSSettings.VSGetSettings("Watcher\\", "Pause realtime watcher", out dwPauseChangeValue, 0);
                        if (dwPauseChangeValue == 0)
                        {
                            VSSettings.VSSetSettings("Watcher\\", "Pause realtime watcher", 1);
                            VSSettings.evWatchedPauseChanged.Set();
                        }
                        // Gives the watcher time to react to the pause event before backups are
                        // locked and files are moved.
                        Thread.Sleep(200);

                        try
                        {
                            VSSettings.mutexBackup.WaitOne();
                        }
                        catch { }

                        try
                        {

                            // Backups live under <data root><machine name>\<user SID>\Backups\, so
                            // old and new paths differ only in the root prefix.
                            String strBackupPath_Old = LastCustomFolder + Environment.MachineName + "\\" + Utils.Utils.UserSID + "\\Backups\\";
                            String strBackupPath_New = (CustomFolder + Environment.MachineName + "\\" + Utils.Utils.UserSID + "\\Backups\\");

                            var backupList = Utils.Utils.LoadBackups(strBackupPath_Old + "backups.dat");

                            for (var i = 0; i < backupList.Count; i++)
                            {
                                // Entries flagged bIsAutoAfterClean keep their stored paths
                                // unchanged.
                                if (backupList[i].bIsAutoAfterClean == true)
                                    continue;

                                // The path is lower-cased before replacing so the prefix match
                                // ignores case; the stored path stays lower-case apart from the
                                // new prefix, which keeps its own case. For example
                                // "C:\Data\PC\S-1\Backups\b1" with old root "C:\Data\" and new
                                // root "D:\X\RRC Data\" becomes "D:\X\RRC Data\pc\s-1\backups\b1".
                                backupList[i].strPath = backupList[i].strPath.ToLower().Replace(strBackupPath_Old.ToLower(), strBackupPath_New);

                                backupList[i].strPathRoot = backupList[i].strPathRoot.ToLower().Replace(strBackupPath_Old.ToLower(), strBackupPath_New);
                            }

                            // Copy first and delete after; when the new folder lies inside the old
                            // one the old folder is kept, since deleting it would also remove the
                            // copy.
                            Utils.Utils.CopyFilesRecursively(LastCustomFolder, CustomFolder);
                            if (!CustomFolder.StartsWith(LastCustomFolder))
                                Utils.Utils.VSDeleteDirectory(LastCustomFolder, true);

                            // The rewritten list is saved after the files are moved, so it points
                            // at the new location.
                            Utils.Utils.SaveBackups(backupList);

                        }
                        catch
                        {

                        }


                        // Released in reverse order of acquisition. If a WaitOne above threw, this
                        // release throws on the worker thread and the steps below never run.
                        VSSettings.mutexBackup.ReleaseMutex();
                        VSSettings.mutexRWreadingLog.ReleaseMutex();

                        if (dwPauseChangeValue == 0)
                        {
                            VSSettings.VSSetSettings("Watcher\\", "Pause realtime watcher", 0);
                            VSSettings.evWatchedPauseChanged.Set();
                        }

                        // UI work, including the restart prompt and shutdown, has to run on the
                        // dispatcher thread, not the worker.
                        this.Dispatcher.Invoke(() =>
                        {
                            dlgPleaseWait.Finish("", 0, "", "");

                            if (Application.Current != null)
                                Application.Current.MainWindow.Effect = null;

                            Helper_Dialogs.Dlg_MessageBox dlg = new Helper_Dialogs.Dlg_MessageBox((string)Application.Current.Resources["Please restart Dorrilix Registry Cleaner"], null, true, false, false, true, false);
                            dlg.Owner = Application.Current.MainWindow;
                            Application.Current.MainWindow.Effect = new BlurEffect();
                            dlg.ShowDialog();
                            if (Application.Current != null)
                                Application.Current.MainWindow.Effect = null;
                            // The program shuts down after every folder move, since the new data
                            // path is read only at startup.
                            Application.Current.Shutdown();
                        });
                    }).Start();
                }
            }

            // Returns true only when the chosen language differs from the one read at load,
            // telling the caller the language changed.
            if (selectedLanguage.Length > 0 && selectedLanguage.CompareTo(_setting_lang) != 0)
                retVal = true;

            return retVal;
        }

        private void AutoUpdateUnchecked(object sender, RoutedEventArgs a)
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
        /// Reloads the chosen language file only to show its translator; the language itself is
        /// applied on save.
        /// </summary>
        private void ComboLang_SelectionChanged(object sender, SelectionChangedEventArgs a)
        {
            if (comboLang.SelectedItem == null)
                return;
            ResourceDictionary langDefinition = new ResourceDictionary();
            string langDefinitionFile = DalnoLia.Utils.Utils.strLangDirPath + ((LangDescriptions)comboLang.SelectedItem).strName + ".xaml";
            FileStream fs = null;
            try
            {
                fs = new FileStream(langDefinitionFile, System.IO.FileMode.Open);
                ParserContext pc = new System.Windows.Markup.ParserContext();
                pc.XmlnsDictionary.Add("", "http://schemas.microsoft.com/winfx/2006/xaml/presentation");
                pc.XmlnsDictionary.Add("x", "http://schemas.microsoft.com/winfx/2006/xaml");

                String sKeyValueList;
                using (StreamReader sr = new StreamReader(fs))
                {
                    sKeyValueList = sr.ReadToEnd();
                }
                langDefinition = (ResourceDictionary)XamlReader.Load(new MemoryStream(Encoding.UTF8.GetBytes(sKeyValueList)), pc);
                txtTransalator.Text = (string)Application.Current.Resources["Translator:"] + " " + langDefinition["_Translator"].ToString();
            }
            catch (Exception a2)
            {
            }
            finally
            {
                if (fs != null)
                    fs.Close();
            }
        }

        private void btnTranslateClicked(object sender, RoutedEventArgs a)
        {
            Helper_Dialogs.Dlg_Translate langTranslation = new Helper_Dialogs.Dlg_Translate(((LangDescriptions)comboLang.SelectedItem).strName + ".xaml");
            langTranslation.Show();
        }

        private void cbUseCustomFolder_Checked(object sender, RoutedEventArgs a)
        {
            panelCustomFolderPort.Visibility = Visibility.Visible;
            // Checking the box resets the path to the default root, discarding what was typed
            // before.
            txtCustomFolder.Text = DalnoLia.Utils.Utils.portDataRootDef;
        }

        private void cbUseCustomFolder_Unchecked(object sender, RoutedEventArgs a)
        {
            panelCustomFolderPort.Visibility = Visibility.Collapsed;
        }

        private void BtnBrowse_Click(object sender, RoutedEventArgs a)
        {
            System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog();
            dlg.InitialDirectory = this.txtCustomFolder.Text;

            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                this.txtCustomFolder.Text = dlg.SelectedPath + "\\";
        }


        private void DisableBGServiceChecked(object sender, RoutedEventArgs e)
        {
            long prevValue;
            VSSettings.VSGetSettings("General\\", "Disable background service", out prevValue, VSSettings.DEF_DISABLE_BACKGOUND_SERVICE);
            // The warning dialog is shown only on a change from the stored enabled state, not each
            // time the box is rechecked.
            if (prevValue == 0)
            {
                Helper_Dialogs.Dlg_MessageBox dlg = new Helper_Dialogs.Dlg_MessageBox((string)Application.Current.Resources["While the background service is disabled, the following features will not function: Auto Clean, Auto Backup, Registry Watcher."], SystemIcons.Warning, true, false, false, true, false);
                dlg.Owner = mainOptionsWindow;
                mainOptionsWindow.Effect = new BlurEffect();
                dlg.ShowDialog();
                if (Application.Current != null)
                    mainOptionsWindow.Effect = null;
            }

            imgWarning.Visibility = Visibility.Visible;
        }

        private void DisableBGServiceUnChecked(object sender, RoutedEventArgs e)
        {
            imgWarning.Visibility = Visibility.Collapsed;
        }

        private void btnWarning_Click(object sender, RoutedEventArgs e)
        {
            var senderButton = sender as Button;
            if (senderButton == null) return;

            Border PopupCanvas = new Border();
            PopupCanvas.CornerRadius = new CornerRadius(7);
            PopupCanvas.BorderThickness = new Thickness(3);
            PopupCanvas.Background = (SolidColorBrush)Application.Current.Resources["colorHover"];
            PopupCanvas.BorderBrush = (SolidColorBrush)Application.Current.Resources["colorHover"];

            WrapPanel panel = new WrapPanel();

            panel.Orientation = Orientation.Vertical;
            PopupCanvas.Child = panel;
            panel.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0, 0, 0, 0));
            TextBlock tbTitle = new TextBlock();
            tbTitle.Margin = new Thickness(10);
            tbTitle.Padding = new Thickness(5, 2, 5, 2);
            tbTitle.Text = (string)Application.Current.Resources["Warning!"];
            tbTitle.Background = null;
            tbTitle.Foreground = (SolidColorBrush)Application.Current.Resources["colorFG"]; ;
            tbTitle.MaxWidth = 400;
            tbTitle.TextWrapping = TextWrapping.Wrap;
            tbTitle.FontWeight = FontWeights.Bold;
            TextBlock tbContent = new TextBlock();
            tbContent.Margin = new Thickness(10, 0, 10, 10);
            tbContent.Padding = new Thickness(5, 2, 5, 2);
            tbContent.Text = (string)Application.Current.Resources["While the background service is disabled, the following features will not function: Auto Clean, Auto Backup, Registry Watcher."];
            tbContent.Background = null;
            tbContent.Foreground = (SolidColorBrush)Application.Current.Resources["colorFG"]; ;
            tbContent.MaxWidth = 400;
            tbContent.TextWrapping = TextWrapping.Wrap;

            // A single shared popup is used; any open one is closed before it is replaced.
            if (DalnoLia.Utils.Utils.popupWindow != null)
                DalnoLia.Utils.Utils.popupWindow.IsOpen = false;
            DalnoLia.Utils.Utils.popupWindow = new Popup();
            DalnoLia.Utils.Utils.popupWindow.AllowsTransparency = true;

            panel.Children.Add(tbTitle);
            panel.Children.Add(tbContent);

            DalnoLia.Utils.Utils.popupWindow.Child = PopupCanvas;
            DalnoLia.Utils.Utils.popupWindow.PlacementTarget = senderButton;
            // StaysOpen false closes the popup on the next click outside it.
            DalnoLia.Utils.Utils.popupWindow.StaysOpen = false;
            DalnoLia.Utils.Utils.popupWindow.IsOpen = true;
            // Marked handled so this click does not bubble to parent handlers.
            e.Handled = true;
        }
    }
}
