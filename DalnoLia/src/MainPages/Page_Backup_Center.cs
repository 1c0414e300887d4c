using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using DalnoLia.Helper_Dialogs;
using static DalnoLia.Utils.Utils;

namespace DalnoLia.MainPages
{
    /// <summary>
    /// The backup center page: it lists the backups, creates a full or partial registry backup or a
    /// system restore point, and opens the restore dialog for the chosen backup.
    /// </summary>
    public class Page_Backup_Center : Page, BasePage
    {
        /// <summary>Filled by Dlg_Backup_Details when the user confirms a new backup.</summary>
        public static BackupGridItem newBackupData;
        private readonly ListBox listBackups = new() { Margin = new Thickness(8) };

        public Page_Backup_Center()
        {
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8) };
            AddButton(buttons, "Create Backup", (s, e) => CreateBackup());
            AddButton(buttons, "Create Restore Point", (s, e) => CreateRestorePoint());
            AddButton(buttons, "Restore", (s, e) => Restore());
            var panel = new DockPanel();
            DockPanel.SetDock(buttons, Dock.Bottom);
            panel.Children.Add(buttons);
            panel.Children.Add(listBackups);
            Content = panel;
            Loaded += (s, e) => LoadList();
        }

        internal static void AddButton(Panel panel, string strResName, RoutedEventHandler onClick)
        {
            var button = new Button { Content = Application.Current.Resources[strResName], MinWidth = 120, Margin = new Thickness(4) };
            button.Click += onClick;
            panel.Children.Add(button);
        }

        private void LoadList()
        {
            listBackups.Items.Clear();
            foreach (var bgi in LoadBackups(null))
                listBackups.Items.Add(new ListBoxItem { Content = bgi.strName + " - " + Application.Current.Resources[bgi.strTypeResName] + " - " + bgi.strDateCreated + " " + bgi.strTimeCreated, Tag = bgi });
        }

        private bool? ShowDialog(Window dlg)
        {
            dlg.Owner = Application.Current.MainWindow;
            Application.Current.MainWindow.Effect = new System.Windows.Media.Effects.BlurEffect();
            bool? bRet = dlg.ShowDialog();
            Application.Current.MainWindow.Effect = null;
            return bRet;
        }

        /// <summary>
        /// Exports the chosen key into the new backup folder, or for a full backup every hive into
        /// one zip, and adds the backup to the list.
        /// </summary>
        private void CreateBackup()
        {
            if (ShowDialog(new Dlg_Backup_Details()) != true) return;
            BackupGridItem bgi = newBackupData;
            string strFolder = bgi.bIsFullBackup ? Path.Combine(VSGetTempPath(), bgi.strFolderName) : bgi.strPath;
            Directory.CreateDirectory(strFolder);
            if (bgi.bIsFullBackup)
            {
                foreach (string strHive in new[] { "HKEY_LOCAL_MACHINE", "HKEY_CURRENT_USER", "HKEY_USERS", "HKEY_CURRENT_CONFIG" })
                    ExportRegistryKey(strHive, Path.Combine(strFolder, strHive + ".reg"));
                System.IO.Compression.ZipFile.CreateFromDirectory(strFolder, bgi.strPath);
                VSDeleteDirectory(strFolder, true);
                bgi.lgSize = new FileInfo(bgi.strPath).Length;
            }
            else
            {
                ExportRegistryKey(bgi.strBackedupKeyPath, Path.Combine(strFolder, "backup.reg"));
                foreach (string strFile in Directory.GetFiles(strFolder)) bgi.lgSize += new FileInfo(strFile).Length;
            }
            bgi.strSize = GetSizeFormated(bgi.lgSize);
            bgi.VerifyStringsForXML();
            var list = LoadBackups(null);
            list.Add(bgi);
            SaveBackups(list);
            LoadList();
        }

        private void CreateRestorePoint()
        {
            if (ShowDialog(new Dlg_SRP_Details()) != true) return;
            string strMessage = CreateSystemRestorePoint(Dlg_SRP_Details.srpName) ? "Restore point created!" : "Could not create restore point.";
            ShowDialog(new Dlg_MessageBox((string)Application.Current.Resources[strMessage], null, false, false, false, true));
        }

        private void Restore()
        {
            if (listBackups.SelectedItem is ListBoxItem item)
                ShowDialog(new Dlg_Custom_Restore((BackupGridItem)item.Tag));
        }
    }
}
