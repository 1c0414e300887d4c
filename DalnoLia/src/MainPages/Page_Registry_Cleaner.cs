using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using DalnoLia.Utils;
using static DalnoLia.Utils.Utils;

namespace DalnoLia.MainPages
{
    /// <summary>
    /// The registry cleaner page: it scans, lists what the scan found with a checkbox each, and
    /// hosts the commands (clean, scan again, users) below the list.
    /// </summary>
    public class Page_Registry_Cleaner : Page, BasePage
    {
        public RegistryScanner registryScanner = new();
        public DataGrid ctrlGrid = new() { AutoGenerateColumns = false, CanUserAddRows = false };
        public TextBlock txtTotalFound = new() { Margin = new Thickness(8) };
        public Page_Registry_Cleaner_CMDs commandsFrame = new();

        public Page_Registry_Cleaner()
        {
            commandsFrame.pageParent = this;
            var check = new DataGridCheckBoxColumn { Binding = new Binding(nameof(RegistryGridItem.bChecked)) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged } };
            ctrlGrid.Columns.Add(check);
            ctrlGrid.Columns.Add(new DataGridTextColumn { Header = Application.Current.Resources["Type"], Binding = new Binding(nameof(RegistryGridItem.strType)), IsReadOnly = true });
            ctrlGrid.Columns.Add(new DataGridTextColumn { Header = Application.Current.Resources["Name"], Binding = new Binding(nameof(RegistryGridItem.Name)), IsReadOnly = true });
            ctrlGrid.Columns.Add(new DataGridTextColumn { Header = Application.Current.Resources["Value"], Binding = new Binding(nameof(RegistryGridItem.Value)), IsReadOnly = true });
            ctrlGrid.CellEditEnding += (s, e) => Dispatcher.BeginInvoke(new System.Action(ParseCheckedItems));
            var panel = new DockPanel();
            var frame = new Frame { Content = commandsFrame, NavigationUIVisibility = System.Windows.Navigation.NavigationUIVisibility.Hidden };
            DockPanel.SetDock(txtTotalFound, Dock.Top);
            DockPanel.SetDock(frame, Dock.Bottom);
            panel.Children.Add(txtTotalFound);
            panel.Children.Add(frame);
            panel.Children.Add(ctrlGrid);
            Content = panel;
            Loaded += (s, e) => { if (ctrlGrid.ItemsSource == null) btnScanAgain_Click(null, null); };
        }

        /// <summary>Scans the registry on a worker thread and lists the result.</summary>
        public void btnScanAgain_Click(object sender, RoutedEventArgs e)
        {
            txtTotalFound.Text = Application.Current.Resources["Scanning"] + "...";
            commandsFrame.btnClean.IsEnabled = false;
            commandsFrame.bIsNewScan = true;
            new Thread(() =>
            {
                List<RegistryGridItem> found = registryScanner.ScanRegistry();
                Dispatcher.Invoke(() =>
                {
                    var view = new ListCollectionView(found);
                    view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(RegistryGridItem.strType)));
                    ctrlGrid.ItemsSource = view;
                    txtTotalFound.Text = Application.Current.Resources["Found:"] + " " + found.Count;
                    ParseCheckedItems();
                    UpdateGroupCheckboxes();
                });
            }) { IsBackground = true }.Start();
        }

        /// <summary>Clean is possible while at least one listed item is checked.</summary>
        public void ParseCheckedItems()
        {
            commandsFrame.btnClean.IsEnabled = ctrlGrid.Items.OfType<RegistryGridItem>().Any(i => i.bChecked);
        }

        /// <summary>Redraws the rows after the checked items changed.</summary>
        public void UpdateGroupCheckboxes()
        {
            ctrlGrid.Items.Refresh();
        }
    }
}
