/*
 * WPF window whose content comes entirely from its XAML, loaded at construction.
 */
using System.Windows;

namespace DalviRel.A.Views
{
    public partial class ScopeWindow : Window, IScopeWindow
    {
        public ScopeWindow()
        {
            InitializeComponent();
        }
    }
}
