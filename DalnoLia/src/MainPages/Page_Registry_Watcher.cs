using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using DalnoLia.Helper_Dialogs;
using DalnoLia.Settings;
using RRCsrv;

namespace DalnoLia.MainPages
{
    /// <summary>
    /// The registry watcher page: it lists the keys that the background watcher (RRCsrv) watches,
    /// as read from WatchedSrv.txt in the data folder, adds and removes them and turns watching of
    /// each on or off; it shows the changes logged for the chosen key and hands exports of the
    /// logs to the watcher.
    /// </summary>
    public class Page_Registry_Watcher : Page, BasePage
    {
        public Page_Registry_Watcher()
        {
            var listKeys = new ListBox { Margin = new Thickness(8), MinWidth = 240 };
            var gridChanges = new GridView();
            foreach (var (strHeader, strProperty) in new[] { ("Time", "dateTime"), ("Process Name", "strProcessName"), ("PID", "processId"), ("Operation", "strEventType"),
                ("Key", "strRegPath"), ("Value", "strValueName"), ("New Data", "strDataNew"), ("Old Data", "strDataOld"), ("Data Type", "strDataTypeNew") })
                gridChanges.Columns.Add(new GridViewColumn { Header = Application.Current.Resources[strHeader], DisplayMemberBinding = new Binding(strProperty) });
            var listChanges = new ListView { Margin = new Thickness(8), View = gridChanges };
            void LoadList()
            {
                listKeys.Items.Clear();
                foreach (TreeNode node in ReadWatchedKeys())
                {
                    int nKey = listKeys.Items.Count;
                    var cbWatched = new CheckBox { IsChecked = node.bIsWatched, Margin = new Thickness(0, 0, 6, 0) };
                    cbWatched.Click += (s, e) =>
                    {
                        var list = ReadWatchedKeys();
                        list[nKey].bIsWatched = cbWatched.IsChecked == true;
                        SaveWatchedKeys(list, listKeys.SelectedIndex);
                    };
                    var item = new StackPanel { Orientation = Orientation.Horizontal };
                    item.Children.Add(cbWatched);
                    item.Children.Add(new TextBlock { Text = node.strFullPath });
                    listKeys.Items.Add(item);
                }
            }
            void ShowChanges() => listChanges.ItemsSource = listKeys.SelectedIndex < 0 ? null : Utils.Utils.ReadRegistryChanges(GetLogFile(listKeys.SelectedIndex));
            // The chosen key becomes the watcher's active key, whose changes it writes at once.
            listKeys.SelectionChanged += (s, e) =>
            {
                if (listKeys.SelectedIndex >= 0) SaveWatchedKeys(ReadWatchedKeys(), listKeys.SelectedIndex);
                ShowChanges();
            };
            // The watcher signals each write of the active key's changes.
            System.Threading.ThreadPool.RegisterWaitForSingleObject(VSSettings.evWatchedRegChanged, (o, t) => Dispatcher.BeginInvoke((Action)ShowChanges), null, -1, false);

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8) };
            Page_Backup_Center.AddButton(buttons, "Add", (s, e) =>
            {
                var dlg = new Dlg_Browse_Registry { Owner = Application.Current.MainWindow };
                if (dlg.ShowDialog() != true || dlg.strChosenPath.Length == 0) return;
                var list = ReadWatchedKeys();
                var node = new TreeNode(false) { strFullPath = dlg.strChosenPath, bIsWatched = true };
                if (IsNodeWithLog(node, list)) return;
                list.Add(node);
                SaveWatchedKeys(list, listKeys.SelectedIndex);
                LoadList();
            });
            Page_Backup_Center.AddButton(buttons, "Remove", (s, e) =>
            {
                if (listKeys.SelectedIndex < 0) return;
                RemoveWatchedKey(ReadWatchedKeys(), listKeys.SelectedIndex);
                LoadList();
            });
            Page_Backup_Center.AddButton(buttons, "Export", (s, e) =>
            {
                var dlg = new Microsoft.Win32.SaveFileDialog { Filter = (string)Application.Current.Resources["Excel Workbook|*.xlsx"] };
                if (listKeys.SelectedIndex >= 0 && dlg.ShowDialog() == true)
                    AddExportTask(listKeys.SelectedIndex, dlg.FileName);
            });
            Page_Backup_Center.AddButton(buttons, "Export All", (s, e) =>
            {
                var dlg = new System.Windows.Forms.FolderBrowserDialog();
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    AddExportTask(-1, dlg.SelectedPath);
            });
            var panel = new DockPanel();
            DockPanel.SetDock(buttons, Dock.Bottom);
            DockPanel.SetDock(listKeys, Dock.Left);
            panel.Children.Add(buttons);
            panel.Children.Add(listKeys);
            panel.Children.Add(listChanges);
            Content = panel;
            Loaded += (s, e) => LoadList();
        }

        /// <summary>The change log of the key on line nKey of WatchedSrv.txt.</summary>
        private static string GetLogFile(int nKey) => Path.Combine(Utils.Utils.rwLogsPath, "regchanges_" + nKey + ".dat");

        /// <summary>
        /// Writes the keys to WatchedSrv.txt in the watcher's format ("True_HKEY_..." or
        /// "False_HKEY_...", one a line), the key on line nActiveKey marked active with a leading
        /// "|", and tells the watcher to read it again.
        /// </summary>
        public static void SaveWatchedKeys(List<TreeNode> list, int nActiveKey = -1)
        {
            try { VSSettings.mutexRegistryWatcherFiles.WaitOne(); }
            catch { }
            var lines = new List<string>();
            foreach (TreeNode node in list) lines.Add((lines.Count == nActiveKey ? "|" : "") + node.bIsWatched + "_" + node.strFullPath);
            try { File.WriteAllLines(Path.Combine(Utils.Utils.portDataPath, "WatchedSrv.txt"), lines); }
            finally { try { VSSettings.mutexRegistryWatcherFiles.ReleaseMutex(); } catch { } }
            VSSettings.evWatchedChanged.Set();
        }

        /// <summary>
        /// Removes the key on line nKey with its log; a log belongs to its key's line, so the logs
        /// of the keys below move up one place with them.
        /// </summary>
        public static void RemoveWatchedKey(List<TreeNode> list, int nKey)
        {
            try { VSSettings.mutexRWreadingLog?.WaitOne(); }
            catch { }
            try
            {
                Utils.Utils.VSDeleteFileSync(GetLogFile(nKey));
                for (int i = nKey + 1; i < list.Count; i++)
                    if (File.Exists(GetLogFile(i))) File.Move(GetLogFile(i), GetLogFile(i - 1));
            }
            finally { try { VSSettings.mutexRWreadingLog?.ReleaseMutex(); } catch { } }
            list.RemoveAt(nKey);
            SaveWatchedKeys(list);
        }

        /// <summary>
        /// Hands the watcher an export to Excel, which it runs in Dlg_Export_Task: the log of the
        /// key on line nKey into the workbook strOutput, or for nKey -1 every key's log into the
        /// folder strOutput.
        /// </summary>
        public static void AddExportTask(int nKey, string strOutput)
        {
            var task = nKey < 0
                ? new ExportTaskData { type = ExportTaskData.ExportTaskType.ETT_MULTIPLE_FILES, strInputFile = Utils.Utils.rwLogsPath, strOutputFile = strOutput }
                : new ExportTaskData { type = ExportTaskData.ExportTaskType.ETT_SINGLE_FILE, strInputFile = GetLogFile(nKey), strOutputFile = strOutput };
            try { VSSettings.mutexRegistryWatcherExportTasks.WaitOne(); }
            catch { }
            try
            {
                var list = Utils.Utils.LoadList<ExportTaskData>(Utils.Utils.strExportTasksFile);
                list.Add(task);
                Utils.Utils.SaveList(Utils.Utils.strExportTasksFile, list);
            }
            finally { try { VSSettings.mutexRegistryWatcherExportTasks.ReleaseMutex(); } catch { } }
            VSSettings.evExportTasksChanged.Set();
        }

        /// <summary>
        /// One node per line of WatchedSrv.txt ("True_HKEY_..." or "False_HKEY_...", a leading "|"
        /// marks the active key); bIsWatched tells whether watching the key is on.
        /// </summary>
        public static List<TreeNode> ReadWatchedKeys()
        {
            var list = new List<TreeNode>();
            string strFile = Path.Combine(Utils.Utils.portDataPath, "WatchedSrv.txt");
            try { VSSettings.mutexRegistryWatcherFiles.WaitOne(); }
            catch { }
            try
            {
                if (File.Exists(strFile))
                    foreach (string strLine in File.ReadAllText(strFile).Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string line = strLine.TrimStart('|');
                        int separator = line.IndexOf('_');
                        list.Add(new TreeNode(false) { strFullPath = line.Substring(separator + 1), bIsWatched = bool.Parse(line.Substring(0, separator)) });
                    }
            }
            finally { try { VSSettings.mutexRegistryWatcherFiles.ReleaseMutex(); } catch { } }
            return list;
        }

        /// <summary>True when node is a watched key, whose changes the watcher logs.</summary>
        public static bool IsNodeWithLog(TreeNode node, List<TreeNode> listWatchedKeys)
        {
            return listWatchedKeys.Exists(n => string.Equals(n.strFullPath, node.strFullPath, StringComparison.OrdinalIgnoreCase));
        }
    }
}
