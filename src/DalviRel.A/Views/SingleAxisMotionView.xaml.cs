/*
 * User control defined in XAML; the constructor only loads that markup.
 */
using System.Windows.Controls;

namespace DalviRel.A.Views
{
    public partial class SingleAxisMotionView : UserControl, ISingleAxisMotionView
    {
        public SingleAxisMotionView()
        {
            InitializeComponent();
        }
    }
}
