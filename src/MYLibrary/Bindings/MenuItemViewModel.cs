using MYLibrary.Localization;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace MYLibrary.Bindings
{
    /// <summary>
    /// One item of a bound menu: the name given is kept raw in MenuItemRawName and shown translated.
    /// </summary>
    public class MenuItemViewModel : BindableBase
    {
        private string _MenuItemName;
        public string MenuItemName
        {
            get { return _MenuItemName; }
            set
            {
                MenuItemRawName = value;
                UpdateProperty(ref _MenuItemName, Multilingual.GetTranslation(value));
            }
        }

        public string MenuItemRawName { get; private set; }

        public ObservableCollection<MenuItemViewModel> MenuItems { get; } = new ObservableCollection<MenuItemViewModel>();

        public ICommand MenuItemClicked { get; set; }
    }
}
