using DalviRel.I.Services.AppServices;
using NLog;
using System.Reactive.Concurrency;
using System.Windows;
using System.Windows.Threading;

namespace DalviRel.A.Services
{
    /// <summary>
    /// These static methods are used to access the dispatcher of the main  windows thread. 
    /// This makes it possible to access properties that usually can only be accessed by the main window thread.
    /// ...and prevents cross-thread-access of controls or objects created by the main thread.
    /// <remarks>
    /// Keep the reference in the UI thread
    /// </remarks>
    /// </summary>
    internal class DispatcherService: IDispatcherService
    {
        /// <summary>
        /// Present the WPF thread Dispatcher to access
        /// </summary>
        public Dispatcher MainWindowDispatcher { get; set; }
        /// <summary>
        /// Nothing is set here: MainWindowDispatcher stays null until a caller assigns it, so
        /// readers before that point get null.
        /// </summary>
        public DispatcherService()
        {

        }
    }
}
