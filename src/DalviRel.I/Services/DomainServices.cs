using DalviRel.I.BaseClasses;
using DalviRel.Interfaces;
using MYLibrary.ClassFeatures;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace DalviRel.I.Services.DomainServices
{
    /// <summary>Keeps the device trees, their configuration file and the motions of the devices.</summary>
    public interface IDeviceManagerService
    {
        void GenerateDevicesFromConfig();
        VisualTree GetSystemConfigurationTree();
        VisualTree GetDeviceConfigurationTree();
        VisualTree GetDeviceMotionTree();
        VisualTree GetDeviceMonitorTree();
        /// <summary>Lets the user choose and configure a device of the type (EnumDeviceType) under the parent; its node, or null.</summary>
        VisualTreeNode AddNewDevice(IDistinguishable deviceParent, int iEnumDeviceType);
        /// <summary>Removes the device; the node to select next.</summary>
        VisualTreeNode RemoveDevice(IDistinguishable device);
        void RefreshSysDevConfig(IDistinguishable device);
        void ResetSysDevConfig(IDistinguishable device);
        void SaveConfig();
        void AddNewMotion(IDevice device);
        object GenerateSingleAxisMotionVM(IDevice device);
        void SaveLastMotionRecord();
        List<Task<Exception>> ReplayMotion(object motionRecordingHelper, Dispatcher dispatcher);
        /// <summary>The oscilloscope window of the controller, or null.</summary>
        Window TryShowOscilloscope(IDevice device);
        void Exit();
    }

    /// <summary>A list of single-axis motions: entry i is motion MotionGUIDs[i] of axis AxisIndexes[i] of device DeviceIDs[i].</summary>
    public class MotionRecordingHelper
    {
        public List<string> MotionGUIDs { get; set; } = new List<string>();
        public List<string> DeviceIDs { get; set; } = new List<string>();
        public List<string> AxisIndexes { get; set; } = new List<string>();
        public List<string> MotionConfigs { get; set; } = new List<string>();

        /// <summary>One list per device, in the order the devices first appear.</summary>
        public List<MotionRecordingHelper> SplitByDevID()
        {
            return Enumerable.Range(0, DeviceIDs.Count).GroupBy(i => DeviceIDs[i]).Select(group => new MotionRecordingHelper
            {
                MotionGUIDs = group.Select(i => MotionGUIDs[i]).ToList(),
                DeviceIDs = group.Select(i => DeviceIDs[i]).ToList(),
                AxisIndexes = group.Select(i => AxisIndexes[i]).ToList(),
                MotionConfigs = group.Select(i => MotionConfigs[i]).ToList()
            }).ToList();
        }
    }

    /// <summary>Records the motions run while InRecording; enumerating it gives them in order.</summary>
    public interface IMotionRecordingService : IEnumerable<MotionRecordingHelper>
    {
        bool InRecording { get; set; }
        void Clear();
        void Record(List<string> motionGUIDs, List<string> deviceIDs, List<string> axisIndexes, List<string> motionConfigs);
        void Save(string fileName);
        void Load(string fileName);
    }
}
