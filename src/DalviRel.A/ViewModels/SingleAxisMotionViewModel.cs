/*
 * Holds the list of single-axis motion rows and hands every row the same controllers, axis
 * dictionary and recording service. Run All first collects the rows that are ready, meaning they
 * have an axis and a motion and their axis can fire MotionRun. It records those rows through the
 * recording service and then starts each one without awaiting it. Halt All calls Halt directly on
 * every configured row. RestoreMotionList rebuilds the rows from a recording's parallel lists in
 * the order controller, axis, motion, because each setter clears the selections that follow it.
 */
using DalviRel.A.StateMachines;
using DalviRel.I;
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
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
namespace DalviRel.A.ViewModels
{
    public class SingleAxisMotionViewModel:BindableBase
    {
        /// <summary>
        /// Passed unchanged to every row that AddNewMotion creates.
        /// </summary>
        IEnumerable<IServoController> onlineControllers_;
        Dictionary<string, AxisControllerCollectionViewModel> dictControllerAxisCollections_;
        IObjectManagerService objectManagerService_;
        IMotionRecordingService motionRecordingService_;

        public SingleAxisMotionViewModel( IServoController onlineController, Dictionary<string, AxisControllerCollectionViewModel> dictControllerAxisCollections, IMotionRecordingService motionRecordingService, IObjectManagerService objectManagerService)
        {
            // Wraps the single controller in a list so both constructors share one setup path.
            Instantialize(new List<IServoController>() { onlineController }, dictControllerAxisCollections, motionRecordingService, objectManagerService);
        }

        public SingleAxisMotionViewModel(IEnumerable<IServoController> onlineControllers, Dictionary<string, AxisControllerCollectionViewModel> dictControllerAxisCollections, IMotionRecordingService motionRecordingService, IObjectManagerService objectManagerService)
        {
            Instantialize(onlineControllers, dictControllerAxisCollections, motionRecordingService, objectManagerService);
        }

        void Instantialize(IEnumerable<IServoController> onlineControllers, Dictionary<string, AxisControllerCollectionViewModel> dictControllerAxisCollections, IMotionRecordingService motionRecordingService, IObjectManagerService objectManagerService)
        {
            this.onlineControllers_ = onlineControllers;
            this.dictControllerAxisCollections_ = dictControllerAxisCollections;
            this.objectManagerService_ = objectManagerService;
            this.motionRecordingService_ = motionRecordingService;
            // Created before the commands, whose CanExecute predicates read it.
            SingleAxisMotions = new ObservableCollection<SingleAxisMotion>();
            RunAllMotionCommand = new RelayCommand((object o) =>
            {
                // The four lists are parallel: index i in each describes the same ready row.
                // Example: rows A (ready), B (no motion) and C (ready) give two entries per list,
                // one for A and one for C.
                ExtractMotionList(out List<string> sMotionGUIDs, out List<string> sDevIDs, out List<string> sAxisIndexes, out List<string> sMotionConfigs);
                motionRecordingService_.Record( sMotionGUIDs,sDevIDs, sAxisIndexes, sMotionConfigs);
                // Uses the same readiness test as ExtractMotionList, so the rows recorded are the
                // rows started unless a state changes in between; the returned tasks are not
                // awaited.
                RunAllMotionAsync();
            }, (object o) => SingleAxisMotions.ContainsWithCondition((sing)=> {
                if(sing.SelectedAxisController != null && sing.SelectedMotion != null)
                {
                    return sing.SelectedAxisController.StateMachine.CanFire(AxisStateTriggers.MotionRun);
                }
                return false;
            }));
            HaltAllMotionCommand = new RelayCommand((object o) =>
            {
                HaltAllMotion();
            }, (object o) =>SingleAxisMotions.ContainsWithCondition((sing) => {
                if (sing.SelectedAxisController != null && sing.SelectedMotion != null)
                {
                    return sing.SelectedAxisController.StateMachine.CanFire(AxisStateTriggers.MotionHalt);
                }
                return false;
            }));
        }

        /// <summary>
        /// Calls Halt synchronously on the calling thread, without checking CanFire, firing any
        /// axis trigger or changing MotionStatus. The per-row halt command does all three.
        /// </summary>
        void HaltAllMotion()
        {
            foreach(var s in this.SingleAxisMotions)
            {
                if(s.SelectedAxisController != null && s.SelectedMotion != null)
                {
                    s.SelectedMotion.Halt();
                } 
            }
        }

        public void ExtractMotionList(out List<string> sMotionGUIDs, out List<string> sDevIDs, out List<string> sAxisIndexes, out List<string> sMotionConfigs)
        {
            sMotionGUIDs = new List<string>();
            sDevIDs = new List<string>();
            sAxisIndexes = new List<string>();
            sMotionConfigs = new List<string>();
            foreach (var sing in this.SingleAxisMotions)
            {
                if (sing.SelectedAxisController != null && sing.SelectedMotion != null)
                {
                    if (sing.SelectedAxisController.StateMachine.CanFire(AxisStateTriggers.MotionRun))
                    {
                        sMotionGUIDs.Add(sing.SelectedMotion.ClassGUID);
                        sDevIDs.Add(sing.SelectedController.InstanceID);
                        // The axis is stored as the text of AxisName; RestoreMotionList turns it
                        // back with ToInt32 to find the axis.
                        sAxisIndexes.Add(sing.SelectedAxisController.Status.AxisName.ToString());
                        sMotionConfigs.Add(sing.SelectedMotion.GetConfigJson());
                    }
                }
            }
        }

        /// <summary>
        /// Writes one entry per row, with an empty string for each missing part, so indices follow
        /// SingleAxisMotions. Example: three rows with no motion in the middle give the GUID list
        /// "g1", "", "g3".
        /// </summary>
        public void ExtractMotionListAnyay(out List<string> sMotionGUIDs, out List<string> sDevIDs, out List<string> sAxisIndexes, out List<string> sMotionConfigs)
        {
            sMotionGUIDs = new List<string>();
            sDevIDs = new List<string>();
            sAxisIndexes = new List<string>();
            sMotionConfigs = new List<string>();
            foreach (var sing in this.SingleAxisMotions)
            {
                    sMotionGUIDs.Add(sing.SelectedMotion == null ? "" : sing.SelectedMotion.ClassGUID);
                    sDevIDs.Add(sing.SelectedController == null ? "" : sing.SelectedController.InstanceID);
                    sAxisIndexes.Add(sing.SelectedAxisController == null ? "" : sing.SelectedAxisController.Status.AxisName.ToString());
                    sMotionConfigs.Add( sing.SelectedMotion == null ? "" : sing.SelectedMotion.GetConfigJson());
            }
        }
        /// <summary>
        /// An entry is null for a row where firing MotionRun threw, so callers that await the list
        /// must skip nulls.
        /// </summary>
        public List<Task<Exception>> RunAllMotionAsync()
        {
            var listTasks = new List<Task<Exception>>();
            foreach (var sing in this.SingleAxisMotions)
            {
                if (sing.SelectedAxisController != null && sing.SelectedMotion != null)
                {
                    if (sing.SelectedAxisController.StateMachine.CanFire(AxisStateTriggers.MotionRun))
                    {
                        listTasks.Add(sing.RunMotionAsync());
                    }
                }
            }
            return listTasks;
        }

        public void RestoreMotionList(MotionRecordingHelper motionRecordingHelper, ref bool bResult, ref string sResult)
        {
            foreach (var sing in this.SingleAxisMotions) // the cleared rows release their axes, as RemoveThisMotionCommand does
                if (sing.SelectedAxisController != null)
                    sing.SelectedAxisController.Status.AxisSelectedForMotion = false;
            this.SingleAxisMotions.Clear();
            // Starts true and is cleared by any failure; sResult keeps only the last failure
            // message and is left as passed in when all succeed.
            bResult = true;
            var sMsgPrefix = MYLibrary.Localization.Multilingual.GetTranslation("Failed to restore motion list!");
            // DeviceIDs, AxisIndexes and MotionConfigs are read at the same index, so each must
            // hold at least as many entries as MotionGUIDs.
            for (int i = 0; i < motionRecordingHelper.MotionGUIDs.Count; i++)
            {
                var sing = AddNewMotion();
                // If no controller matches, a lone online controller that the row's constructor
                // already chose stays selected.
                var controller = sing.OnlineControllers.FirstOrDefault(onlineController => onlineController.InstanceID == motionRecordingHelper.DeviceIDs[i]);
                if (controller != null)
                {
                    sing.SelectedController = controller;
                }
                else
                {
                    bResult = false;
                    sResult = sMsgPrefix+ MYLibrary.Localization.Multilingual.GetTranslation("Controller not found!") + motionRecordingHelper.DeviceIDs[i];
                }
                // A missing collection or axis list ends as a null axis and counts as a failure.
                var axis = sing.AxiseCollectionVM?.AxisesList?.FirstOrDefault(axisItem => axisItem.Status.AxisName == motionRecordingHelper.AxisIndexes[i].ToInt32());
                if (axis != null)
                {
                    sing.SelectedAxisController = axis;
                }
                else 
                {
                    bResult = false;
                    sResult = sMsgPrefix + MYLibrary.Localization.Multilingual.GetTranslation("Axis not found!") + motionRecordingHelper.AxisIndexes[i];
                }
                var motion = sing.AvailableMotions.FirstOrDefault(sam => sam.ClassGUID == motionRecordingHelper.MotionGUIDs[i]);
                // A motion is set only with an axis, because the axis setter clears the motion and
                // Prepare needs both.
                if (motion != null && axis!= null)
                {
                    sing.SelectedMotion = motion;
                    // Runs after the setter's own Prepare, which used a null configuration, so the
                    // recorded configuration is the one that applies.
                    motion.Prepare(sing.SelectedController,axis.Status.AxisName,motionRecordingHelper.MotionConfigs[i],motionRecordingService_);
                    // Exported again after configuration so the view shows the restored settings.
                    sing.MotionView = motion.ExportRuntimeView();
                }
                else
                {
                    bResult = false;
                    sResult = sMsgPrefix + MYLibrary.Localization.Multilingual.GetTranslation("Motion not found!") + motionRecordingHelper.MotionGUIDs[i];
                }
            }


        }

       
        /// <summary>
        /// return the motion just added
        /// </summary>
        /// <returns></returns>
        public SingleAxisMotion AddNewMotion()
        {
            // Keeps only the resolved plugins that implement ISingleAxis as the new row's
            // candidates.
            var allMotionPlugins = objectManagerService_.Resolve<IEnumerable<IDeviceMotionPlugin>>();
            List<ISingleAxis> singleAxisMotions = new List<ISingleAxis>();
            foreach (var m in allMotionPlugins)
            {
                if (typeof(ISingleAxis).IsInstanceOfType(m))
                {
                    singleAxisMotions.Add((ISingleAxis)m);
                }
            }
            var newMotion = new SingleAxisMotion(this, onlineControllers_, dictControllerAxisCollections_, singleAxisMotions.ToArray(),motionRecordingService_);
            SingleAxisMotions.Add(newMotion);
            return newMotion;
        }
        public void RemoveMotion(SingleAxisMotion singleAxisMotion)
        {
             // Does not release the row's axis flag; RemoveThisMotionCommand clears it before
             // calling this.
             SingleAxisMotions.Remove(singleAxisMotion);
        }
        ObservableCollection<SingleAxisMotion> SingleAxisMotions_;
        public ObservableCollection<SingleAxisMotion> SingleAxisMotions
        {
            get { return SingleAxisMotions_; }
            set { UpdateProperty(ref SingleAxisMotions_, value); }
        }
        RelayCommand RunAllMotionCommand_;
        public RelayCommand RunAllMotionCommand
        {
            get { return RunAllMotionCommand_; }
            set { UpdateProperty(ref RunAllMotionCommand_, value); }
        }
        RelayCommand HaltAllMotionCommand_;
        public RelayCommand HaltAllMotionCommand
        {
            get { return HaltAllMotionCommand_; }
            set { UpdateProperty(ref HaltAllMotionCommand_, value); }
        }

    }
}
