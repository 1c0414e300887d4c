using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using DalnoLia.Settings;

namespace DalnoLia.MainPages
{
    /// <summary>
    /// The registry watcher page: it lists the keys that the background watcher (RRCsrv) watches,
    /// as read from WatchedSrv.txt in the data folder.
    /// </summary>
    public class Page_Registry_Watcher : Page, BasePage
    {
        public Page_Registry_Watcher()
        {
            var list = new ListBox { Margin = new Thickness(8), DisplayMemberPath = nameof(TreeNode.strFullPath) };
            Content = list;
            Loaded += (s, e) => list.ItemsSource = ReadWatchedKeys();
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
