using System.Windows;
using System.Windows.Controls;
using DalnoLia.MainPages;
using DalnoLia.Settings;

namespace DalnoLia
{
    /// <summary>
    /// The main window: it hosts the registry cleaner, backup center and registry watcher pages and opens the options window.
    /// </summary>
    public partial class MainWindow : Window
    {
        private Utils.Utils.WindowStatus windowStatus;

        public MainWindow()
        {
            ApplyViewOptions();
            InitializeComponent();
            CheckProActivation();
            frameMain.Content = new Page_Registry_Cleaner();
            frameBackup.Content = new Page_Backup_Center();
            frameWatcher.Content = new Page_Registry_Watcher();
            Loaded += (s, e) => CheckForUpdate();
            Loaded += (s, e) => ShowUpdateCompleted();
        }

        /// <summary>
        /// The update check that the General options turn on ("Check For Update"), once a day:
        /// the update window reads the latest version from the update server, and shows or
        /// updates with "Auto update" only when that version is newer (Dlg_Update.bDailyCheck).
        /// </summary>
        private void CheckForUpdate()
        {
            VSSettings.VSGetSettings(VSSettings.CAT_GENERAL, VSSettings.VAL_CHECK_FOR_UPDATE, out long lCheck, VSSettings.DEF_CHECK_FOR_UPDATE);
            VSSettings.VSGetSettings(VSSettings.CAT_GENERAL, VSSettings.VAL_UPDATE_CHECK, out string strLastCheck, "");
            string strToday = System.DateTime.Today.ToString("yyyy-MM-dd");
            if (lCheck != 1 || strLastCheck == strToday) return;
            VSSettings.VSSetSettings(VSSettings.CAT_GENERAL, VSSettings.VAL_UPDATE_CHECK, strToday);
            new Helper_Dialogs.Dlg_Update { Owner = this, bDailyCheck = true };
        }

        /// <summary>
        /// The licence state: PRO only for an activation that the licence check confirmed and
        /// that has days left.
        /// </summary>
        public void CheckProActivation()
        {
            Utils.Utils.IsPROactivated = Utils.Utils.bIsActivated && Utils.Utils.nLicenseDays > 0;
            Utils.Utils.IsFreeVersion = !Utils.Utils.IsPROactivated;
        }

        /// <summary>
        /// The default colours and the clean dialog's exclude image, then the theme and font size
        /// saved in Options-> View.
        /// </summary>
        private static void ApplyViewOptions()
        {
            Application.Current.Resources.MergedDictionaries.Add(Utils.Utils.DefaultColors());
            Application.Current.Resources["imageExclude"] = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("pack://application:,,,/Res/exclude.png"));
            VSSettings.VSGetSettings(VSSettings.CAT_GENERAL, VSSettings.VAL_THEME, out string strTheme, VSSettings.DEF_THEME);
            Utils.Utils.SetTheme(strTheme);
            VSSettings.VSGetSettings(VSSettings.CAT_GENERAL, VSSettings.VAL_FONT_SIZE, out long lFontSize, VSSettings.DEF_FONT_SIZE);
            Utils.Utils.SetFontSize(lFontSize);
        }

        private void Options_Click(object sender, RoutedEventArgs e) => ShowOptionsWindow();

        /// <summary>Opens the options window on its General page, or on Registry Cleaner.</summary>
        public bool? ShowOptionsWindow(bool bShowGeneralTab = true)
        {
            return ShowOptions(bShowGeneralTab ? typeof(Page_Options_General) : typeof(Page_Options_Cleaner));
        }

        public bool? ShowBackupOptionsWindow()
        {
            return ShowOptions(typeof(Page_Options_Backup));
        }

        private bool? ShowOptions(System.Type page)
        {
            var w = new MainOptionsWindow { Owner = this };
            w.SetActivePage(page);
            Effect = new System.Windows.Media.Effects.BlurEffect();
            bool? bRet = w.ShowDialog();
            Effect = null;
            return bRet;
        }

        public void MinimizeAndSaveWindowStatus()
        {
            if (WindowState == WindowState.Minimized) return;
            windowStatus = new Utils.Utils.WindowStatus(this);
            WindowState = WindowState.Minimized;
        }

        public void RestoreAndLoadWindowStatus()
        {
            if (windowStatus == null) return;
            windowStatus.Restore(this);
            windowStatus = null;
        }
    }
}
