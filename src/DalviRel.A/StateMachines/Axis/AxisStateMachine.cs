using DalviRel.Plugins.Motion.ISingleAxis;
using NLog;
using Stateless;
using Stateless.Graph;
using System;
using System.ComponentModel;
using System.IO;
using System.Reactive.Concurrency;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace DalviRel.A.StateMachines
{
    /// <summary>
    /// Enum to represent all the states for axis
    /// </summary>
    public enum AxisStates
    { 
        Unconnected,
        Disabled,
        Enabled,
        Moving,
        MotionRunning,
        Homing,
        Halted,
        InError
    };
    /// <summary>
    /// Enum to represent all the state transition-triggers for axis
    /// </summary>
    public enum AxisStateTriggers
    {
        /// <summary>
        /// Connect to controller (auto connect if it's on virtual mode)
        /// </summary>
        Connect,
        /// <summary>
        /// Enable the axis of the controller
        /// </summary>
        Enable,
        /// <summary>
        /// Disable the axis of the controller
        /// </summary>
        Disable,
        /// <summary>
        /// Move the axis to the desired position with giving velocity
        /// DisplayName: PTP absolute move/PTP relative move/Absolute move/Realtive move
        /// </summary>
        Move,
        /// <summary>
        /// Execute motion
        /// DisplayName: PVT motion run/PVT Run
        /// </summary>
        MotionRun,
        /// <summary>
        /// Halt home/overall motion action of the axis  
        /// </summary>
        Halt,
        /// <summary>
        /// Make the axis enter the HALT state while it is in normal moving state
        /// </summary>
        Halted,
        /// <summary>
        /// Stop motion
        /// </summary>
        MotionHalt,
        /// <summary>
        /// Find home position
        /// DisplayName: Pursuit home search/Pursuit Origin search/Search home
        /// </summary>
        Home,
        /// <summary>
        /// Move states transition to stable state after executing moving
        /// </summary>
        Stable,
        /// <summary>
        /// Move the axis until it meets the hardware of software limitation 
        /// </summary>
        MoveUntilLmt,
        /// <summary>
        /// Jog the axis to one direction at constant velocity 
        /// </summary>
        JogUntilLmt,
        /// <summary>
        /// Make the axis enter the ERROR state
        /// </summary>
        Error,
        /// <summary>
        /// Make the axis enter the START state from ERROR state
        /// </summary>
        ClearError,
        /// <summary>
        /// Disconnection the controller
        /// </summary>
        Disconnect
    }

    /// <summary>
    /// Stateless machine for one axis, starting Unconnected. Firing a trigger that the current
    /// state neither permits nor ignores throws InvalidOperationException, e.g. Move while
    /// Disabled.
    /// </summary>
    public class AxisStateMachine : StateMachine<AxisStates, AxisStateTriggers>, INotifyPropertyChanged
    {
        #region Private Fields

        private NLog.Logger logger_ = LogManager.GetLogger("AxisStateMachine");
        /// <summary>
        /// Static, so it is shared by all axis machines: only the first one constructed in the
        /// process writes the graph file.
        /// </summary>
        private static bool bGraphSaved_ = false;

        #endregion Private Fields

        #region Public Constructors
        /// <summary>
        /// Raises PropertyChanged only when object.Equals reports a change, unless bForceUpdate is
        /// set; boxed value types compare by value.
        /// </summary>
        protected void UpdateProperty<T>(ref T properValue, T newValue, [CallerMemberName] string properName = "", bool bForceUpdate = false)
        {
            if (object.Equals(properValue, newValue) && !bForceUpdate)
                return;

            properValue = newValue; // set new value  
            OnPropertyChanged(properName); // notificate the specifpied property value is updated
        }

        /// <summary>
        /// To notificate the specified property value is changed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            // raise event for the property which values is changed <- MVVM data binding
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        public AxisStateMachine() : base(AxisStates.Unconnected)
        {
            // Stable is ignored here so that a move ended by Disconnect does not throw when its
            // completion arrives later.
            Configure(AxisStates.Unconnected)
                //auto connect state while in the virtual mode
                .Ignore(AxisStateTriggers.Stable) // the end of a move stopped by a disconnect
                .Permit(AxisStateTriggers.Error, AxisStates.InError)
                .Permit(AxisStateTriggers.Connect, AxisStates.Disabled)
                ;
            // No Move, Home or MotionRun from Disabled: the axis must be Enabled first. Firing
            // Disable again here throws.
            Configure(AxisStates.Disabled)
               // no move command and the input request is ignore
                .Permit(AxisStateTriggers.Enable, AxisStates.Enabled)
                .Permit(AxisStateTriggers.Error, AxisStates.InError)
                .Permit(AxisStateTriggers.Disconnect, AxisStates.Unconnected)
                ;

            // Only Enabled and Halted can start motion. Halt and Stable are not permitted here, so
            // they throw if the axis is idle.
            Configure(AxisStates.Enabled)
                .Permit(AxisStateTriggers.Disable, AxisStates.Disabled)
                .Permit(AxisStateTriggers.Move, AxisStates.Moving)
                .Permit(AxisStateTriggers.MotionRun, AxisStates.MotionRunning)
                .Permit(AxisStateTriggers.Home, AxisStates.Homing)
                .Permit(AxisStateTriggers.Error, AxisStates.InError)
                .Permit(AxisStateTriggers.Disconnect, AxisStates.Unconnected)
                ;

            // A second Move while Moving throws; the move must end with Stable or Halt first.
            // MotionHalt is not permitted here, only Halt.
            Configure(AxisStates.Moving)
                // if completing the operation of moving target, entry to AxisStateTriggers.Stable state and 
                // automatically transit to AxisStates.Enabled
                .Permit(AxisStateTriggers.Stable, AxisStates.Enabled) 
                .Permit(AxisStateTriggers.Halt, AxisStates.Halted)
                .Permit(AxisStateTriggers.Error, AxisStates.InError)
                .Permit(AxisStateTriggers.Disconnect, AxisStates.Unconnected)
                ;

            // A PVT run can only be stopped with MotionHalt; Halt is not permitted in this state
            // and throws.
            Configure(AxisStates.MotionRunning)
                .Permit(AxisStateTriggers.Stable, AxisStates.Enabled)
                .Permit(AxisStateTriggers.MotionHalt, AxisStates.Halted)
                .Permit(AxisStateTriggers.Error, AxisStates.InError)
                .Permit(AxisStateTriggers.Disconnect, AxisStates.Unconnected)
                ;

            Configure(AxisStates.Homing)
                .Permit(AxisStateTriggers.Stable, AxisStates.Enabled)
                .Permit(AxisStateTriggers.Halt, AxisStates.Halted)
                .Permit(AxisStateTriggers.Error, AxisStates.InError)
                .Permit(AxisStateTriggers.Disconnect, AxisStates.Unconnected)
                ;

            // Reentry on Error runs OnTransitioned again with source equal to destination, so
            // State is re-notified and logged for every repeated error. ClearError lands on
            // Disabled, so the axis must be enabled again before it can move.
            Configure(AxisStates.InError)
                .PermitReentry(AxisStateTriggers.Error) // permit the table is handled the event, 
                                                // but the machine will keep the state in original state
                .Ignore(AxisStateTriggers.Stable) // the end of a move that ran into an error
                .Permit(AxisStateTriggers.ClearError, AxisStates.Disabled)
                .Permit(AxisStateTriggers.Disconnect, AxisStates.Unconnected)
                ;

            // Motion can restart straight from Halted without passing through Enabled. Enable is
            // not permitted here; Disable then Enable is the way back to Enabled.
            Configure(AxisStates.Halted)
                .Ignore(AxisStateTriggers.Stable) // the end of a halted move keeps the axis halted
                .Permit(AxisStateTriggers.Move, AxisStates.Moving)
                .Permit(AxisStateTriggers.MotionRun, AxisStates.MotionRunning)
                .Permit(AxisStateTriggers.Home, AxisStates.Homing)
                .Permit(AxisStateTriggers.Error, AxisStates.InError)
                .Permit(AxisStateTriggers.Disable, AxisStates.Disabled)
                .Permit(AxisStateTriggers.Disconnect, AxisStates.Unconnected)
                ;
           
            // Transition completes to ui refresh
            OnTransitioned((t) =>
            {
                // Raised by name because the base class State property does not notify bindings
                // itself.
                this.OnPropertyChanged("State");
                
                // dynamic CanExecute the commands without responsibity of the controls for servoing
                // precondition: all logical-operation-related commands are inherited from the command-interface which is SimpleRelayCommand
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new DispatcherOperationCallback(delegate
                {
                    CommandManager.InvalidateRequerySuggested();
                    return null;
                }), null);
            });

            // Registered after the UI handler, so it runs after the UI refresh for the same
            // transition.
            OnTransitioned(t => logger_.Info($"Axis state Machine transitioned from {t.Source} -> {t.Destination} [{t.Trigger}]"));

            // Resolved against the application base directory, not the current working directory.
            string fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"StateMachines\AxisStateMachine.dot");
            // save the graph topology of the state machine
            if (!bGraphSaved_) // the graph is the same for every machine: written once a run
            {
                // The flag is set before the write, so a failed write is not retried by later
                // instances.
                bGraphSaved_ = true;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(fileName));
                    // GetInfo reflects only the Configure calls above, so this must stay after all
                    // of them.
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
