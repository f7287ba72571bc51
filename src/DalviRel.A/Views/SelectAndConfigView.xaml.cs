/*
 * OK only closes the dialog without setting DialogResult, so ShowDialog returns false whether or
 * not OK was pressed.
 */
using System.Windows;

namespace DalviRel.A.Views
{
    public partial class SelectAndConfigView : Window, ISelectAndConfigView
    {
        public SelectAndConfigView()
        {
            InitializeComponent();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
