/*
 * Code-behind for the registry cleaner's command panel, which lets the user choose between
 * scanning the current account and scanning all Windows accounts, open the scheduled auto-clean
 * dialog, start a clean, or rescan. The chosen scope lives in the string Tags "True"/"False" on
 * imgSingleUser and imgScanAllUsers, and the click handlers and CheckProActivation keep both Tags
 * and their glow effects in step. The all-accounts scope and auto-clean are gated on
 * Utils.IsPROactivated, and both offer the subscription dialog before giving up. pageParent must
 * be assigned before a clean or rescan is triggered, because both read the parent's grid or call
 * the parent's handler.
 */
using DalnoLia.Helper_Dialogs;
using DalnoLia.Settings;
using DalnoLia.Utils;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace DalnoLia.MainPages
{
    /// <summary>
    /// Interaction logic for Page_Registry_Cleaner_CMDs.xaml
    /// </summary>
    public partial class Page_Registry_Cleaner_CMDs : Page, BasePage
    {
        /// <summary>
        /// Owning registry cleaner page, used for its result grid and its rescan handler; nothing
        /// in this class assigns it.
        /// </summary>
        public Page_Registry_Cleaner pageParent;

        /// <summary>
        /// Passed to the pre-delete dialog as bUseSettingsForDefaultSelected, then cleared after
        /// the first confirmed clean, so only the first dialog after a scan gets true.
        /// </summary>
        public bool bIsNewScan = true;

        public Page_Registry_Cleaner_CMDs()
        {
            InitializeComponent();
            // Auto-clean starts hidden and disabled, and ShowOnDisabled lets its tooltip still
            // explain why it cannot be used.
            btnAutoClean.Visibility = Visibility.Collapsed;
            btnAutoClean.IsEnabled = false;

            btnAutoClean.SetValue(ToolTipService.ShowOnDisabledProperty, true);
            btnAutoClean.ToolTip = (String)Application.Current.Resources["Not available on portable version"];

            this.Loaded += new RoutedEventHandler(Page_Registry_Cleaner_CMDs_Loaded);
        }

        private void Page_Registry_Cleaner_CMDs_Loaded(object sender, RoutedEventArgs a)
        {
            if (Utils.Utils.isAppClosing)
            {
                return;
            }

            // Runs before the saved scope is restored. Its PRO branch reads imgSingleUser.Tag, so
            // that Tag must already hold a value here.
            CheckProActivation();

            long nAllUsers = 0;
            VSSettings.VSGetSettings(
                "General\\",
                "Last set scan for all",
                out nAllUsers,
                0);

            // A saved value of 1 restores the all-accounts scope only when bIsActivated is also
            // set. Any other value, or the default 0, falls back to the current account.
            if (nAllUsers == 1 && Utils.Utils.bIsActivated)
            {
                btnAllUsers_Click(null, null);
            }
            else
            {
                btnSingleUser_Click(null, null);
            }
        }

        /// <summary>
        /// Rebuilds the scope caption from the Tag and, for PRO users only, toggles the warning
        /// icon on auto-clean. For non-PRO users the icon's visibility is left unchanged.
        /// </summary>
        public void UpdatedSettings()
        {
            // Users...
            if (imgSingleUser.Tag.ToString().CompareTo("True") == 0)
            {
                txtUsers.Text = (String)Application.Current.Resources["Scan for current account"];
            }
            else
            {
                txtUsers.Text = (String)Application.Current.Resources["Scan all Windows accounts"];
            }

            // Smart Clean...
            if (Utils.Utils.IsPROactivated == true)
            {
                if (VSSettings.VSGetBoolSettings(
                        "General\\",
                        "Disable background service",
                        VSSettings.DEF_DISABLE_BACKGROUND_SERVICE)
                    == true)
                {
                    imgAutoCleanWarning.Visibility = Visibility.Visible;
                }
                else
                {
                    imgAutoCleanWarning.Visibility = Visibility.Hidden;
                }
            }
        }

        public void onBtnAutoClean(object sender, RoutedEventArgs e)
        {
            // Non-PRO users are offered the subscription dialog first. The main window then
            // re-reads activation, and the method continues only if that turned PRO on.
            if (Utils.Utils.IsPROactivated == false)
            {
                Dlg_Update_Subscription f = new Dlg_Update_Subscription(null, true, "");
                Application.Current.MainWindow.Effect = new BlurEffect();
                f.Owner = Application.Current.MainWindow;
                f.ShowDialog();

                if (Application.Current != null)
                {
                    Application.Current.MainWindow.Effect = null;
                }

                ((MainWindow)Application.Current.MainWindow).CheckProActivation();
                if (Utils.Utils.IsPROactivated == false)
                {
                    return;
                }
            }

            // Auto-clean depends on the background service. When that service is disabled, a
            // warning is shown instead, and confirming it opens the Options window on a
            // non-General tab.
            if (VSSettings.VSGetBoolSettings(
                "General\\",
                "Disable background service",
                VSSettings.DEF_DISABLE_BACKGROUND_SERVICE)
            == true)
            {
                Dlg_MessageBox w = new Dlg_MessageBox(
                    (String)Application.Current.Resources["This feature cannot function while the background service is disabled. You can enable it through Options."],
                    System.Drawing.SystemIcons.Warning, false, false, false, true, true);

                w.Owner = Application.Current.MainWindow;
                Application.Current.MainWindow.Effect = new BlurEffect();
                bool? bRet = w.ShowDialog();
                if (Application.Current != null)
                {
                    Application.Current.MainWindow.Effect = null;
                }

                if (bRet == true)
                {
                    ((MainWindow)Application.Current.MainWindow).ShowOptionsWindow(bShowGeneralTab: false);
                }
            }
            else
            {
                Dlg_Auto_Clean w = new Dlg_Auto_Clean();
                w.Owner = Application.Current.MainWindow;
                Application.Current.MainWindow.Effect = new BlurEffect();
                w.ShowDialog();
                // Unlike the other dialogs here, the blur is cleared without first checking
                // Application.Current.
                Application.Current.MainWindow.Effect = null;
            }
        }

        private void cmd_Clean_Registry_Click(object sender, RoutedEventArgs a)
        {
            // Check if backup path is specified ...
            String sBackupPath;
            VSSettings.VSGetSettings(VSSettings.CAT_BACKUP, VSSettings.VAL_BACKUP_PATH, out sBackupPath, VSSettings.DEF_BACKUP_PATH);
            // The setting is concatenated with no separator added, so it must end in a backslash.
            // For example, "C:\B\" on machine PC1 gives "C:\B\PC1\<sid>\Backups".
            sBackupPath = sBackupPath + Environment.MachineName + "\\" + Utils.Utils.UserSID + "\\Backups";
            try
            {
                if (!Directory.Exists(sBackupPath))
                {
                    Directory.CreateDirectory(sBackupPath);
                }
            }
            catch
            {
                Dlg_MessageBox dlgMsg = new Dlg_MessageBox(
                    (String)Application.Current.Resources["Could not access the path. Please make sure it is valid and accessible."],
                    System.Drawing.SystemIcons.Warning, false, false, false, true, false);
                dlgMsg.Owner = Application.Current.MainWindow;
                Application.Current.MainWindow.Effect = new BlurEffect();
                dlgMsg.ShowDialog();
                Application.Current.MainWindow.Effect = null;

                ((MainWindow)Application.Current.MainWindow).ShowBackupOptionsWindow();
                return;
            }

            // Check how many are selected ...
            int nSelectedCount = 0;
            // Only RegistryGridItem rows with bChecked set are counted. Rows of any other type are
            // skipped, so three checked items among headers give a count of 3.
            foreach (Object gridRow in pageParent.ctrlGrid.Items)
            {
                if (gridRow is Utils.Utils.RegistryGridItem gridItem)
                {
                    if (gridItem.bChecked)
                    {
                        ++nSelectedCount;
                    }
                }
            }

            Dlg_Pre_Delete w = new Dlg_Pre_Delete(nSelectedCount, false);
            w.Owner = Application.Current.MainWindow;
            w.pageParent = pageParent;
            w.bUseSettingsForDefaultSelected = bIsNewScan;
            Application.Current.MainWindow.Effect = new BlurEffect();
            bool? bRet = w.ShowDialog();
            if (Application.Current != null)
            {
                Application.Current.MainWindow.Effect = null;
                // Prevents key over bug when this dialog box ends...
                Keyboard.ClearFocus();
                Keyboard.Focus(Application.Current.MainWindow);
            }

            // Only a confirmed dialog (true) ends the "new scan" state. A cancel or close leaves
            // it in place, so the next attempt still uses the settings defaults.
            if (bRet == true)
            {
                bIsNewScan = false;
            }
        }

        private void btnAllUsers_Click(object sender, RoutedEventArgs a)
        {
            // If the subscription prompt does not end in PRO activation, the method returns before
            // touching the Tags, so the previous scope stays selected.
            if (Utils.Utils.IsPROactivated == false)
            {
                Dlg_Update_Subscription w = new Dlg_Update_Subscription(null, true, "");
                Application.Current.MainWindow.Effect = new BlurEffect();
                w.Owner = Application.Current.MainWindow;
                w.ShowDialog();

                if (Application.Current != null)
                {
                    Application.Current.MainWindow.Effect = null;
                }

                ((MainWindow)Application.Current.MainWindow).CheckProActivation();
                if (Utils.Utils.IsPROactivated == false)
                {
                    return;
                }
            }

            imgScanAllUsers.Tag = "True";
            imgSingleUser.Tag = "False";
            txtUsers.Text = (String)Application.Current.Resources["Scan all Windows accounts"];

            // A zero-depth shadow gives a centred glow that marks the selected scope, and the
            // other icon's effect is removed.
            DropShadowEffect shadow = new DropShadowEffect();
            shadow.Color = (Color)Application.Current.Resources["colorIconPressed"];
            shadow.Opacity = 500;
            shadow.BlurRadius = 30;
            shadow.ShadowDepth = 0;
            imgScanAllUsers.Effect = shadow;
            imgSingleUser.Effect = null;
        }

        private void btnSingleUser_Click(object sender, RoutedEventArgs a)
        {
            imgScanAllUsers.Tag = "False";
            imgSingleUser.Tag = "True";
            txtUsers.Text = (String)Application.Current.Resources["Scan for current account"];

            DropShadowEffect shadow = new DropShadowEffect();
            shadow.Color = (Color)Application.Current.Resources["colorIconPressed"];
            shadow.Opacity = 500;
            shadow.BlurRadius = 30;
            shadow.ShadowDepth = 0;
            imgSingleUser.Effect = shadow;
            // For non-PRO users the all-accounts icon keeps the blur applied by
            // CheckProActivation, so it is only cleared when PRO is active.
            if (Utils.Utils.IsPROactivated == true)
            {
                imgScanAllUsers.Effect = null;
            }
        }
        /// <summary>
        /// Resets the PRO badges and effects, then either forces the current-account scope while
        /// showing the badge and blur, or, for PRO, re-applies whichever scope the Tags already
        /// record. That step restores the glow cleared just above.
        /// </summary>
        public void CheckProActivation()
        {
            imgAllUsersPro.Visibility = Visibility.Collapsed;
            imgAutoCleanPro.Visibility = Visibility.Collapsed;
            btnAutoClean.Effect = null;
            imgScanAllUsers.Effect = null;
            if (Utils.Utils.IsPROactivated == false)
            {
                imgAllUsersPro.Visibility = Visibility.Visible;
                imgScanAllUsers.Effect = new BlurEffect();

                btnSingleUser_Click(null, null);
            }
            else
            {
                if (imgSingleUser.Tag.ToString().CompareTo("True") == 0)
                {
                    btnSingleUser_Click(null, null);
                }
                else
                {
                    btnAllUsers_Click(null, null);
                }
            }
        }

        private void cmd_ScanAgain(object sender, RoutedEventArgs a)
        {
            pageParent.btnScanAgain_Click(null, null);
        }
    }
}
