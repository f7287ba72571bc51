/*
 * Keeps a list of per-axis controller objects for one servo controller, plus a background thread
 * that polls every axis while the controller is connected. RefreshAxisesList stops the poller and
 * rebuilds the list from the controller's axis count, taking status and state-machine objects from
 * shared managers or creating them. It then restarts the poller and recreates the scope and
 * single-axis motion view models. The poller writes readings into each axis status under the
 * controller lock, and fires the error trigger when an axis reports a condition error.
 * AbortMonitor must run before the list changes, because the poller enumerates it.
 */
using DalviRel.A.StateMachines;
using DalviRel.A.Views;
using DalviRel.I.Services.AppServices;
using DalviRel.I.Services.DomainServices;
using DalviRel.Servo;
using MYLibrary.Bindings;
using MYLibrary.Extensions;
using NLog;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;

namespace DalviRel.A.ViewModels
{
    public class AxisControllerCollectionViewModel : BindableBase
    {
        IServoController controller_;

        IObjectManagerService objectManagerService_;

        Thread tMonitorAxis_;

        Logger logger_;

        public AxisControllerCollectionViewModel(IServoController controller, IObjectManagerService objectManagerService)
        {
            controller_ = controller;
            objectManagerService_ = objectManagerService;

            logger_ = LogManager.GetLogger(controller_.Description);
            // Starts unsignalled; the poller sets it when it starts and resets it when it leaves,
            // so it tells whether a monitor thread is running.
            MonitorEvent_ = new ManualResetEvent(false);

            AxisesList = new ObservableCollection<AxisController>();
            // RefreshAxisesList already starts a poller; StartMonitor below first stops any
            // running one, so only the thread started there remains.
            RefreshAxisesList();

            StartMonitor(controller_);
        }

        ManualResetEvent MonitorEvent_;
        bool RunningMonitor = true;

        /// <summary>
        /// Callers pass controller_, so the parameter used for the reads and the field used for the
        /// Connected check are the same object.
        /// </summary>
        private void StartMonitor(IServoController controller)
        {
            AbortMonitor();

            RunningMonitor = true; // set before the thread runs, so that an abort that comes first is not undone
            tMonitorAxis_ = new Thread(() =>
            {
                MonitorEvent_.Set();

                // When the controller is disconnected or a read throws, this loop waits 100 ms and
                // tries again, until AbortMonitor clears RunningMonitor.
                while (RunningMonitor)
                {
                    try
                    {
                        while (controller_.Connected && RunningMonitor)
                        {
                            // Enumerates the live collection; this works because RefreshAxisesList
                            // stops this thread before clearing and refilling it.
                            foreach (var vm in AxisesList)
                            {
                                var axisStatus = vm.Status;
                                using (controller.GetLock()) //车间锁, 确保获取位置数据和状态数据保持同步
                                {
                                    axisStatus.AxisPosition = controller.AxisGetFPosition(axisStatus.AxisName);
                                    axisStatus.Status = controller.AxisGetStatus(axisStatus.AxisName);
                                    axisStatus.GetFAcceleration = controller.AxisGetFAcceleration(axisStatus.AxisName);
                                    axisStatus.GetRAcceleration = controller.AxisGetRAcceleration(axisStatus.AxisName);
                                    axisStatus.GetSAcceleration = controller.AxisGetSAcceleration(axisStatus.AxisName);
                                    axisStatus.GetSDeceleration = controller.AxisGetSDeceleration(axisStatus.AxisName);
                                    axisStatus.GetFPosition = controller.AxisGetFPosition(axisStatus.AxisName);
                                    axisStatus.GetRPosition = controller.AxisGetRPosition(axisStatus.AxisName);
                                    axisStatus.GetFJerk = controller.AxisGetFJerk(axisStatus.AxisName);
                                    axisStatus.GetRJerk = controller.AxisGetRJerk(axisStatus.AxisName);
                                    axisStatus.GetSJerk = controller.AxisGetSJerk(axisStatus.AxisName);
                                    axisStatus.GetFVelocity = controller.AxisGetFVelocity(axisStatus.AxisName);
                                    axisStatus.GetRVelocity = controller.AxisGetRVelocity(axisStatus.AxisName);
                                    axisStatus.GetSVelocity = controller.AxisGetSVelocity(axisStatus.AxisName);

                                    axisStatus.GetPowerStatus = controller.AxisGetPowerStatus(axisStatus.AxisName).ToString();
                                    axisStatus.GetAxisHomeStatus = controller.AxisGetHomeStatus(axisStatus.AxisName).ToString();
                                    axisStatus.GetAxisErrorCode = controller.AxisGetAxisErrorCode(axisStatus.AxisName);
                                    axisStatus.GetControlErrorCode = controller.AxisGetControlErrorCode(axisStatus.AxisName);
                                }

                                // The list is indexed by AxisName because RefreshAxisesList puts
                                // axis i at position i. The two state checks keep Error from being
                                // fired on every poll while the axis is already in error, and keep
                                // it from firing for an unconnected axis.
                                if (axisStatus.Status == EnumAxisStatus.ConditionError &&
                                    !AxisesList[axisStatus.AxisName].StateMachine.IsInState(AxisStates.InError) &&
                                    !AxisesList[axisStatus.AxisName].StateMachine.IsInState(AxisStates.Unconnected))
                                {
                                    AxisesList[axisStatus.AxisName].StateMachine.Fire(AxisStateTriggers.Error);
                                }
                            }
                            // A 1 ms pause after each full pass over all axes.
                            Thread.Sleep(1);
                        }

                    }
                    catch (System.Exception ex)
                    {
                        // The exception is only logged; after the 100 ms wait polling resumes, so
                        // one failed read does not end monitoring.
                        logger_.Error(ex.ToString());
                    }
                    Thread.Sleep(100);
                }

                MonitorEvent_.Reset();
            });
            // A background thread does not keep the process alive on exit.
            tMonitorAxis_.IsBackground = true;
            tMonitorAxis_.Start();
        }

        public void Finalize(object o)
        {
            // Releases the scope view model if one exists.
            if (ScopeVM != null)
                ScopeVM.Dispose();
        }

        /// <summary>
        /// 扫描PLC所有的轴列表
        /// </summary>
        public void RefreshAxisesList()
        {
            // The poller must stop before Clear, or its foreach over AxisesList would see the
            // collection change.
            AbortMonitor();

            AxisesList.Clear();
            // When disconnected the count is 0, so the list stays empty, but the poller is still
            // restarted and the scope is built with default values.
            int axisCount = controller_.Connected ? controller_.AxisGetCount() : 0;
            for (int i = 0; i < axisCount; i++)
            {
                // The key is the controller instance ID, a colon and the axis index; for example,
                // axis 2 gives "<InstanceID>:2".
                string axisInstanceId = string.Format("{0}:{1}", controller_.InstanceID, i);

                var axisStatusManager = objectManagerService_.Resolve<IAxisStatusManagerService>();
                var status = axisStatusManager.QueryItem(axisInstanceId);
                if (status == null)
                    axisStatusManager.AddNewItem(axisInstanceId, new AxisStatus
                    {
                        AxisName = i,
                        AxisPosition = controller_.Connected ? controller_.AxisGetFPosition(i) : 0,
                    });
                // Reads back from the manager so the stored object is used. An existing status
                // keeps its values across refreshes. A new status starts at the feedback position,
                // or at 0 when disconnected.
                status = axisStatusManager.QueryItem(axisInstanceId);
                ((AxisStatus)status).AxisSelectedForMotion = false; // a reused status is not taken by the new motion list

                var stateMachineManager = objectManagerService_.Resolve<IStateMachineManagerService>();
                var stateMachine = stateMachineManager.QueryItem(axisInstanceId);

                if (stateMachine == null)
                    stateMachineManager.AddNewItem(axisInstanceId, new AxisStateMachine());

                // A reused state machine keeps its current state, so an axis left InError is still
                // InError after a refresh.
                stateMachine = stateMachineManager.QueryItem(axisInstanceId);
                AxisesList.Add(new AxisController((AxisStatus)status, controller_, (AxisStateMachine)stateMachine));
            }

            StartMonitor(controller_);

            // The trace settings file is Configuration\TraceParaConfig followed by the controller
            // Name and .json, under the application base directory.
            string paraFilename = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Configuration\\TraceParaConfig" + controller_.Name + ".json");
            if (ScopeVM != null)
                ScopeVM.Dispose();

            // When disconnected, the scope gets 0 sample channels and an interval of 1000.
            int sample_channel_num = controller_.Connected ? controller_.GetSampleChannelNum() : 0;
            int sample_interval = controller_.Connected ? controller_.GetgMainCycleTaskInterval() : 1000;
            ScopeVM = new ScopeWindowViewModel(this, objectManagerService_.Resolve<IScopeWindow>(),
                objectManagerService_.Resolve<ISchedulerService>(), objectManagerService_.Resolve<IMessageService>(),
                controller_, sample_channel_num, sample_interval, paraFilename);
            // The device manager service builds the motion view model, and the result is cast to
            // the concrete type.
            SingleAxisMotionVM = (SingleAxisMotionViewModel)objectManagerService_.Resolve<IDeviceManagerService>().GenerateSingleAxisMotionVM(controller_);
        }

        public void AbortMonitor()
        {
            // Does nothing if no thread was started or it has already ended.
            if (tMonitorAxis_ != null && tMonitorAxis_.IsAlive)
            {
                // Both loops check this flag, so the thread exits after its current pass. Join
                // waits up to 30 s, and Abort is called only if the thread is still alive after
                // that.
                RunningMonitor = false;

                tMonitorAxis_.Join(30000);
                if (tMonitorAxis_.IsAlive)
                    tMonitorAxis_.Abort();
            }
        }

        /// <summary>
        /// Controller中所有Axis的监控对象列表
        /// </summary>
        ObservableCollection<AxisController> _AxisesList;
        public ObservableCollection<AxisController> AxisesList
        {
            get => _AxisesList;
            set => UpdateProperty(ref _AxisesList, value);
        }

        /// <summary>
        /// 将选中的轴对象通过该属性进行暴露
        /// </summary>
        AxisController _SelectedAxis;
        public AxisController SelectedAxis
        {
            get => _SelectedAxis;
            set => UpdateProperty(ref _SelectedAxis, value);
        }

        SingleAxisMotionViewModel _SingleAxisMotionVM;
        public SingleAxisMotionViewModel SingleAxisMotionVM
        {
            get => _SingleAxisMotionVM;
            set => UpdateProperty(ref _SingleAxisMotionVM, value);
        }

        ScopeWindowViewModel _ScopeVM;
        public ScopeWindowViewModel ScopeVM
        {
            get => _ScopeVM;
            set => UpdateProperty(ref _ScopeVM, value);
        }
    }
}
