/*
 * User control with no logic of its own; InitializeComponent loads its XAML.
 */
using System.Windows.Controls;

namespace DalviRel.A.Views
{
    public partial class DeviceConnectionView : UserControl, IDeviceConnectionView
    {
        public DeviceConnectionView()
        {
            InitializeComponent();
        }
    }
}
