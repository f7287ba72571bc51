/*
 * Code-behind of a WPF user control whose whole content is defined in XAML.
 */
using System.Windows.Controls;

namespace DalviRel.A.Views
{
    public partial class ControllerAxisCollectionView : UserControl, IControllerAxisCollectionView
    {
        public ControllerAxisCollectionView()
        {
            InitializeComponent();
        }
    }
}
