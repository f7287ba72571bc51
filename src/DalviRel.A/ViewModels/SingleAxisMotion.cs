/*
 * Drives one row of a single-axis motion list: the user picks a controller, then an axis on it,
 * then a motion plugin, and the row then runs or halts that motion. Choosing a controller looks up
 * its axis collection by InstanceID and clears the axis and motion. Choosing an axis or a motion
 * calls Prepare once both are set, which rebuilds the Run and Halt commands from the axis state
 * machine. Until then both commands are InvalidCommand. An axis held by a row is flagged
 * AxisSelectedForMotion, so other rows sharing the same collection cannot pick it until it is
 * released.
 */
using DalviRel.A.StateMachines;
using DalviRel.I.BaseClasses;
using DalviRel.I.Interfaces;
using DalviRel.I.Services.AppServices;
using DalviRel.I.Services.DomainServices;
using DalviRel.Plugins.Motion;
using DalviRel.Servo;
using MYLibrary.Bindings;
using MYLibrary.Bindings.Commands;
using MYLibrary.ClassFeatures;
using MYLibrary.Extensions;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using Application = System.Windows.Application;

namespace DalviRel.A.ViewModels
{
    public class SingleAxisMotion :BindableBase
    {
        private Logger logger_;
        /// <summary>
        /// Keyed by controller InstanceID and handed in by the parent, so every row looks up the
        /// same axis collections.
        /// </summary>
        Dictionary<string,AxisControllerCollectionViewModel> dictControllerAxisCollections_;

        /// <summary>
        /// Placeholder whose CanExecute is always false, so Run and Halt buttons stay disabled
        /// while the row lacks an axis or a motion.
        /// </summary>
        RelayCommand InvalidCommand = new RelayCommand((object o) => { }, (object o) => false);

        public SingleAxisMotion(SingleAxisMotionViewModel vmParent,
            IEnumerable<IServoController> onlineControllers,Dictionary<string,AxisControllerCollectionViewModel> dictControllerAxisCollections, IEnumerable<ISingleAxis> availableMotions, IMotionRecordingService motionRecordingService)
        {
            this.vmParent_ = vmParent;
            // Must be assigned before SelectedController below, because that setter reads the
            // dictionary.
            dictControllerAxisCollections_ = dictControllerAxisCollections;
            OnlineControllers = new ObservableCollection<IServoController>(onlineControllers);
            // Only a lone controller is chosen automatically; with several, or none, the row
            // starts without a controller.
            if(OnlineControllers.Count == 1)
            {
                this.SelectedController = OnlineControllers[0];
            }
            RunMotionCommand = InvalidCommand;
            HaltMotionCommand = InvalidCommand;
            AvailableMotions=new ObservableCollection<ISingleAxis>(availableMotions);
            this.motionRecordingService_ = motionRecordingService;
            logger_ = LogManager.GetLogger("SingleAxisMotion");
        }

        RelayCommand RemoveThisMotionCommand_;
        public RelayCommand RemoveThisMotionCommand
        {
            get
            {
                // Created on first read and reused afterwards; after the user confirms, it
                // releases the axis flag so other rows can pick the axis, then asks the parent to
                // drop this row.
                RemoveThisMotionCommand_ = RemoveThisMotionCommand_ ?? new RelayCommand((object o) =>
                {
                    try
                    {
                        if (MessageBox.Show(MYLibrary.Localization.Multilingual.GetTranslation("Remove this motion?"), "Warning", MessageBoxButton.YesNo) == MessageBoxResult.No)
                        {
                            return;
                        }
                        if(SelectedAxisController!= null)
                        {
                            SelectedAxisController.Status.AxisSelectedForMotion = false;
                        }
                        vmParent_.RemoveMotion(this);
                    }
                    catch (Exception ex)
                    {
                        logger_.Error(ex);
                    }
                }, (object o) =>
                {
                    // A row with no motion can always be removed; otherwise removal is allowed
                    // only while the motion is not running.
                    if (this.SelectedMotion == null)
                    {
                        return true;
                    }
                    return !this.SelectedMotion.Running;
                });
                return RemoveThisMotionCommand_;
            }
        }

        RelayCommand RunMotionCommand_;
        public RelayCommand RunMotionCommand
        {
            get { return RunMotionCommand_; }
            set { UpdateProperty(ref RunMotionCommand_, value); }
        }
        RelayCommand HaltMotionCommand_;
        public RelayCommand HaltMotionCommand
        {
            get { return HaltMotionCommand_; }
            set { UpdateProperty(ref HaltMotionCommand_, value); }
        }

        /// <summary>
        /// Acts only when both an axis and a motion are chosen; the motion is prepared with a null
        /// configuration, whereas a restore passes the recorded one.
        /// </summary>
        void Prepare()
        {
            if(SelectedAxisController != null &&  this.SelectedMotion != null)
            {
                this.SelectedMotion.Prepare(SelectedController, SelectedAxisController.Status.AxisName,null,motionRecordingService_);
                this.RunMotionCommand = this.SelectedAxisController.StateMachine.CreateCommand(AxisStateTriggers.MotionRun,  async (o) => {
                    // The handler clears GoToNextState on its argument; the MotionRun trigger
                    // itself is fired inside RunMotionAsync.
                    o.GoToNextState = false;
                    this.SelectedMotion.Record();
                    // t is null when firing MotionRun threw, so nothing is awaited; a non-null
                    // Result is the exception that Run raised on the worker thread.
                    var t = RunMotionAsync();
                    if (t != null)
                    {
                        await t;
                        if (t.Result != null)
                        {
                            logger_.Error(t.Result);
                        }

                    }
                    
                });
                this.HaltMotionCommand = this.SelectedAxisController.StateMachine.CreateCommand(AxisStateTriggers.MotionHalt,  async (o) => {
                    o.GoToNextState = false;
                    try
                    {
                        // Halt runs on the thread pool, and its exception comes back as the task
                        // result. Rethrowing it sends control to the catch below, which fires
                        // Error and sets the status to "Error".
                        var t = Task.Run(() =>
                        {
                            try
                            {
                                this.SelectedMotion.Halt();
                                return null;
                            }
                            catch (Exception ex)
                            {
                                this.logger_.Error(ex);
                                return ex;
                            }
                        });
                        await t;
                        if (t.Result != null)
                        {
                            throw t.Result;
                        }
                        this.MotionStatus = "Done";
                    }
                    catch (Exception ex)
                    {
                        logger_.Error(ex);
                        this.SelectedAxisController.StateMachine.Fire(AxisStateTriggers.Error);
                        this.MotionStatus = "Error";
                    }
                });
            }
        }


        /// <summary>
        /// Fires MotionRun on the caller's thread; if that throws, the error is logged and null is
        /// returned instead of a task. Run executes on the thread pool, and the task never faults:
        /// its result is null on success or the caught exception.
        /// </summary>
        public Task<Exception> RunMotionAsync()
        {
            try
            {
                this.SelectedAxisController.StateMachine.Fire(AxisStateTriggers.MotionRun);
                this.MotionStatus = "Running";
                var t = Task.Run(() =>
                {
                    try
                    {
                        this.SelectedMotion.Run();
                        // If the axis has left MotionRunning while Run executed, no second trigger
                        // is fired.
                        if (this.SelectedAxisController.StateMachine.IsInState(AxisStates.MotionRunning))
                        {
                            this.SelectedAxisController.StateMachine.Fire(AxisStateTriggers.MotionHalt);
                        }
                        this.MotionStatus = "Done";
                        return null;
                    }
                    catch (Exception ex)
                    {
                        if (this.SelectedAxisController.StateMachine.IsInState(AxisStates.MotionRunning))
                        {
                            this.SelectedAxisController.StateMachine.Fire(AxisStateTriggers.Error);
                        }
                        this.MotionStatus = "Error";
                         return ex;
                    }
                }); 
                 return t;
            }
            catch (Exception ex)
            {
                logger_.Error(ex);
                return null;
            }
        }

        IServoController SelectedController_;
        /// <summary>
        /// A controller with no entry in the dictionary leaves AxiseCollectionVM null, so no axis
        /// can be chosen. A null value leaves the previous collection in place. The axis and motion
        /// are cleared on every assignment, even when the same controller is set again.
        /// </summary>
        public IServoController SelectedController
        {
            get { return SelectedController_; }
            set {
                
                UpdateProperty(ref SelectedController_, value);
                if(value != null)
                {
                    if (dictControllerAxisCollections_.ContainsKey(value.InstanceID))
                    {
                        AxiseCollectionVM = dictControllerAxisCollections_[value.InstanceID];
                    }
                    else
                    {
                        AxiseCollectionVM = null;
                    }
                }
                this.SelectedAxisController = null;
                this.SelectedMotion = null;
            }
        }

        AxisController SelectedAxisController_;
        public AxisController SelectedAxisController
        {
            get { return SelectedAxisController_; }
            set {
                // An axis already flagged in this collection, including the one this row holds,
                // turns into null. Example: row A holds axis 2, so row B choosing axis 2 ends with
                // no axis and no motion.
                if (AxiseCollectionVM != null)
                {
                    foreach (var a in AxiseCollectionVM.AxisesList)
                    {
                        if (a.Status.AxisSelectedForMotion && a == value)
                        {
                            value = null;
                        }
                    }
                }
                if (SelectedAxisController_ != null)
                {
                    // The previously held axis is released before the new one is flagged.
                    SelectedAxisController_.Status.AxisSelectedForMotion = false;
                }
                // Forced, so bindings are told even when the value, such as null, is unchanged.
                UpdateProperty(ref SelectedAxisController_, value, bForceUpdate: true);
                if (value == null)
                {
                    this.RunMotionCommand = InvalidCommand;
                    this.HaltMotionCommand = InvalidCommand;
                    this.SelectedMotion = null;
                }
                else
                {
                    value.Status.AxisSelectedForMotion = true;
                    Prepare();
                }
            }
        }


        ISingleAxis SelectedMotion_;
        public ISingleAxis SelectedMotion
        {
            get { return SelectedMotion_; }
            set {
                // A non-null motion exports its runtime view and calls Prepare, which does nothing
                // until an axis is also chosen; null clears the view and disables both commands.
                UpdateProperty(ref SelectedMotion_, value);
                if (value != null)
                {
                    this.MotionView = value.ExportRuntimeView();
                    Prepare();
                }
                else
                {
                    this.MotionView = null;
                    if (value == null)
                    {
                        this.RunMotionCommand = InvalidCommand;
                        this.HaltMotionCommand = InvalidCommand; 
                    }
                }
            }
        }

        string MotionStatus_;
        public string MotionStatus
        {
            get { return MotionStatus_; }
            set { UpdateProperty(ref MotionStatus_, value); }
        }

        ObservableCollection<IServoController> OnlineControllers_;
        public ObservableCollection<IServoController> OnlineControllers
        {
            get { return OnlineControllers_; }
            set { UpdateProperty(ref OnlineControllers_, value); }
        }


        /// <summary>
        /// The owning list, used by RemoveThisMotionCommand to drop this row.
        /// </summary>
        SingleAxisMotionViewModel vmParent_;

        AxisControllerCollectionViewModel AxiseCollectionVM_;
        public AxisControllerCollectionViewModel AxiseCollectionVM
        {
            get { return AxiseCollectionVM_; }
            set { UpdateProperty(ref AxiseCollectionVM_, value); }
        }

        ObservableCollection<ISingleAxis> AvailableMotions_;
        public ObservableCollection<ISingleAxis> AvailableMotions
        {
            get { return AvailableMotions_; }
            set { UpdateProperty(ref AvailableMotions_, value); }
        }

        IMotionRecordingService motionRecordingService_;
        object MotionView_;
        /// <summary>
        /// Holds whatever ExportRuntimeView returned, for the view to render; it is null while no
        /// motion is chosen.
        /// </summary>
        public object MotionView
        {
            get { return MotionView_; }
            set { UpdateProperty(ref MotionView_, value); }
        }
    }
}
