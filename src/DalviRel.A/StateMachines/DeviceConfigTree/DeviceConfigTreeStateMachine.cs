using NLog;
using Stateless;
using Stateless.Graph;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using System.Windows;
using System.Windows.Threading;

namespace DalviRel.A.StateMachines
{
    /// <summary>
    /// Enum to represent all the states for DeviceConfigTree mode
    /// </summary>
    public enum DeviceConfigTreeStates
    {
        Empty,               //the start state
        InDevConfMode,       //inspection mode
        InDevMotionMode,     //config mode
        InSysConfMode,       //config mode
        SelectedNone,        //Select none for exclusive operation of temporary data
        SelectedController,  //select controller for exclusive operation of temporary data
        SelectedDriver,      //select driver for exclusive operation of temporary data
        Filling              //fill in the parameter and state for multi cascaded entity
    }

    /// <summary>
    /// Enum to represent all the state transition-triggers for DeviceConfigTree mode
    /// </summary>
    public enum DeviceConfigTreeStateTriggers
    {
        SwitchToSysConfMode,      //the operation mode switch to system config mode
        SwitchToDevConfMode,      //the operation mode switch to device mode
        SwitchToDevMotionMode,    // the operation mode switch to device motion mode
        AddNewController,         //add new cntroller for exclusive operation mode
        SelectController,         //selectController is used for the operation target 
        AddNewDriver,             //add new driver for exclusive operation mode
        SelectDriver,             //select driver is used for the operation target 
        SelectNone,               //select none meade the tree view no nearly device element for operation
        RemoveDevice              //removeDevice is to removle the device entity in system tree
    }
    /// <summary>
    /// the state machine for DeviceConfigTree  
    /// </summary>
    public class DeviceConfigTreeStateMachine : StateMachine<DeviceConfigTreeStates, DeviceConfigTreeStateTriggers>, INotifyPropertyChanged
    {
        #region Private Fields

        private NLog.Logger logger_ = LogManager.GetLogger("DeviceConfigTreeStateMachine");
        /// <summary>
        /// Static, so the graph file is written by the first tree machine constructed in the
        /// process only.
        /// </summary>
        private static bool bGraphSaved_ = false;

        #endregion Private Fields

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
        /// Starts in Empty and never returns there: a mode must be chosen before any selection
        /// trigger, and firing a selection trigger in Empty throws InvalidOperationException.
        /// </summary>
        public DeviceConfigTreeStateMachine() : base(DeviceConfigTreeStates.Empty)
        {
            Configure(DeviceConfigTreeStates.Empty)
                .Permit(DeviceConfigTreeStateTriggers.SwitchToSysConfMode, DeviceConfigTreeStates.InSysConfMode)
                .Permit(DeviceConfigTreeStateTriggers.SwitchToDevConfMode, DeviceConfigTreeStates.InDevConfMode)
                .Permit(DeviceConfigTreeStateTriggers.SwitchToDevMotionMode, DeviceConfigTreeStates.InDevMotionMode);

            // Adding and selecting controllers or drivers is possible only from InSysConfMode and
            // the Selected states below. SwitchToSysConfMode is not permitted here or in those
            // Selected states, so a second switch to system config mode throws.
            Configure(DeviceConfigTreeStates.InSysConfMode) // enable the tree element operation mode for adding or deleting
                .Permit(DeviceConfigTreeStateTriggers.SelectNone, DeviceConfigTreeStates.SelectedNone)
                .Permit(DeviceConfigTreeStateTriggers.AddNewController, DeviceConfigTreeStates.SelectedController)
                .Permit(DeviceConfigTreeStateTriggers.SelectController, DeviceConfigTreeStates.SelectedController)
                .Permit(DeviceConfigTreeStateTriggers.AddNewDriver, DeviceConfigTreeStates.SelectedDriver)
                .Permit(DeviceConfigTreeStateTriggers.SelectDriver, DeviceConfigTreeStates.SelectedDriver)
                .Permit(DeviceConfigTreeStateTriggers.SwitchToDevConfMode, DeviceConfigTreeStates.InDevConfMode)
                .Permit(DeviceConfigTreeStateTriggers.SwitchToDevMotionMode, DeviceConfigTreeStates.InDevMotionMode);

            // Reentry keeps a repeated SelectNone from throwing, and it still notifies State and
            // requeries commands. RemoveDevice is not permitted here, so removing with nothing
            // selected throws.
            Configure(DeviceConfigTreeStates.SelectedNone) // no exclusive operation of temporary data and the exit of the system tree
                .PermitReentry(DeviceConfigTreeStateTriggers.SelectNone)
                .Permit(DeviceConfigTreeStateTriggers.AddNewController, DeviceConfigTreeStates.SelectedController)
                .Permit(DeviceConfigTreeStateTriggers.SelectController, DeviceConfigTreeStates.SelectedController)
                .Permit(DeviceConfigTreeStateTriggers.AddNewDriver, DeviceConfigTreeStates.SelectedDriver)
                .Permit(DeviceConfigTreeStateTriggers.SelectDriver, DeviceConfigTreeStates.SelectedDriver)
                .Permit(DeviceConfigTreeStateTriggers.SwitchToDevConfMode, DeviceConfigTreeStates.InDevConfMode)
                .Permit(DeviceConfigTreeStateTriggers.SwitchToDevMotionMode, DeviceConfigTreeStates.InDevMotionMode);

            // AddNewController and AddNewDriver are not permitted once something is selected;
            // SelectNone must be fired first. RemoveDevice falls back to SelectedNone.
            Configure(DeviceConfigTreeStates.SelectedController)
                .PermitReentry(DeviceConfigTreeStateTriggers.SelectController)
                .Permit(DeviceConfigTreeStateTriggers.SelectDriver, DeviceConfigTreeStates.SelectedDriver)
                .Permit(DeviceConfigTreeStateTriggers.SelectNone, DeviceConfigTreeStates.SelectedNone)
                .Permit(DeviceConfigTreeStateTriggers.RemoveDevice, DeviceConfigTreeStates.SelectedNone)
                .Permit(DeviceConfigTreeStateTriggers.SwitchToDevConfMode, DeviceConfigTreeStates.InDevConfMode)
                .Permit(DeviceConfigTreeStateTriggers.SwitchToDevMotionMode, DeviceConfigTreeStates.InDevMotionMode);

            // Same rules as SelectedController: reentry on SelectDriver, no Add triggers, and
            // RemoveDevice returns to SelectedNone.
            Configure(DeviceConfigTreeStates.SelectedDriver)
                .PermitReentry(DeviceConfigTreeStateTriggers.SelectDriver)
                .Permit(DeviceConfigTreeStateTriggers.SelectController, DeviceConfigTreeStates.SelectedController)
                .Permit(DeviceConfigTreeStateTriggers.SelectNone, DeviceConfigTreeStates.SelectedNone)
                .Permit(DeviceConfigTreeStateTriggers.RemoveDevice, DeviceConfigTreeStates.SelectedNone)
                .Permit(DeviceConfigTreeStateTriggers.SwitchToDevConfMode, DeviceConfigTreeStates.InDevConfMode)
                .Permit(DeviceConfigTreeStateTriggers.SwitchToDevMotionMode, DeviceConfigTreeStates.InDevMotionMode);

            // These modes accept only mode switches; every tree selection or edit trigger throws
            // here. Reentry lets the current mode be switched to again without an exception.
            Configure(DeviceConfigTreeStates.InDevConfMode)
                .PermitReentry(DeviceConfigTreeStateTriggers.SwitchToDevConfMode)
                .Permit(DeviceConfigTreeStateTriggers.SwitchToSysConfMode, DeviceConfigTreeStates.InSysConfMode)
                .Permit(DeviceConfigTreeStateTriggers.SwitchToDevMotionMode, DeviceConfigTreeStates.InDevMotionMode);

            // Like InDevConfMode: only mode switches are accepted, and reentry on its own mode is
            // allowed.
            Configure(DeviceConfigTreeStates.InDevMotionMode)
                .PermitReentry(DeviceConfigTreeStateTriggers.SwitchToDevMotionMode)
                .Permit(DeviceConfigTreeStateTriggers.SwitchToSysConfMode, DeviceConfigTreeStates.InSysConfMode)
                .Permit(DeviceConfigTreeStateTriggers.SwitchToDevConfMode, DeviceConfigTreeStates.InDevConfMode);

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

            // Runs after the UI handler because it was registered second.
            OnTransitioned(t => logger_.Info($"DeviceTree state Machine transitioned from {t.Source} -> {t.Destination} [{t.Trigger}]"));

            string fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"StateMachines\DeviceConfigTreeStateMachine.dot");
            // save the graph topology of the state machine
            if (!bGraphSaved_) // the graph is the same for every machine: written once a run
            {
                // Set before writing, so a failed write is not retried by later instances.
                bGraphSaved_ = true;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(fileName));
                    // Must stay after every Configure call, because GetInfo only describes
                    // transitions configured so far.
                    File.WriteAllText(fileName, UmlDotGraph.Format(this.GetInfo()));
                }
                catch (Exception ex) // a folder the user cannot write to: the machine works without its graph
                {
                    logger_.Warn(ex.Message);
                }
            }
        }
    }
}
