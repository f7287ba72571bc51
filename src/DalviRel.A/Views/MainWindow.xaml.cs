using DalviRel.A.ViewModels;
using DalviRel.I.BaseClasses;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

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
