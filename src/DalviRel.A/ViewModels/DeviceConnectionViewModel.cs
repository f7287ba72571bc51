/*
 * Wraps one device in connect and disconnect commands, driven by a device state machine shared
 * through the state-machine manager under the device's instance ID. Connecting runs on a
 * thread-pool task. It fires Connect, connects the device, runs the optional after-connect action
 * and fires EstablishConnection. On any exception it disconnects if needed and fires ConnectFail.
 * Disconnecting runs the optional before-disconnect action and then disconnects; the state moves
 * on only if neither throws.
 */
using DalviRel.A.StateMachines;
using DalviRel.A.Views;
using DalviRel.I.Services;
using DalviRel.I.Services.AppServices;
using DalviRel.I.Services.DomainServices;
using DalviRel.Interfaces;
using MYLibrary.Bindings;
using MYLibrary.Bindings.Commands;
using MYLibrary.Extensions;
using NLog;
using System;
using System.Threading.Tasks;

namespace DalviRel.A.ViewModels
{
    public class DeviceConnectionViewModel : BindableBase
    {
        IDevice device_;

        Logger logger_;

        IObjectManagerService objectManagerService_;

        public DeviceConnectionViewModel(IDevice device, IObjectManagerService objectManagerService, 
            Action actionExtraAfterConnect, Action actionExtraBeforeDisconnect)
        {
            device_ = device;
            objectManagerService_ = objectManagerService;

            var stateMachineManager = objectManagerService_.Resolve<IStateMachineManagerService>();
            // Get-or-create, so every view model for the same instance ID shares one state machine
            // and its current state.
            if (stateMachineManager.QueryItem(device_.InstanceID) == null)
                stateMachineManager.AddNewItem(device_.InstanceID, new DeviceStateMachine());
            StateMachine = stateMachineManager.QueryItem(device_.InstanceID) as DeviceStateMachine;

            logger_ = LogManager.GetLogger(device_.Description);

            ConnectCommand = StateMachine.CreateCommand(DeviceStateTriggers.Connect, async (o) =>
            {
                // The handler fires the triggers itself, since the outcome is known only after the
                // work on the task is done.
                o.GoToNextState = false;
                await Task.Run(() =>
                {
                    StateMachine.Fire(DeviceStateTriggers.Connect);
                    try
                    {
                        device_.Connect();

                        if (actionExtraAfterConnect != null)
                            actionExtraAfterConnect();

                        StateMachine.Fire(DeviceStateTriggers.EstablishConnection);
                    }
                    catch (Exception ex)
                    {
                        logger_.Error(ex.ToString());
                        if (device_.Connected) // the extra action failed: a failed connection leaves no device connected
                            device_.Disconnect();
                        StateMachine.Fire(DeviceStateTriggers.ConnectFail);
                    }
                });
            });
            DisconnectCommand = StateMachine.CreateCommand(DeviceStateTriggers.Disconnect, (o) =>
            {
                Exception ex = null;
                try
                {
                    // If this action throws, Disconnect is skipped; GoToNextState is then false,
                    // so the state stays as it was.
                    if (actionExtraBeforeDisconnect != null)
                        actionExtraBeforeDisconnect();
                    device_.Disconnect();
                }
                catch (Exception e)
                {
                    logger_.Error(e);
                    ex = e;
                }
                o.GoToNextState = ex == null;
            });
        }

        public DeviceStateMachine StateMachine { get; set; }

        public RelayCommand ConnectCommand { get; set; }

        public RelayCommand DisconnectCommand { get; set; }
    }
}
