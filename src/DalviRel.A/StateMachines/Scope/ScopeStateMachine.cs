/*
 * Models the scope's run lifecycle as a Stateless state machine that starts in Init. Start moves
 * Init or Stopped to Running. From Running, StopDone goes straight to Stopped, while PrepareStop
 * passes through Stopping, which StopDone then ends in Stopped. Every transition raises
 * PropertyChanged for "State", has WPF requery command availability on the UI thread, and logs the
 * source, destination and trigger. The first instance built in a process also writes the machine's
 * graph as a DOT file.
 */
using DalviRel.A.Views;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Windows;
using Stateless.Graph;

namespace DalviRel.A.StateMachines
{
    public class ScopeStateMachine : Stateless.StateMachine<ScopeStates, ScopeStateTriggers>, INotifyPropertyChanged
    {
        /// <summary>
        /// Assigns the value and raises PropertyChanged only when object.Equals reports a change,
        /// or when bForceUpdate is true; the caller's member name becomes the property name.
        /// </summary>
        protected void UpdateProperty<T>(ref T properValue, T newValue, [System.Runtime.CompilerServices.CallerMemberName] string properName = "", bool bForceUpdate = false)
        {
            if (object.Equals(properValue, newValue) && bForceUpdate == false)
                return;
            properValue = newValue;
            OnPropertyChanged(properName);
        }
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

       NLog.Logger logger_ = NLog.LogManager.GetLogger("ScopeStateMachine");
       static bool bGraphSaved_ = false;
        /// <summary>
        /// All Configure calls run here, before any caller can fire a trigger; a trigger not
        /// permitted in the current state is rejected by Stateless.
        /// </summary>
        public ScopeStateMachine():base(ScopeStates.Init)
        {
            //Scope State Machine
            this.Configure(ScopeStates.Init)
               .Permit(ScopeStateTriggers.Start, ScopeStates.Running);
            this.Configure(ScopeStates.Stopped)
               .Permit(ScopeStateTriggers.Start, ScopeStates.Running);
            this.Configure(ScopeStates.Running)
             .Permit(ScopeStateTriggers.StopDone, ScopeStates.Stopped)
             .Permit(ScopeStateTriggers.PrepareStop, ScopeStates.Stopping);
            this.Configure(ScopeStates.Stopping)
                .Permit(ScopeStateTriggers.StopDone, ScopeStates.Stopped);

            this.OnTransitioned(t =>
            {
                OnPropertyChanged("State");
                // Invoke is synchronous, so the thread that fired the trigger waits until the UI
                // thread has run InvalidateRequerySuggested, which makes bound commands
                // re-evaluate CanExecute against the new state.
                Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                    new System.Windows.Threading.DispatcherOperationCallback(delegate
                   {
                       System.Windows.Input.CommandManager.InvalidateRequerySuggested();
                       return null;
                   }), null);
            });

            this.OnTransitioned(t => logger_.Info($"Scope state Machine transitioned from {t.Source} -> {t.Destination} [{t.Trigger}]"));
            string f = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"StateMachines\ScopeStateMachine.dot");
            if (!bGraphSaved_) // the graph is the same for every machine: written once a run
            {
                // The static flag is set before the write is tried, so a failed write is not
                // retried by later instances.
                bGraphSaved_ = true;
                try
                {
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(f));
                    System.IO.File.WriteAllText(f, UmlDotGraph.Format(this.GetInfo()));
                }
                catch (Exception ex) // a folder the user cannot write to: the machine works without its graph
                {
                    logger_.Warn(ex.Message);
                }
            }
        }
    }
}
