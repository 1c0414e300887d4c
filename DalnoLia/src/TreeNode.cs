/*
 * Models one registry key as a lazily filled, bindable tree node and provides helpers to walk a
 * WPF TreeView bound to such nodes. A node starts with one empty placeholder child so the tree
 * shows it as expandable. Setting IsExpanded raises OnPropertyChanged, which calls Load to replace
 * the placeholder with real subkey nodes. Each new node gets its paths, its log flag from the
 * watcher's key list, and a backup permission inherited from its parent. SearchForPathAndSelect
 * walks a backslash-separated path by expanding nodes level by level, then uses GetTreeViewItem to
 * locate the matching container so it can be scrolled to, focused and selected.
 */
using Microsoft.Win32;
using DalnoLia.MainPages;
using DalnoLia.Styles;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace DalnoLia
{
    [Serializable]
    [System.Runtime.Serialization.DataContract(IsReference = true)]
    public class TreeNode : INotifyPropertyChanged
    {
        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        public string Name { get; set; }
        /// <summary>
        /// True once Children holds real subkey nodes; Load returns at once when it is set, so
        /// subkeys are read at most once per node.
        /// </summary>
        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        public bool bIsLoaded;
        /// <summary>
        /// Path below the registry root, joined with backslashes; empty for the root node itself,
        /// which makes Load enumerate regRoot directly.
        /// </summary>
        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        public string strKeyPath = "";
        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        public string strRootName = "";
        /// <summary>
        /// Live registry handle shared by every node under one root; it has no DataMember, so the
        /// contract serializer skips it and it is null after deserialization.
        /// </summary>
        [NonSerialized]
        public Microsoft.Win32.RegistryKey regRoot = null;

        /// <summary>
        /// Root name plus key path, for example "HKEY_CURRENT_USER" and "Software\X" give
        /// "HKEY_CURRENT_USER\Software\X"; GetTreeViewItem and SearchForPathAndSelect match against
        /// this string.
        /// </summary>
        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        public string strFullPath { get; set; }

        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        public List<TreeNode> Children { get; set; }

        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        public virtual TreeNode Parent { get; set; }

        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        public string strImage { get; set; }

        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        private string _strImageWatched = "";

        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        public string strImageWatched
        {
            get
            {
                return _strImageWatched;
            }
            set
            {
                if (value != _strImageWatched)
                {
                    _strImageWatched = value;
                    OnPropertyChanged("strImageWatched");
                }
            }
        }

        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        private bool _bIsWatched;

        public bool bIsWatched
        {
            get
            {
                return _bIsWatched;
            }
            set
            {
                if (value != _bIsWatched)
                {
                    _bIsWatched = value;
                    OnPropertyChanged("bIsWatched");
                }
            }
        }

        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        private bool _bIsWithLog;

        public bool bIsWithLog
        {
            get
            {
                return _bIsWithLog;
            }
            set
            {
                if (value != _bIsWithLog)
                {
                    _bIsWithLog = value;
                    OnPropertyChanged("bIsWithLog");
                }
            }
        }

        /// <summary>
        /// Defaults to true; Load copies it from parent to child, so once a key is blocked its
        /// whole subtree stays blocked.
        /// </summary>
        public Boolean bCanCreatePartialBackup { get; set; } = true;

        /// <summary>
        /// With bCreateEmptyChild true the node gets one placeholder child so the tree draws an
        /// expander; with false it has no children and counts as already loaded, so Load never
        /// touches it.
        /// </summary>
        public TreeNode(bool bCreateEmptyChild = true)
        {
            bIsWatched = false;
            strImage = "pack://application:,,,/Res/folder.png";
            Children = new List<TreeNode>();
            if (bCreateEmptyChild)
            {
                var itemEmptyNode = new TreeNode(false);
                itemEmptyNode.Name = "";
                Children.Add(itemEmptyNode);
            }
            else
            {
                bIsLoaded = true;
            }
        }

        /// <summary>
        /// Replaces the placeholder with one node per subkey; it is normally reached through
        /// OnPropertyChanged when IsExpanded first becomes true.
        /// </summary>
        public void Load()
        {
            if (bIsLoaded)
            {
                return;
            }

            Mouse.OverrideCursor = Cursors.Wait;

            // Drops the placeholder created by the constructor, which is always at index 0.
            if (Children.Count > 0)
            {
                Children.RemoveAt(0);
            }

            // Read once per Load and reused for every child when deciding its log flag.
            List<TreeNode> listWatchedKeys = Page_Registry_Watcher.ReadWatchedKeys();
            // Set before enumeration so a reentrant call during the loop returns at once instead
            // of loading twice.
            bIsLoaded = true;
            RegistryKey regKey;
            if (strKeyPath != null && strKeyPath.Length > 0)
            {
                regKey = Utils.Utils.VSOpenKey(regRoot, strKeyPath, false, true);
            }
            else
            {
                regKey = regRoot;
            }

            foreach (string strName in Utils.Utils.VSGetSubKeyNames(regKey))
            {
                bool bExpandableKey = false;
                // A subkey that cannot be opened or counted still becomes a node, but without a
                // placeholder, so it shows as a leaf.
                try
                {
                    RegistryKey regSubKey = Utils.Utils.VSOpenKey(regKey, strName, false, true);
                    if (regSubKey != null && regSubKey.SubKeyCount > 0)
                    {
                        bExpandableKey = true;
                    }
                    regSubKey?.Close();
                }
                catch (Exception)
                {
                }

                var item = new TreeNode(bExpandableKey);
                item.Name = strName;
                item.regRoot = regRoot;
                item.Parent = this;
                item.strRootName = regRoot.Name;

                if (strKeyPath != null && strKeyPath.Length > 0)
                {
                    // For example strKeyPath "Software" and strName "X" give "Software\X", and
                    // with root "HKEY_CURRENT_USER" the full path "HKEY_CURRENT_USER\Software\X".
                    item.strKeyPath = strKeyPath + "\\" + strName;
                    item.strFullPath = item.strRootName + "\\" + item.strKeyPath;
                }
                else
                {
                    item.strKeyPath = strName;
                    item.strFullPath = item.strRootName + "\\" + item.strKeyPath;
                }

                item.bIsWithLog = Page_Registry_Watcher.IsNodeWithLog(item, listWatchedKeys);
                item.bCanCreatePartialBackup = this.bCanCreatePartialBackup;
                // Splitting into exactly two parts means a direct child of HKEY_LOCAL_MACHINE,
                // such as "HKEY_LOCAL_MACHINE\HARDWARE"; every such child except SOFTWARE and
                // SYSTEM loses partial backup, and deeper keys keep what they inherit.
                if (bCanCreatePartialBackup && item.strRootName.CompareTo("HKEY_LOCAL_MACHINE") == 0
                        && item.strFullPath.Split('\\').Length == 2 && strName.CompareTo("SOFTWARE") != 0 && strName.CompareTo("SYSTEM") != 0)
                {
                    item.bCanCreatePartialBackup = false;
                }

                Children.Add(item);
            }
            // Only a key opened above is closed; the root key stays open.
            if (regKey != regRoot)
                regKey?.Close();

            Mouse.OverrideCursor = null;
        }

        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        private bool _isSelected;

        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                if (value != _isSelected)
                {
                    _isSelected = value;
                    OnPropertyChanged("IsSelected");
                }
            }
        }

        [System.Runtime.Serialization.DataMember(IsRequired = false)]
        private bool _isExpanded;

        public bool IsExpanded
        {
            get
            {
                return _isExpanded;
            }
            set
            {
                if (value != _isExpanded)
                {
                    _isExpanded = value;
                    OnPropertyChanged("IsExpanded");
                }
                // Runs even when the value did not change, so expanding any node also expands each
                // ancestor up to the root.
                if (_isExpanded && Parent != null)
                {
                    Parent.IsExpanded = true;
                }
            }
        }

        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Load runs before listeners are notified, so a bound TreeViewItem reacting to IsExpanded
        /// already sees the real children.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Load children if the node expands
            if (propertyName.CompareTo("IsExpanded") == 0 && !bIsLoaded)
            {
                Load();
            }

            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        // Find the TreeViewItem related to the underlined object and strPath
        public static TreeViewItem GetTreeViewItem(ItemsControl container, object item, string strPath)
        {
            // Depth-first search that returns the container whose DataContext is item, pruning
            // branches that cannot hold it.
            if (container != null)
            {
                if (container.DataContext == item)
                {
                    return container as TreeViewItem;
                }

                // Quit if the TreeViewItem has been collapsed
                if (container is TreeViewItem treeViewItem)
                {
                    // At this step, TreeNode has only one element to "make it appear expandable"
                    if (!treeViewItem.IsExpanded)
                    {
                        return null;
                    }

                    var treeNode = treeViewItem.DataContext as TreeNode;
                    if (treeNode != null)
                    {
                        // When IsExpanded == true, we call Load which updates the Children
                        if (!treeNode.bIsLoaded)
                        {
                            return null;
                        }
                        // Cannot find the Item in the current TreeNode
                        if ((treeNode.regRoot != null) && (treeNode.strFullPath != null) && !strPath.Contains(treeNode.strFullPath))
                        {
                            return null;
                        }
                    }
                }

                // Forces the template to be built so its ItemsPresenter exists before the search
                // below.
                container.ApplyTemplate();
                ItemsPresenter itemsPresenter = (ItemsPresenter)container.Template.FindName("ItemsHost", container);
                if (itemsPresenter != null)
                {
                    itemsPresenter.ApplyTemplate();
                }
                else
                {
                    // The Tree template has not named the ItemsPresenter, 
                    // so walk the descendents and find the child.
                    itemsPresenter = FindVisualChild<ItemsPresenter>(container);
                    if (itemsPresenter == null)
                    {
                        // Forcing a layout pass generates the visual tree when the first search
                        // found no presenter.
                        container.UpdateLayout();

                        itemsPresenter = FindVisualChild<ItemsPresenter>(container);
                    }
                }

                Panel itemsHostPanel = (Panel)VisualTreeHelper.GetChild(itemsPresenter, 0);
                UIElementCollection children = itemsHostPanel.Children;
                MyVirtualizingStackPanel virtualizingPanel = itemsHostPanel as MyVirtualizingStackPanel;

                // For each element in itemsHostPanel, bring it into view and search it
                for (int i = 0, count = container.Items.Count; i < count; i++)
                {
                    TreeViewItem subContainer;
                    if (virtualizingPanel != null)
                    {
                        // Bring the item into view so that its container is generated
                        virtualizingPanel.BringIntoView(i);
                        subContainer = (TreeViewItem)container.ItemContainerGenerator.ContainerFromIndex(i);
                    }
                    else
                    {
                        subContainer = (TreeViewItem)container.ItemContainerGenerator.ContainerFromIndex(i);
                        // Bring the item into view to maintain the virtualization.
                        if (subContainer != null)
                        {
                            subContainer.BringIntoView();
                        }
                    }

                    if (subContainer != null)
                    {
                        // Search the next level for the object.
                        TreeViewItem resultContainer = GetTreeViewItem(subContainer, item, strPath);
                        if (resultContainer != null)
                        {
                            return resultContainer;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Expands the nodes along strPath, selects the deepest match and returns it; with a
        /// TreeView given it also scrolls to, focuses and selects the matching item.
        /// </summary>
        public static TreeNode SearchForPathAndSelect(TreeView ctrlTree, TreeNode root, string strPath, List<TreeNode> listTreeNodes)
        {
            if (ctrlTree != null)
            {
                Mouse.SetCursor(Cursors.Wait);
            }

            if (ctrlTree != null)
            {
                // The source is detached while nodes expand and collapse, then reattached once the
                // walk ends, so the tree sees the final state in one go.
                ctrlTree.ItemsSource = null;
            }

            string[] pathLevels = strPath.Split('\\');
            root.IsExpanded = true;
            var curNode = root;

            // Level 0 is the root name, so matching starts at 1; for
            // "HKEY_CURRENT_USER\Software\X" the walk matches "Software" and then "X", ignoring
            // case.
            for (int nCurLevel = 1; nCurLevel < pathLevels.Length; nCurLevel++)
            {
                foreach (TreeNode item in curNode.Children)
                {
                    if (item.Name.ToLower().CompareTo(pathLevels[nCurLevel].ToLower()) == 0)
                    {
                        // Expanding the match triggers Load, so its Children are filled before the
                        // next level is searched; non-matching siblings are collapsed.
                        item.IsExpanded = true;
                        curNode = item;
                    }
                    else
                    {
                        item.IsExpanded = false;
                    }
                }
            }

            // When a segment has no match, curNode stays at the last matched node and later
            // segments are sought among its children, so the deepest node found is what gets
            // selected.
            curNode.IsSelected = true;
            if (ctrlTree != null)
            {
                ctrlTree.ItemsSource = listTreeNodes;
                // Searches from the TreeView itself, using the node's own full path to prune
                // branches.
                TreeViewItem foundItem = GetTreeViewItem(ctrlTree, curNode, curNode.strFullPath);

                // Display the found item in tree view
                if (foundItem != null)
                {
                    foundItem.BringIntoView();
                    foundItem.Focus();
                    foundItem.IsSelected = true;
                }
            }

            if (ctrlTree != null)
            {
                Mouse.SetCursor(Cursors.Arrow);
            }

            return curNode;
        }

        /// <summary>
        /// Depth-first pre-order search that checks each child before descending into it, returning
        /// the first visual of type T or null.
        /// </summary>
        public static T FindVisualChild<T>(Visual visual) where T : Visual
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(visual); i++)
            {
                Visual child = (Visual)VisualTreeHelper.GetChild(visual, i);

                if (child != null)
                {
                    T correctlyTyped = child as T;
                    if (correctlyTyped != null)
                    {
                        return correctlyTyped;
                    }

                    T descendent = FindVisualChild<T>(child);
                    if (descendent != null)
                    {
                        return descendent;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Recurses only into children that were expanded, so descendants under an already
        /// collapsed node keep their IsExpanded value.
        /// </summary>
        public static void CollapseAllTreeviewItems(TreeNode root)
        {
            root.IsExpanded = false;

            foreach (TreeNode treeNode in root.Children)
            {
                if (treeNode.IsExpanded)
                {
                    treeNode.IsExpanded = false;
                    if (treeNode.Children != null && treeNode.Children.Count > 0)
                    {
                        CollapseAllTreeviewItems(treeNode);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Chooses a boolean for each TreeViewItem from the node's load state and its place among its
    /// siblings; ConvertBack always gives false.
    /// </summary>
    public sealed class TreeViewLineConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            TreeViewItem item = (TreeViewItem)value;
            ItemsControl parent = ItemsControl.ItemsControlFromItemContainer(item);
            TreeNode node = (TreeNode)item.DataContext;
            // Leaf nodes and placeholders count as loaded here, while nodes still waiting on Load
            // fall through to the last-item test below.
            if (node != null && node.bIsLoaded && node.Children != null)
            {
                if (node.Parent != null && node.Parent.Children.Count == 1)
                {
                    // When we have only one subkey, we do not display any line to start a new level
                    return true;
                }
                else if (node.regRoot == null)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            // True only for the last item of its parent, for example index 2 when the parent holds
            // 3 items.
            return parent.ItemContainerGenerator.IndexFromContainer(item) == parent.Items.Count - 1;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return false;
        }
    }
}
