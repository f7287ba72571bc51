// Stand-in for the Win Application Framework (namespace System.Waf.Applications), which no package registry serves.
// Only what DalviRel calls: IView and WindowViewModel<TView>, written from their callers.
using MYLibrary.Bindings;
using System.ComponentModel;
using System.Windows;

namespace System.Waf.Applications
{
    public interface IView
    {
        object DataContext { get; set; }
    }

    /// <summary>
    /// The view model of a window: it becomes the view's DataContext and hears the window's Loaded and Closing.
    /// </summary>
    public abstract class WindowViewModel<TView> : BindableBase, IDisposable where TView : IView
    {
        protected WindowViewModel(TView view)
        {
            View = view;
            view.DataContext = this;
            if (view is Window window)
            {
                window.Loaded += Window_Loaded;
                window.Closing += Window_Closing;
            }
        }

        public TView View { get; }

        /// <summary>Called when the window has loaded.</summary>
        protected virtual void OnLoaded()
        {
        }

        /// <summary>Called when the window is asked to close; false keeps it open.</summary>
        protected virtual bool OnClosing()
        {
            return true;
        }

        /// <summary>Stops hearing the window.</summary>
        public virtual void Dispose()
        {
            if (View is Window window)
            {
                window.Loaded -= Window_Loaded;
                window.Closing -= Window_Closing;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            OnLoaded();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            e.Cancel = !OnClosing();
        }
    }
}
