/*
 * Keeps the running servo controllers and drivers in two parallel trees: a visual tree of nodes
 * carrying views and menus, and a logical ConfigTree that is saved as JSON under the application's
 * Configuration folder. Devices come either from that file at start-up or from a modal selection
 * dialog, and both routes meet in AddNewDeviceToDeviceTree, which attaches the node under
 * deviceCurrent_ or at the root. Each controller gets an AxisControllerCollectionViewModel keyed
 * by instance ID, and the configuration, motion and monitor trees are rebuilt on request as copies
 * of the visual tree that reuse those view models. Motion lists are written to and read from JSON
 * record files on disconnect, connect, motion-tree rebuild and replay.
 */
using DalviRel.A.Enums;
using DalviRel.A.StateMachines;
using DalviRel.A.ViewModels;
using DalviRel.A.Views;
using DalviRel.I.BaseClasses;
using DalviRel.I.Interfaces;
using DalviRel.I.Services;
using DalviRel.I.Services.AppServices;
using DalviRel.I.Services.DomainServices;
using DalviRel.Interfaces;
using DalviRel.Servo;
using MYLibrary.Bindings.Commands;
using MYLibrary.ClassFeatures;
using MYLibrary.Extensions;
using MYLibrary.Localization;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace DalviRel.A.Services.AppServices
{
    /// <summary>
    /// The add-device flow spans AddNewDevice and the dialog's Closing handler, so its data travels
    /// through the *Current_ fields instead of parameters. The config load reuses deviceCurrent_ in
    /// the same way to pick each device's parent.
    /// </summary>
    public class DeviceManagerService : IDeviceManagerService
    {
        /// <summary>
        /// The injected services are kept for the service's lifetime; objectManagerService_
        /// resolves every view and dialog created here.
        /// </summary>
        private IObjectManagerService objectManagerService_;
        private IContextMenuManagerService contextMenuManagerService_;

        private IDispatcherService dispatcherService_;
        /// <summary>
        /// Fixed path under the executable's folder. GenerateDevicesFromConfig reads it, and each
        /// SaveConfig overwrites it in full.
        /// </summary>
        private string DeviceTreeConfigFile_ = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Configuration\\DeviceTreeConfig.json");

        private IMotionRecordingService motionRecordingService_;

        /// <summary>
        /// These are prototype devices, one per available type. Config entries are matched against
        /// their ClassGUID, and NewInstance or Clone produces the device that actually enters the
        /// trees.
        /// </summary>
        private IEnumerable<IServoController> servoControllers_;
        private IEnumerable<IServoDriver> servoDrivers_;
        private IEnumerable<DalviRel.I.Interfaces.IDeviceFunctionPlugin> deviceFunctionPlugins_;
        private IEnumerable<IDataProcessingPlugin> dataProcessingPlugins_;
        private Logger Logger_ = LogManager.GetLogger("DeviceManagerService");

        // 状态机
        private DeviceConfigTreeStateMachine deviceTreeStateMachine_ = new DeviceConfigTreeStateMachine();
        private Dictionary<string, AxisStateMachine> dictAxisStateMachines_ = new Dictionary<string, AxisStateMachine>();

        // 与 View 绑定的 Model
        private Dictionary<string, AxisControllerCollectionViewModel> dictControllerAxisCollections_ = new Dictionary<string, AxisControllerCollectionViewModel>();

        // 与 SingleAxisMotion View 绑定的 Model
        private Dictionary<string, SingleAxisMotionViewModel> dictSingleAxisMotionVMs_ = new Dictionary<string, SingleAxisMotionViewModel>();
        /// <summary>
        /// Shared view model behind the motion tree's SingleAxis node. GetDeviceMotionTree rebuilds
        /// it only when it is null or the tree comparison fails, and its list is stored in the
        /// record file that has no instance ID.
        /// </summary>
        private SingleAxisMotionViewModel SingleAxisMotionViewModel_;

        #region private

        // 新增设备 时
        //      当前
        private IDistinguishable deviceCurrent_;
        /// <summary>
        /// Resolved by AddNewDevice and read back in WinConfigNewDevice_Closing to find the user's
        /// selection.
        /// </summary>
        private ISelectAndConfigViewModel configVMCurrent_;
        /// <summary>
        /// The last visual node created by AddNewDeviceToDeviceTree. AddNewDevice returns it, so a
        /// null after the dialog means nothing was added.
        /// </summary>
        private VisualTreeNode devTreeNodeCurrent_;
        /// <summary>
        /// Device type requested by the current AddNewDevice call; the Closing handler passes it on
        /// when attaching the clone.
        /// </summary>
        private EnumDeviceType devTypeCurrent_;
        #endregion

        /// <summary>
        /// Only stores the dependencies and creates empty trees. Nothing is loaded until
        /// GenerateDevicesFromConfig is called.
        /// </summary>
        public DeviceManagerService(IObjectManagerService objectManagerService,
                                    IDispatcherService dispatcherService,
                                    IContextMenuManagerService contextMenuManagerService,
                                    IMotionRecordingService motionRecordingService,
                                    IEnumerable<IServoController> servoControllers,
                                    IEnumerable<IServoDriver> servoDrivers,
                                    IEnumerable<DalviRel.I.Interfaces.IDeviceFunctionPlugin> deviceFunctionPlugins,
                                    IEnumerable<IDataProcessingPlugin> dataProcessingPlugins)
        {
            objectManagerService_ = objectManagerService;
            contextMenuManagerService_ = contextMenuManagerService;
            dispatcherService_ = dispatcherService;

            motionRecordingService_ = motionRecordingService;

            servoControllers_ = servoControllers;
            servoDrivers_ = servoDrivers;
            deviceFunctionPlugins_ = deviceFunctionPlugins;
            dataProcessingPlugins_ = dataProcessingPlugins;

            VisualSysConfigurationTree = new VisualTree();
            LogicalSysConfigurationTree = new ConfigTree();
        }
        /// <summary>
        /// Path of the motion record file in use. Every reader and writer sets it through
        /// ResetMotionListFile right before touching the file, so its value between calls carries
        /// no meaning.
        /// </summary>
        private string MotionListFile_;
        /// <summary>
        /// Set once the record file without an instance ID has been restored into
        /// SingleAxisMotionViewModel_, so later rebuilds of the motion tree don't restore it again.
        /// </summary>
        private bool MotionListRestored_ = false;

        /// <summary>
        /// Always throws NotSupportedException. Devices enter only through
        /// GenerateDevicesFromConfig or AddNewDevice.
        /// </summary>
        public void ScanAllDevice()
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// Compares GUID by string equality against each controller prototype and then each driver
        /// prototype, and asks a matching prototype for a fresh instance. When nothing matches, it
        /// returns None with device left null.
        /// </summary>
        private EnumDeviceType CreateDeviceInstance(string GUID, out IDevice device)
        {
            EnumDeviceType enumDeviceType = EnumDeviceType.None;
            device = null;
            foreach (IServoController controller_i in servoControllers_)
            {
                if (controller_i.ClassGUID == GUID)
                {
                    enumDeviceType = EnumDeviceType.ServoController;
                    device = controller_i.NewInstance();
                    break;
                }
            }

            foreach (IServoDriver driver_i in servoDrivers_)
            {
                if (driver_i.ClassGUID == GUID)
                {
                    enumDeviceType = EnumDeviceType.ServoDriver;
                    device = driver_i.NewInstance();
                    break;
                }
            }
            return enumDeviceType;
        }
        /// <summary>
        /// Replaces LogicalSysConfigurationTree with the file's contents and then walks two levels:
        /// each top-level node is built at the root and its direct children under it. When the file
        /// is absent, the empty trees from the constructor remain. Any exception is logged and
        /// stops the rest of the load, and devices added before it stay in the trees.
        /// </summary>
        public void GenerateDevicesFromConfig()
        {
            try
            {
                if (File.Exists(DeviceTreeConfigFile_))
                {
                    string reloadJsonStr = File.ReadAllText(DeviceTreeConfigFile_);
                    LogicalSysConfigurationTree = JsonConvert.DeserializeObject<ConfigTree>(reloadJsonStr);
                    IDevice device = null;
                    foreach (ConfigTreeNode node_i in LogicalSysConfigurationTree)
                    {
                        // A null parent makes AddNewDeviceToDeviceTree place the top-level device
                        // at the root of both trees.
                        deviceCurrent_ = null;
                        device = AddOneDeviceFromConfig(node_i);
                        foreach (ConfigTreeNode child_i in node_i.Children)
                        {
                            deviceCurrent_ = device; // each child goes under its controller, not under the child before it
                            AddOneDeviceFromConfig(child_i);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger_.Error(ex);
            }
        }
        /// <summary>
        /// Builds, configures and attaches one device from its config node, then makes it
        /// deviceCurrent_. It passes false so that the already deserialized ConfigTree is neither
        /// appended to nor saved. An unmatched GUID logs a warning and returns null.
        /// </summary>
        private IDevice AddOneDeviceFromConfig(ConfigTreeNode CorD)
        {
            EnumDeviceType enumDeviceType = CreateDeviceInstance(CorD.GUID, out IDevice device);
            switch (enumDeviceType)
            {
                case EnumDeviceType.None:
                    Logger_.Warn($"{Multilingual.GetTranslation("Failed to match the GUID with available device type!")}\n" +
                        $"GUID {CorD.GUID}");
                    break;
                case EnumDeviceType.ServoController:
                case EnumDeviceType.ServoDriver:
                    // The instance ID is restored before attaching because
                    // AddNewDeviceToDeviceTree keys the axis view model dictionary and the config
                    // lookups by it.
                    device.Initialize(device.ConvertJsonToConfig(CorD.ConfigString));
                    device.SetInstanceID(CorD.InstanceID);
                    AddNewDeviceToDeviceTree(device, enumDeviceType, false);
                    deviceCurrent_ = device;
                    break;
                default:
                    Logger_.Warn($"{Multilingual.GetTranslation("Unsupported type!")}");
                    break;
            }
            return device;
        }
        /// <summary>
        /// Creates the axis collection view model for a controller and stores it under the
        /// controller's instance ID, replacing any earlier entry with the same ID.
        /// </summary>
        private void InitializeControllerAxisCollectionVM(IDevice device)
        {
            AxisControllerCollectionViewModel axisControllerCollectionViewModel = new AxisControllerCollectionViewModel(device as IServoController, objectManagerService_);
            dictControllerAxisCollections_[device.InstanceID] = axisControllerCollectionViewModel;
        }
        /// <summary>
        /// Returns the live master tree, not a copy, so edits to it affect every later clone.
        /// </summary>
        public VisualTree GetSystemConfigurationTree()
        {
            return VisualSysConfigurationTree;
        }
        #region IDeviceManagerService
        /// <summary>
        /// Opens a modal picker listing the prototypes of the requested type and returns the visual
        /// node created if the user confirms, otherwise null. iEnumDeviceType is cast to
        /// EnumDeviceType, and None or any unlisted value gives an empty candidate list.
        /// deviceParent becomes the parent of the new node, and null puts it at the root.
        /// </summary>
        public VisualTreeNode AddNewDevice(IDistinguishable deviceParent, int iEnumDeviceType)
        {
            devTypeCurrent_ = (EnumDeviceType)iEnumDeviceType;
            deviceCurrent_ = deviceParent;
            devTreeNodeCurrent_ = null; // set again only when the dialog adds a device
            // --------- 设备选择&配置 -----------
            configVMCurrent_ = objectManagerService_.Resolve<ISelectAndConfigViewModel>();
            // A new collection on each call, so candidates from an earlier dialog don't carry
            // over.
            configVMCurrent_.Candidates = new ObservableCollection<CandidateView>();
            IEnumerable<IDevice> iEnum = null;
            switch (devTypeCurrent_)
            {
                case EnumDeviceType.None:
                    break;
                case EnumDeviceType.ServoController:
                    iEnum = servoControllers_;
                    break;
                case EnumDeviceType.ServoDriver:
                    iEnum = servoDrivers_;
                    break;
            }
            if (iEnum != null)
            {
                // Each candidate's Tag keeps its prototype so the Closing handler can clone it.
                iEnum.ForEach((c) =>
                {
                    configVMCurrent_.Candidates.Add(new CandidateView()
                    {
                        Name = c.Name,
                        View = c.GetViewForConfigNew(),
                        Tag = c
                    });
                });
            }
            ((Window)configVMCurrent_.View).Closing += WinConfigNewDevice_Closing;
            ((Window)configVMCurrent_.View).ShowDialog();
            // ----------------- end -------------------
            return devTreeNodeCurrent_;
        }

        /// <summary>
        /// The master visual tree. The configuration, motion and monitor trees are all cloned from
        /// it.
        /// </summary>
        public VisualTree VisualSysConfigurationTree { get; set; }
        /// <summary>
        /// Persisted counterpart of the visual tree, with one ConfigTreeNode per device matched by
        /// InstanceID.
        /// </summary>
        public ConfigTree LogicalSysConfigurationTree { get; set; }

        /// <summary>
        /// Decides what closing the dialog means. With no selection it closes and no node is
        /// returned. Cancel keeps the window open, and No closes without adding, which leaves
        /// devTreeNodeCurrent_ at the null set by AddNewDevice. Yes clones the selected prototype,
        /// attaches it and saves the config.
        /// </summary>
        private void WinConfigNewDevice_Closing(object sender, CancelEventArgs e)
        {
            if (configVMCurrent_.CurrentSelection == null)
            {
                devTreeNodeCurrent_ = null;
            }
            else
            {
                var res = MessageBox.Show($"{Multilingual.GetTranslation("Add this device")}",
                    Multilingual.GetTranslation("Warning"), MessageBoxButton.YesNoCancel);
                if (res == MessageBoxResult.Cancel)
                {
                    e.Cancel = true;
                }
                else if (res == MessageBoxResult.Yes)
                {
                    // 创建设备，构建Vm的依赖机制，设备接入 -> 配置手动进行

                    // 从 ViewModel 的候选清单中选择对应的具体实例，并克隆
                    IDevice device = configVMCurrent_.CurrentSelection.Tag as IDevice;
                    // The clone, not the prototype held by the candidate, is what enters the
                    // trees.
                    var devicenew = device.Clone();
                    AddNewDeviceToDeviceTree(devicenew, devTypeCurrent_, true);
                }
            }
        }
        /// <summary>
        /// Attaches deviceNew in the visual tree under deviceCurrent_, or at the root when that is
        /// null. When bAddingOrReload is true, it also adds the device to the config tree and
        /// saves. Controllers get their axis view model first, so the detail view built below can
        /// bind to it. Both parent lookups expect deviceCurrent_ to already have a node in each
        /// tree.
        /// </summary>
        private void AddNewDeviceToDeviceTree(IDevice deviceNew, EnumDeviceType enumDeviceType, bool bAddingOrReload)
        {
            // The menu is looked up by the enum name, for example "ServoController" or
            // "ServoDriver".
            ContextMenu contextMenu = contextMenuManagerService_[enumDeviceType.ToString()];
            switch (enumDeviceType)
            {
                case EnumDeviceType.None:
                    break;
                case EnumDeviceType.ServoController:
                    InitializeControllerAxisCollectionVM(deviceNew);
                    break;
                case EnumDeviceType.ServoDriver:
                    break;
            }
            BindingList<VisualTreeNode> visualTreeNodes;
            BindingList<ConfigTreeNode> configTreeNodes;
            // deviceCurrent_ is the parent. AddNewDevice sets it from its caller, and the config
            // load sets it to the controller just built.
            if (deviceCurrent_ == null)
            {
                visualTreeNodes = VisualSysConfigurationTree;
                configTreeNodes = LogicalSysConfigurationTree;
            }
            else
            {
                visualTreeNodes = VisualSysConfigurationTree.SearchNodeByDevice(deviceCurrent_).Children;
                configTreeNodes = LogicalSysConfigurationTree.SearchNodeByInstanceID(deviceCurrent_.InstanceID).Children;
            }

            // DeviceConnectionView
            IDeviceConnectionView deviceConnectionView = objectManagerService_.Resolve<IDeviceConnectionView>();
            // Each node gets its own connection view model, wired to the connect and disconnect
            // callbacks generated for this device.
            deviceConnectionView.DataContext = new DeviceConnectionViewModel(deviceNew,
                objectManagerService_, GenerateConnectionAction(deviceNew), GenerateDisconnectionAction(deviceNew));
            // 控制器添加了设备之后，一定会从 DeviceManagerService 中得到对应的 ViewModel
            // ControllerAxisCollectionView
            IControllerAxisCollectionView controllerAxisCollectionView = objectManagerService_.Resolve<IControllerAxisCollectionView>();
            // Only controllers have an entry, so a driver's detail view is left without a
            // DataContext.
            if (dictControllerAxisCollections_.ContainsKey(deviceNew.InstanceID))
            {
                controllerAxisCollectionView.DataContext = dictControllerAxisCollections_[deviceNew.InstanceID];
            }
            devTreeNodeCurrent_ = new VisualTreeNode()
            {
                Description = deviceNew.Description,
                DeviceOrFunc = deviceNew,
                Children = new BindingList<VisualTreeNode>(),
                SummaryView = deviceConnectionView,
                DetailView = controllerAxisCollectionView,
                Menu = contextMenu
            };
            // Setting devTreeNodeCurrent_ above and adding it here is what lets AddNewDevice
            // report success.
            visualTreeNodes.Add(devTreeNodeCurrent_);
            // The reload path passes false because the node already exists in the deserialized
            // ConfigTree, and adding it again would store it twice.
            if (bAddingOrReload)
            {
                ConfigTreeNode configTreeNode = new ConfigTreeNode()
                {
                    GUID = deviceNew.ClassGUID,
                    InstanceID = deviceNew.InstanceID,
                    ConfigString = JsonConvert.SerializeObject(deviceNew.GetConfigNew()),
                    Children = new BindingList<ConfigTreeNode>()
                };
                configTreeNodes.Add(configTreeNode);
                SaveConfig();
            }
        }
        /// <summary>
        /// Copies the device's current config into its ConfigTreeNode and pushes the synced
        /// description to the visual node. It does not write the file, so the change persists only
        /// at the next SaveConfig.
        /// </summary>
        public void RefreshSysDevConfig(IDistinguishable device)
        {
            ConfigTreeNode nodeConfig = LogicalSysConfigurationTree.SearchNodeByInstanceID(device.InstanceID);
            nodeConfig.ConfigString = JsonConvert.SerializeObject((device as IDevice).GetConfigNew());
            (device as IDevice).SyncDescriptionDevAndConf();
            VisualSysConfigurationTree.SearchNodeByDevice(device).Description = device.Description;
        }
        /// <summary>
        /// Reverts the device to the config string held in the ConfigTree, dropping any edits not
        /// yet copied there by RefreshSysDevConfig.
        /// </summary>
        public void ResetSysDevConfig(IDistinguishable device)
        {
            ConfigTreeNode nodeConfig = LogicalSysConfigurationTree.SearchNodeByInstanceID(device.InstanceID);
            (device as IDevice).Initialize((device as IDevice).ConvertJsonToConfig(nodeConfig.ConfigString));
        }

        /// <summary>
        /// Serializes the whole logical tree and overwrites the file, creating the Configuration
        /// folder first if needed.
        /// </summary>
        public void SaveConfig()
        {
            string tree2Json = JsonConvert.SerializeObject(LogicalSysConfigurationTree);
            // DeviceTreeConfigFile_
            Directory.CreateDirectory(Path.GetDirectoryName(DeviceTreeConfigFile_));
            File.WriteAllText(DeviceTreeConfigFile_, tree2Json);
        }
        /// <summary>
        /// Drops the device's axis view model if there is one, then looks for its node at the root
        /// level and next among the children of each root node, searching two levels. It removes
        /// the node from both trees, saves, and returns a neighbouring node for the caller to
        /// select, or null when the device isn't found.
        /// </summary>
        public VisualTreeNode RemoveDevice(IDistinguishable device)
        {
            VisualTreeNode nodeToFound = null,
                prevNode = null,
                preNodeParent = null;
            if (dictControllerAxisCollections_.ContainsKey(device.InstanceID))
            {
                // The view model is finalized and removed before the search, so this happens even
                // if the device is later not found in either tree.
                dictControllerAxisCollections_[device.InstanceID].Finalize(null);
                dictControllerAxisCollections_.Remove(device.InstanceID);
            }
            // Worked example for the root pass: with roots [A, B, C], removing B returns A, and
            // removing A returns null because no node precedes it.
            foreach (VisualTreeNode parent in VisualSysConfigurationTree)
            {
                preNodeParent = prevNode;
                if (parent.DeviceOrFunc.Equals(device))
                {
                    nodeToFound = parent;
                    break;
                }
                else
                {
                    prevNode = parent;
                }
            }
            if (nodeToFound != null)
            {
                LogicalSysConfigurationTree.Remove(LogicalSysConfigurationTree.SearchNodeByInstanceID(nodeToFound.DeviceOrFunc.InstanceID));
                VisualSysConfigurationTree.Remove(nodeToFound);
                SaveConfig();
                nodeToFound = null;
                return preNodeParent;
            }
            else
            {
                // Worked example for the child pass: with one root P holding children [x, y],
                // removing y returns x, and removing x returns P because prevNode starts at the
                // first root.
                prevNode = VisualSysConfigurationTree.Count > 0 ? VisualSysConfigurationTree[0] : null;
                foreach (VisualTreeNode parent in VisualSysConfigurationTree)
                {
                    foreach (VisualTreeNode device_ in parent.Children)
                    {
                        preNodeParent = prevNode;
                        if (device_.DeviceOrFunc.Equals(device))
                        {
                            nodeToFound = device_;
                            break;
                        }
                        else
                        {
                            prevNode = device_;
                        }
                    }
                    if (nodeToFound != null)
                    {
                        // Both the parent's config node and the child's config node are looked up
                        // by instance ID, and the child is removed from the parent's Children
                        // list.
                        LogicalSysConfigurationTree.SearchNodeByInstanceID(parent.DeviceOrFunc.InstanceID).Children.Remove(LogicalSysConfigurationTree.SearchNodeByInstanceID(nodeToFound.DeviceOrFunc.InstanceID));
                        parent.Children.Remove(nodeToFound);
                        SaveConfig();
                        return prevNode;
                    }
                    prevNode = parent;
                }
                return null;
            }
        }
        #endregion

        #region Configuration
        /// <summary>
        /// Rebuilt on every GetDeviceConfigurationTree call.
        /// </summary>
        public VisualTree VisualDeviceConfigurationTree { get; set; }

        /// <summary>
        /// Builds the connect callback handed to DeviceConnectionViewModel. For a controller, it
        /// refreshes the axis list and restores that controller's saved motion list on the main
        /// window's dispatcher, then fires Connect on each axis state machine. The lambda looks up
        /// the dictionary by instance ID when it runs, so it uses whichever view model holds that
        /// ID at that moment.
        /// </summary>
        private Action GenerateConnectionAction(IDevice device)
        {
            Action connectionAc;
            if (device is IServoController)
            {
                connectionAc = new Action(() =>
                {
                    dispatcherService_.MainWindowDispatcher.Invoke(new Action(() =>
                    {
                        try
                        {
                            dictControllerAxisCollections_[device.InstanceID].RefreshAxisesList();
                            MotionRecordingHelper helper = GetLastMotionRecord(device.InstanceID);
                            if (helper != null)
                            {
                                // 加载完所有轴之后，需要执行存储的 Motion 配置操作
                                try
                                {
                                    // The restore's success flag and message are not inspected
                                    // here; only a thrown exception is logged.
                                    bool bResult = false;
                                    string sResult = "";
                                    dictControllerAxisCollections_[device.InstanceID].SingleAxisMotionVM.RestoreMotionList(helper, ref bResult, ref sResult);
                                }
                                catch (Exception ex)
                                {
                                    Logger_.Error(ex);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger_.Error(ex);
                        }
                    }));
                    // Invoke blocks until the dispatcher work finishes, so the axis list is
                    // already refreshed when Connect is fired. Errors in this loop are not caught
                    // here.
                    foreach (AxisController axisController in dictControllerAxisCollections_[device.InstanceID].AxisesList)
                    {
                        axisController.StateMachine.Fire(AxisStateTriggers.Connect);
                    }
                });
            }
            else
            {
                connectionAc = null; // a device without axes has nothing to do after it connects
            }
            return connectionAc;
        }
        /// <summary>
        /// Builds the disconnect callback for a controller. It first saves all motion lists, then
        /// for each axis halts all motions when allowed, halts the axis if it is moving and fires
        /// Disconnect. Last, on the dispatcher, it stops monitoring and clears the axis list.
        /// </summary>
        private Action GenerateDisconnectionAction(IDevice device)
        {
            Action disconnectionAc;
            if (device is IServoController)
            {
                disconnectionAc = new Action(() =>
                {
                    // Saving must come before AxisesList.Clear below. Once the list is empty, this
                    // controller's file is skipped until it reconnects.
                    SaveLastMotionRecord();
                    foreach (AxisController axisController in dictControllerAxisCollections_[device.InstanceID].AxisesList)
                    {
                        if (dictControllerAxisCollections_[device.InstanceID].SingleAxisMotionVM.HaltAllMotionCommand.CanExecute(null))
                        {
                            dictControllerAxisCollections_[device.InstanceID].SingleAxisMotionVM.HaltAllMotionCommand.Execute(null);
                        }
                        if (axisController.StateMachine.IsInState(AxisStates.Moving))
                        {
                            axisController.HaltCommand.Execute(null);
                        }
                        axisController.StateMachine.Fire(AxisStateTriggers.Disconnect);
                    }
                    dispatcherService_.MainWindowDispatcher.Invoke(new Action(() =>
                    {
                        dictControllerAxisCollections_[device.InstanceID].AbortMonitor();
                        dictControllerAxisCollections_[device.InstanceID].AxisesList.Clear();
                    }));
                });
            }
            else
            {
                disconnectionAc = null; // nor before it disconnects
            }
            return disconnectionAc;
        }
        /// <summary>
        /// Recursive copy at full depth for the configuration page. It shares the device objects
        /// and menus, creates new connection views with fresh view models and callbacks, and leaves
        /// DetailView unset.
        /// </summary>
        private void CloneVisualTreeForDevConf(BindingList<VisualTreeNode> visualTreeNodesSour, BindingList<VisualTreeNode> visualTreeNodesTarg)
        {
            foreach (VisualTreeNode node_i in visualTreeNodesSour)
            {
                VisualTreeNode node = new VisualTreeNode();
                node.Description = node_i.Description;
                node.DeviceOrFunc = node_i.DeviceOrFunc;
                node.Menu = node_i.Menu;
                IDeviceConnectionView deviceConnectionView = objectManagerService_.Resolve<IDeviceConnectionView>();
                deviceConnectionView.DataContext = new DeviceConnectionViewModel(node_i.DeviceOrFunc as IDevice,
                        objectManagerService_,
                        GenerateConnectionAction(node_i.DeviceOrFunc as IDevice),
                        GenerateDisconnectionAction(node_i.DeviceOrFunc as IDevice));
                node.SummaryView = deviceConnectionView;
                node.Children = new BindingList<VisualTreeNode>();
                CloneVisualTreeForDevConf(node_i.Children, node.Children);
                visualTreeNodesTarg.Add(node);
            }
        }
        /// <summary>
        /// Replaces VisualDeviceConfigurationTree with a fresh clone on each call, so nodes from an
        /// earlier call are not reused.
        /// </summary>
        public VisualTree GetDeviceConfigurationTree()
        {
            VisualDeviceConfigurationTree = new VisualTree();
            CloneVisualTreeForDevConf(VisualSysConfigurationTree, VisualDeviceConfigurationTree);
            return VisualDeviceConfigurationTree;
        }
        #endregion

        #region Motion
        /// <summary>
        /// Collects controllers and drivers depth-first at any depth. Nodes of other types are
        /// skipped, but their children are still visited. For example, roots [C1 with child D1, C2]
        /// give controllers [C1, C2] and drivers [D1].
        /// </summary>
        public Tuple<List<IServoController>, List<IServoDriver>> IterateAllDevices(BindingList<VisualTreeNode> visualTreeNodesSour)
        {
            List<IServoController> servoControllers = new List<IServoController>();
            List<IServoDriver> servoDrivers = new List<IServoDriver>();
            foreach (VisualTreeNode node_i in visualTreeNodesSour)
            {
                if (node_i.DeviceOrFunc is IServoController)
                    servoControllers.Add(node_i.DeviceOrFunc as IServoController);
                else if (node_i.DeviceOrFunc is IServoDriver)
                    servoDrivers.Add(node_i.DeviceOrFunc as IServoDriver);
                Tuple<List<IServoController>, List<IServoDriver>> tuple = IterateAllDevices(node_i.Children);
                servoControllers.AddRange(tuple.Item1);
                servoDrivers.AddRange(tuple.Item2);
            }
            return Tuple.Create(servoControllers, servoDrivers);
        }
        public VisualTree VisualMotionTree { get; set; }
        /// <summary>
        /// Recursive copy for the motion page. Only controller nodes get a detail view, bound to
        /// their axis collection view model when one exists. No summary view or menu is copied.
        /// </summary>
        private void CloneVisualTreeForDevMotion(BindingList<VisualTreeNode> visualTreeNodesSour, BindingList<VisualTreeNode> visualTreeNodesTarg)
        {
            foreach (VisualTreeNode node_i in visualTreeNodesSour)
            {
                VisualTreeNode node = new VisualTreeNode();
                node.Description = node_i.Description;
                node.DeviceOrFunc = node_i.DeviceOrFunc;
                if (node_i.DeviceOrFunc is IServoController)
                {
                    IControllerAxisCollectionView controllerAxisCollectionView = objectManagerService_.Resolve<IControllerAxisCollectionView>();
                    if (dictControllerAxisCollections_.ContainsKey(node_i.DeviceOrFunc.InstanceID))
                    {
                        controllerAxisCollectionView.DataContext = dictControllerAxisCollections_[node_i.DeviceOrFunc.InstanceID];
                    }
                    node.DetailView = controllerAxisCollectionView;
                }
                node.Children = new BindingList<VisualTreeNode>();
                CloneVisualTreeForDevMotion(node_i.Children, node.Children);
                visualTreeNodesTarg.Add(node);
            }
        }
        /// <summary>
        /// Rebuilds the motion tree as a copy of the system tree followed by two fixed nodes,
        /// SingleAxis and MultiAxis. The shared single-axis view model is created on the first
        /// call, or when VisualTree.Compare returns false for the system tree and the previous
        /// motion tree under a counter of top-level IDevice nodes. That comparison runs before
        /// VisualMotionTree is replaced, so it sees the old tree.
        /// </summary>
        public VisualTree GetDeviceMotionTree()
        {
            bool bSigAxisContextMenuNeedRecreate = !VisualTree.Compare(VisualSysConfigurationTree, VisualMotionTree, vt =>
            {
                int sum = 0;
                foreach (var node_i in vt)
                {
                    if (node_i.DeviceOrFunc != null && (node_i.DeviceOrFunc is IDevice))
                    {
                        sum++;
                    }
                }
                return sum;
            });
            VisualMotionTree = new VisualTree();
            CloneVisualTreeForDevMotion(VisualSysConfigurationTree, VisualMotionTree);

            // Controllers are collected from every depth, so the view model sees controllers
            // nested below the root too.
            var tuple = IterateAllDevices(VisualSysConfigurationTree);
            List<IServoController> servoControllers = tuple.Item1;
            List<IServoDriver> servoDrivers = tuple.Item2;
            VisualTreeNode node = new VisualTreeNode();
            node.Description = "SingleAxis";
            // - 单轴运动 -
            ISingleAxisMotionView singleAxisMotionView = objectManagerService_.Resolve<ISingleAxisMotionView>();
            if (SingleAxisMotionViewModel_ == null || bSigAxisContextMenuNeedRecreate)
            {
                SingleAxisMotionViewModel_ = new SingleAxisMotionViewModel(servoControllers, dictControllerAxisCollections_, motionRecordingService_, objectManagerService_);
            }
            // 加载
            if (!MotionListRestored_)
            {
                // MotionListRestored_ is set only after RestoreMotionList returns. A missing file
                // or a thrown exception leaves the restore to be tried again on the next call.
                MotionRecordingHelper helper = GetLastMotionRecord(null);
                if (helper != null)
                {
                    try
                    {
                        bool bResult = true;
                        string sResult = "";
                        SingleAxisMotionViewModel_.RestoreMotionList(helper, ref bResult, ref sResult);
                        MotionListRestored_ = true;
                    }
                    catch (Exception ex)
                    {
                        Logger_.Error(ex);
                    }
                }
            }
            singleAxisMotionView.DataContext = SingleAxisMotionViewModel_;
            node.DetailView = singleAxisMotionView;
            // - menu -
            ContextMenu contextMenu = new ContextMenu();
            // The command reads the field when clicked, so it acts on whichever shared view model
            // is current then, not necessarily the one assigned above.
            contextMenu.Items.Add(new MenuItem()
            {
                Header = "AddMotion",
                Command = new RelayCommand((o) => SingleAxisMotionViewModel_.AddNewMotion())
            });
            node.Menu = contextMenu;
            VisualMotionTree.Add(node);
            // - 多轴运动 -
            VisualTreeNode nodeMulti = new VisualTreeNode();
            nodeMulti.Description = "MultiAxis";
            VisualMotionTree.Add(nodeMulti);

            return VisualMotionTree;
        }
        /// <summary>
        /// A null or empty ID reads the shared record file, and any other ID reads that
        /// controller's own file. Returns null when the file is absent. Deserialization errors
        /// reach the caller.
        /// </summary>
        public MotionRecordingHelper GetLastMotionRecord(string sInstanceID)
        {
            MotionRecordingHelper helper = null;
            ResetMotionListFile(sInstanceID);
            if (File.Exists(MotionListFile_))
            {
                helper = JsonConvert.DeserializeObject<MotionRecordingHelper>(File.ReadAllText(MotionListFile_));
            }
            return helper;
        }
        /// <summary>
        /// Example: ID "c1" gives Configuration\LastMotionRecord_c1.json under the executable's
        /// folder, and a null ID gives Configuration\LastMotionRecord.json.
        /// </summary>
        private void ResetMotionListFile(string sInstanceID)
        {
            if (!String.IsNullOrEmpty(sInstanceID))
            {
                MotionListFile_ = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Configuration\\LastMotionRecord_" + sInstanceID + ".json");
            }
            else
            {
                MotionListFile_ = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Configuration\\LastMotionRecord.json");
            }
        }
        /// <summary>
        /// Writes one file for each controller whose axis list is non-empty, then the shared file
        /// from SingleAxisMotionViewModel_. The shared write does nothing while that view model is
        /// still null.
        /// </summary>
        public void SaveLastMotionRecord()
        {
            string sInstanceID = null;
            foreach (KeyValuePair<string, AxisControllerCollectionViewModel> item in dictControllerAxisCollections_)
            {
                sInstanceID = item.Key;
                if (item.Value.AxisesList.Count > 0) // a list is restored only at a connect, so it is saved only while it has its axes
                    SaveSpecificMotionList(sInstanceID);
            }
            SaveSpecificMotionList(null);
        }
        /// <summary>
        /// Picks the controller's own motion view model, or the shared one for a null or empty ID,
        /// extracts its four parallel string lists and writes them as one MotionRecordingHelper. An
        /// unknown ID or a null view model writes nothing and leaves any existing file as it is.
        /// </summary>
        private void SaveSpecificMotionList(string sInstanceID)
        {
            List<string> listMotionGUIDs, listDeviceIDs, listAxisIndexes, listMotionConfigs;
            SingleAxisMotionViewModel singleAxisMotionVM = null;
            ResetMotionListFile(sInstanceID);
            if (!String.IsNullOrEmpty(sInstanceID))
            {
                if (dictControllerAxisCollections_.ContainsKey(sInstanceID))
                {
                    singleAxisMotionVM = dictControllerAxisCollections_[sInstanceID].SingleAxisMotionVM;
                }
            }
            else
            {
                singleAxisMotionVM = SingleAxisMotionViewModel_;
            }
            if (singleAxisMotionVM != null)
            {
                singleAxisMotionVM.ExtractMotionListAnyay(out listMotionGUIDs, out listDeviceIDs, out listAxisIndexes, out listMotionConfigs);
                MotionRecordingHelper helper = new MotionRecordingHelper()
                {
                    MotionGUIDs = new List<string>(listMotionGUIDs),
                    DeviceIDs = new List<string>(listDeviceIDs),
                    AxisIndexes = new List<string>(listAxisIndexes),
                    MotionConfigs = new List<string>(listMotionConfigs)
                };
                string strJson = JsonConvert.SerializeObject(helper);
                Directory.CreateDirectory(Path.GetDirectoryName(MotionListFile_));
                // Before overwriting, the previous file is kept as a copy whose name ends in a
                // 14-digit yyyyMMddHHmmss stamp before .json.
                if (File.Exists(MotionListFile_))
                {
                    File.Copy(MotionListFile_, MotionListFile_.Replace(".json", $"{DateTime.Now.ToString("yyyyMMddHHmmss")}.json"), true); // a save in the same second replaces that second's backup
                }
                File.WriteAllText(MotionListFile_, strJson);
            }
        }
        /// <summary>
        /// Splits the record by device ID, loads each part into that controller's motion view model
        /// on the given dispatcher and starts its motions. It returns every started task without
        /// awaiting them. Parts whose ID has no axis collection are skipped. A failed restore
        /// throws with its message, by which point tasks for earlier parts are already running.
        /// </summary>
        public List<Task<Exception>> ReplayMotion(object motionRecordingHelper, Dispatcher dispatcher)
        {
            MotionRecordingHelper helper = motionRecordingHelper as MotionRecordingHelper;
            List<Task<Exception>> tasksAll = new List<Task<Exception>>();
            bool bResult = true;
            string sResult = "";
            List<MotionRecordingHelper> spllited = helper.SplitByDevID();
            foreach (var spl_i in spllited)
            {
                //  设备 MyID
                string sDevID = spl_i.DeviceIDs[0];
                // The part's first DeviceID selects which controller's view model replays it.
                if (dictControllerAxisCollections_.ContainsKey(sDevID))
                {
                    // The restore runs on the dispatcher's thread, and its success flag is checked
                    // only after Invoke returns.
                    dispatcher.Invoke(() =>
                    dictControllerAxisCollections_[sDevID].SingleAxisMotionVM.RestoreMotionList(spl_i, ref bResult, ref sResult));
                    if (!bResult)
                    {
                        throw new Exception(sResult);
                    }
                    // Tasks from every part go into one list, so the caller can wait on all
                    // devices together.
                    tasksAll.AddRange(dictControllerAxisCollections_[sDevID].SingleAxisMotionVM.RunAllMotionAsync());
                }
            }
            return tasksAll;
        }
        #endregion

        #region Monitor

        public VisualTree VisualMonitorTree { get; set; }
        /// <summary>
        /// Recursive copy for the monitor page. Only controller nodes get a monitor detail view,
        /// bound to the same axis collection view model used on the motion page.
        /// </summary>
        private void CloneVisualTreeForDevMonitor(BindingList<VisualTreeNode> visualTreeNodesSour, BindingList<VisualTreeNode> visualTreeNodesTarg)
        {
            foreach (VisualTreeNode node_i in visualTreeNodesSour)
            {
                VisualTreeNode node = new VisualTreeNode();
                node.Description = node_i.Description;
                node.DeviceOrFunc = node_i.DeviceOrFunc;
                if (node_i.DeviceOrFunc is IServoController)
                {
                    IControllerAxisCollectionMonitorView controllerAxisCollectionView = objectManagerService_.Resolve<IControllerAxisCollectionMonitorView>();
                    if (dictControllerAxisCollections_.ContainsKey(node_i.DeviceOrFunc.InstanceID))
                    {
                        controllerAxisCollectionView.DataContext = dictControllerAxisCollections_[node_i.DeviceOrFunc.InstanceID];
                    }
                    node.DetailView = controllerAxisCollectionView;
                }
                node.Children = new BindingList<VisualTreeNode>();
                CloneVisualTreeForDevMonitor(node_i.Children, node.Children);
                visualTreeNodesTarg.Add(node);
            }
        }
        /// <summary>
        /// Replaces VisualMonitorTree with a fresh clone on each call.
        /// </summary>
        public VisualTree GetDeviceMonitorTree()
        {
            VisualMonitorTree = new VisualTree();
            CloneVisualTreeForDevMonitor(VisualSysConfigurationTree, VisualMonitorTree);
            return VisualMonitorTree;
        }
        /// <summary>
        /// Returns the controller's scope view as a Window without showing it. Returns null when
        /// the device has no axis collection or the view is not a Window.
        /// </summary>
        public Window TryShowOscilloscope(IDevice device)
        {
            Window window = null;
            if (dictControllerAxisCollections_.ContainsKey(device.InstanceID))
            {
                window = dictControllerAxisCollections_[device.InstanceID].ScopeVM.View as Window;
            }
            else
            {
                window = null;
            }
            return window;
        }

        #endregion

        #region Exit
        /// <summary>
        /// Finalizes every axis collection view model. The dictionary, trees and files are left
        /// untouched, and no motion list is saved here.
        /// </summary>
        public void Exit()
        {
            foreach (var item in dictControllerAxisCollections_)
            {
                item.Value?.Finalize(null);
            }
        }
        #endregion

        #region SingleMotionVM, Used in plugin-interaction
        /// <summary>
        /// Builds a separate single-axis motion view model for one controller, sharing the axis
        /// collection dictionary, and returns it as object. Drivers and any other device type throw
        /// NotSupportedException.
        /// </summary>
        public object GenerateSingleAxisMotionVM(IDevice device)
        {
            if (device is IServoController)
            {
                return new SingleAxisMotionViewModel(device as IServoController, dictControllerAxisCollections_,
                    motionRecordingService_, objectManagerService_);
            }
            else if (device is IServoDriver)
            {
                throw new NotSupportedException();
            }
            else
                throw new NotSupportedException();
        }
        /// <summary>
        /// Adds a motion to that controller's own motion view model. A device without an axis
        /// collection is ignored.
        /// </summary>
        public void AddNewMotion(IDevice device)
        {
            if (dictControllerAxisCollections_.ContainsKey(device.InstanceID))
            {
                dictControllerAxisCollections_[device.InstanceID].SingleAxisMotionVM.AddNewMotion();
            }
        }
        #endregion
    }
}
