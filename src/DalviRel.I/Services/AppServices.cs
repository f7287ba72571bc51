using MYLibrary.Bindings.Commands;
using System;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Windows.Controls;
using System.Windows.Threading;

namespace DalviRel.I.Services.AppServices
{
    /// <summary>Hands out what the container holds.</summary>
    public interface IObjectManagerService
    {
        CompositeDisposable Disposables { get; }

        T Resolve<T>();
    }

    /// <summary>The commands of the program by id.</summary>
    public interface ICommandManagerService
    {
        RelayCommand this[string sID] { get; }

        void AddNewItem(string sID, RelayCommand command);
    }

    /// <summary>The context menus of the trees by id.</summary>
    public interface IContextMenuManagerService
    {
        ContextMenu this[string sID] { get; }

        void AddNewItem(string sID, ContextMenu menu);
    }

    public interface IDispatcherService
    {
        Dispatcher MainWindowDispatcher { get; set; }
    }

    /// <summary>Carries messages (time stamp, source, target, operation, data) from publishers to subscribers.</summary>
    public interface IMessageService
    {
        void Communicate(ulong iTimeStamp, string sSource, string sTarget, string sOperation, object oData);

        /// <summary>Tells subscribers of ObsIdle that the UI thread is idle.</summary>
        void Idle();

        IObservable<Tuple<ulong, string, string, string, object>> Communication { get; }

        IObservable<Unit> ObsIdle { get; }
    }

    /// <summary>The state machines of devices and axes by instance id.</summary>
    public interface IStateMachineManagerService
    {
        /// <summary>The machine kept under the id, or null.</summary>
        object QueryItem(string sID);

        void AddNewItem(string sID, object stateMachine);
    }

    /// <summary>The status of each axis by its id (controller instance id:axis).</summary>
    public interface IAxisStatusManagerService
    {
        /// <summary>The status kept under the id, or null.</summary>
        object QueryItem(string sID);

        void AddNewItem(string sID, object axisStatus);
    }

    public interface ISchedulerService
    {
        /// <summary>Runs work on a thread of its own.</summary>
        IScheduler NewThread { get; }
    }
}
