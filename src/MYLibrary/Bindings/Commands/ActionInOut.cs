using Stateless;
using System;

namespace MYLibrary.Bindings.Commands
{
    /// <summary>
    /// Passed from the execute part of a state-machine command to its exit part.
    /// </summary>
    public class ActionInOut
    {
        /// <summary>Whether the command fires its trigger after the execute part.</summary>
        public bool GoToNextState { get; set; } = true;

        public object ObjectTransferPrePost { get; set; }
    }

    public static class StateMachineCommandExtensions
    {
        /// <summary>
        /// A command that can execute while the machine can fire the trigger: it runs executeCommand,
        /// fires the trigger unless executeCommand cleared GoToNextState, then runs exitCommand with the same ActionInOut.
        /// </summary>
        public static RelayCommand CreateCommand<TState, TTrigger>(this StateMachine<TState, TTrigger> stateMachine, TTrigger trigger,
            Action<ActionInOut> executeCommand, Action<ActionInOut> exitCommand = null)
        {
            return new RelayCommand(o =>
            {
                var inOut = new ActionInOut();
                executeCommand?.Invoke(inOut);
                if (inOut.GoToNextState)
                    stateMachine.Fire(trigger);
                exitCommand?.Invoke(inOut);
            }, o => stateMachine.CanFire(trigger));
        }
    }
}
