using NLog;
using Stateless;
using Stateless.Graph;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace DalviRel.A.StateMachines
{
    /// <summary>
    /// Enum to represent all the states for device
    /// </summary>
    public enum DeviceStates
    {
        Init,               //init
        Disconnected,       //disconnected
        Connecting,         //connecting
        Connected,          //connected

    }

    /// <summary>
    /// Enum to represent all the state transition-triggers for device
    /// </summary>
    public enum DeviceStateTriggers
    {
        Connect,          //connect
        ConnectFail,      //connectfail
        EstablishConnection, // establish Connection
        Disconnect,       //disconnect
    }
    /// <summary>
    /// the state machine for device connection
    /// </summary>
    public class DeviceStateMachine : StateMachine<DeviceStates, DeviceStateTriggers>, INotifyPropertyChanged
    {
        #region Private Fields

        private NLog.Logger logger_ = LogManager.GetLogger("DeviceStateMachine");
        /// <summary>
        /// Static, so the graph file is written only by the first device machine constructed in the
        /// process.
        /// </summary>
        private static bool bGraphSaved_ = false;

        #endregion Private Fields

        #region Public Constructors
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged only on an actual change by object.Equals, unless bForceUpdate is
        /// set.
        /// </summary>
        protected void UpdateProperty<T>(ref T properValue, T newValue, [CallerMemberName] string properName = "", bool bForceUpdate = false)
        {
            if (object.Equals(properValue, newValue) && !bForceUpdate)
                return;

            properValue = newValue; // set new value  
            OnPropertyChanged(properName); // notificate the specifpied property value is updated
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            // raise event for the property which values is changed <- MVVM data binding
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        }

        /// <summary>
        /// Init is left on the first Connect and never re-entered; after that the machine cycles
        /// Connecting, Connected and Disconnected. Connect while Connecting or Connected throws,
        /// and Disconnect is permitted only from Connected.
        /// </summary>
        public DeviceStateMachine() : base(DeviceStates.Init)
        {

            Configure(DeviceStates.Init)
                .Permit(DeviceStateTriggers.Connect, DeviceStates.Connecting);

            // A failed attempt goes to Disconnected, not back to Init; from there Connect starts a
            // new attempt.
            Configure(DeviceStates.Connecting)
                .Permit(DeviceStateTriggers.EstablishConnection, DeviceStates.Connected)
                .Permit(DeviceStateTriggers.ConnectFail, DeviceStates.Disconnected);

            Configure(DeviceStates.Connected)
                .Permit(DeviceStateTriggers.Disconnect, DeviceStates.Disconnected);

            Configure(DeviceStates.Disconnected)
                .Permit(DeviceStateTriggers.Connect, DeviceStates.Connecting);

            // Transition completes to ui refresh
            OnTransitioned((t) =>
            {
                this.OnPropertyChanged("State");

                // dynamic CanExecute the commands without responsibity of the controls for servoing
                // precondition: all logical-operation-related commands are inherited from the command-interface which is SimpleRelayCommand
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new DispatcherOperationCallback(delegate
                {
                    CommandManager.InvalidateRequerySuggested();
                    return null;
                }), null);
            });

            OnTransitioned(t => logger_.Info($"DeviceTree state Machine transitioned from {t.Source} -> {t.Destination} [{t.Trigger}]"));

            string fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"StateMachines\DeviceStateMachine.dot");
            // save the graph topology of the state machine
            if (!bGraphSaved_) // the graph is the same for every machine: written once a run
            {
                // Set before writing, so a failed write is not retried.
                bGraphSaved_ = true;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(fileName));
                    // Must come after every Configure call, because GetInfo only sees transitions
                    // configured so far.
                    File.WriteAllText(fileName, UmlDotGraph.Format(this.GetInfo()));
                }
                catch (Exception ex) // a folder the user cannot write to: the machine works without its graph
                {
                    logger_.Warn(ex.Message);
                }
            }
        }
        
        #endregion Public Constructors
    }
}
