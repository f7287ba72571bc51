using DalviRel.A.ViewModels;
using DalviRel.I.BaseClasses;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace DalviRel.A.Views
{
    public partial class MainWindow : Window, IMainWindow
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private MainWindowViewModel ViewModel => (MainWindowViewModel)DataContext;

        private void SysTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            ViewModel.SelectedSysDevConfig = e.NewValue as VisualTreeNode;
        }

        private TreeViewItem sysTreeSelectedItem_;

        private void SysTreeItem_Selected(object sender, RoutedEventArgs e)
        {
            sysTreeSelectedItem_ = (TreeViewItem)e.OriginalSource;
        }

        /// <summary>
        /// The view model may drop or move its selection by itself, so a click on a node of the system tree hands it over
        /// also when the tree highlights it already, and a click beside the nodes clears the selection.
        /// </summary>
        private void SysTree_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            var element = e.OriginalSource as DependencyObject;
            while (element != null && element != sender && !(element is TreeViewItem) && !(element is ScrollBar))
                element = element is Visual ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
            if (element is TreeViewItem item)
            {
                if (item.IsSelected)
                    ViewModel.SelectedSysDevConfig = item.DataContext as VisualTreeNode;
                else
                    item.IsSelected = true; // SysTree_SelectedItemChanged hands it over
            }
            else if (element == sender) // not a click in a node's context menu, whose route also passes here
            {
                if (sysTreeSelectedItem_ != null)
                    sysTreeSelectedItem_.IsSelected = false;
                ViewModel.SelectedSysDevConfig = null;
            }
        }

        private void DevConfigTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            ViewModel.SelectedDevConfig = e.NewValue as VisualTreeNode;
        }

        private void DevMotionTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            ViewModel.SelectedDevMotion = e.NewValue as VisualTreeNode;
        }

        private void DevMonitorTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            ViewModel.SelectedDevMonitor = e.NewValue as VisualTreeNode;
        }

        /// <summary>A right click selects the node whose context menu it opens.</summary>
        private void TreeViewItem_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            ((TreeViewItem)sender).IsSelected = true;
            e.Handled = true;
        }
    }
}
