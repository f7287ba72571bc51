/*
 * WPF user control code-behind; its XAML markup supplies everything it shows.
 */
using System.Windows.Controls;

namespace DalviRel.A.Views
{
    public partial class ControllerAxisCollectionMonitorView : UserControl, IControllerAxisCollectionMonitorView
    {
        public ControllerAxisCollectionMonitorView()
        {
            InitializeComponent();
        }
    }
}
