/*
 * Runs the main window of a tool that configures, moves and monitors servo controllers and
 * drivers. The constructor loads the locale and its translation table. It hooks the window close
 * and UI-thread idle events, then calls InitMenus, which registers named commands, context menus
 * and the menu tree. Last it loads the system configuration tree. Four tree modes (system
 * configuration, device configuration, motion and monitor) each hold a VisualTree and a selected
 * node; a selection setter pushes that node's view into DetailView or MonitorView and records its
 * device in SelectedDev_, which the oscilloscope command reads. DeviceTreeForConfigState is
 * created in InitMenus and is fired by the mode and selection setters, so InitMenus must run
 * before any of those setters.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Numerics;
using System.Reflection;
using System.Threading.Tasks;
using System.Waf.Applications;
using DalviRel.A.Enums;
using DalviRel.A.Views;
using DalviRel.I.Services.AppServices;
using DalviRel.I.Services.DomainServices;
using MYLibrary.ClassFeatures;
using MYLibrary.Functions;
using MYLibrary.Extensions;
using MYLibrary.Localization;
using DalviRel.I.BaseClasses;
using DalviRel.Interfaces;
using MYLibrary.Bindings;
using MYLibrary.Bindings.Commands;
using DalviRel.Servo;
using System.Configuration;
using DalviRel.A.StateMachines;
using System.Windows.Controls;
using System.Windows;
using DalviRel.I;
using NLog;
using System.Windows.Threading;

namespace DalviRel.A.ViewModels
{
    /// <summary>
    /// View model behind IMainWindow. It holds the four device trees and their selections, and the
    /// commands bound from menus and context menus. When the constructor returns early in the
    /// designer, every service field stays null.
    /// </summary>
    public class MainWindowViewModel : WindowViewModel<IMainWindow>, IMainWindowViewModel
    {
        /// <summary>
        /// Logger named "Main". The command bodies built in InitMenus catch their exceptions and
        /// record them here rather than letting them reach the binding.
        /// </summary>
        public NLog.Logger MainLogger { get; set; } = NLog.LogManager.GetLogger("Main");

        #region vars

        /// <summary>
        /// Log window currently shown, or null. The ViewLog command sets it, and LogWindow_Closing
        /// clears it together with LogViewAlive, so the command can open a new window afterwards.
        /// </summary>
        private Window logWindow_ = null;
        /// <summary>
        /// Child windows currently open (the log and oscilloscope windows). Each one is added when
        /// shown and removed by its own Closing handler.
        /// </summary>
        private List<Window> lstWinInOpen_ = new List<Window>();
        private string _WindowTitle = "DalviRel";
        private bool _LogViewAlive = false;
        private string _sSoftwarestatus = "Empty.";
        /// <summary>
        /// True while a device configuration view is shown. Configure and AddMotion cannot execute
        /// while it is set, and ReleaseDetailViewCommand clears it after a save or a reset.
        /// </summary>
        private bool DevConfigViewVis_ = false;
        private bool DetailViewDisabled_ = false;
        /// <summary>
        /// Name of an EnumReleaseDetailViewInfo value that ReleaseDetailViewCommand parses to
        /// choose its action. Only SaveConfig has a case there.
        /// </summary>
        private string ReleaseInfo_ = EnumReleaseDetailViewInfo.SaveConfig.ToString();
        private object DevConfigView_;
        private object DetailView_;
        private object MonitorView_;
        private object ScopeView_;
        /// <summary>
        /// When true, the configuration tree is locked. Configure sets it, as does the callback
        /// handed to the device's config view, and ReleaseDetailViewCommand clears it.
        /// </summary>
        private bool TreeDisabled_;

        #endregion
        /// <summary>
        /// Services handed to the constructor. They stay null when the designer check returns
        /// before they are stored.
        /// </summary>
        private IObjectManagerService objectManagerService_;
        private IDeviceManagerService deviceManagerService_;
        private IContextMenuManagerService contextMenuService_;
        private ICommandManagerService commandService_;
        private IMotionRecordingService motionRecordingService_;
        private IMessageService messageService_;
        private IDispatcherService dispatcherService_;

        public string Description { get; set; }
        /// <summary>
        /// UI dispatcher of the main window, taken from the view in the constructor. ReplayMotion
        /// passes it to the device manager from a worker thread.
        /// </summary>
        public Dispatcher MainDispatcher { get; set; }

        /// <summary>
        /// Set to false in OnClosing, only after the user confirms the quit.
        /// </summary>
        private bool bAppRunning_ = true;

        public MainWindowViewModel(IObjectManagerService objectManagerService,
            IDeviceManagerService deviceManagerService,
            IContextMenuManagerService contextMenuService,
            ICommandManagerService commandService,
            IMotionRecordingService motionRecordingService,
            IMessageService messageService,
            IDispatcherService dispatcherService,
            IMainWindow view)
             : base(view)
        {
            // In the WPF designer, nothing is stored or initialised, so no service is called from
            // design-time rendering.
            if (System.ComponentModel.DesignerProperties.GetIsInDesignMode(new System.Windows.DependencyObject()))
                return;
            objectManagerService_ = objectManagerService;
            deviceManagerService_ = deviceManagerService;
            contextMenuService_ = contextMenuService;
            commandService_ = commandService;
            motionRecordingService_ = motionRecordingService;
            messageService_ = messageService;
            dispatcherService_ = dispatcherService;

            // The locale is loaded before InitMenus, so the context menu headers built there are
            // translated with the configured culture.
            LoadConfiguration();

            Login();

            view.Closed += HandleClosed;
            // The view is cast to Window to reach its Dispatcher, so the view passed in must be a
            // Window.
            MainDispatcher = ((Window)view).Dispatcher;

            // Guarunteed to be called when all pending work in UI thread is completed.
            System.Windows.Interop.ComponentDispatcher.ThreadIdle += ComponentDispatcher_ThreadIdle;
            // The dispatcher service gets the main dispatcher here, before LoadDevices generates
            // any device.
            dispatcherService_.MainWindowDispatcher = MainDispatcher;

            // InitMenus creates DeviceTreeForConfigState. It must run before the assignment below,
            // because the InSysConfigurationMode setter calls CanFire and Fire on that state
            // machine.
            InitMenus();
            LoadDevices();
            // The window starts in system configuration mode. The backing field was false, so no
            // deselection happens, and SwitchToSysConfMode is fired only if the state machine can
            // accept it.
            InSysConfigurationMode = true;
        }


        /// <summary>
        /// Gives the message service its idle turn each time the UI thread's component dispatcher
        /// goes idle.
        /// </summary>
        private void ComponentDispatcher_ThreadIdle(object sender, EventArgs e)
        {
            messageService_.Idle();
        }

        /// <summary>
        /// First builds the device objects from the stored configuration, then takes the system
        /// configuration tree from the device manager and binds it.
        /// </summary>
        private void LoadDevices()
        {
            deviceManagerService_.GenerateDevicesFromConfig();
            VisualSysConfigurationTree = deviceManagerService_.GetSystemConfigurationTree();
        }

        /// <summary>
        /// Opens the log window as soon as the main window has loaded, by running the ViewLog
        /// command registered in InitMenus.
        /// </summary>
        protected override void OnLoaded()
        {
            commandService_[EnumCommandID.ViewLog.ToString()].Execute(null);
        }

        /// <summary>
        /// Asks for confirmation with translated texts. Returning false cancels the close. On Yes,
        /// it marks the application as stopping, saves the last motion record and exits the device
        /// manager, and only then lets the window close.
        /// </summary>
        protected override bool OnClosing()
        {
            bool result = false;

            result = MessageBox.Show(Multilingual.GetTranslation("Quit now?"), Multilingual.GetTranslation("Warning"), MessageBoxButton.YesNo) == MessageBoxResult.Yes;

            if (result == false)
            {
                return false;
            }

            bAppRunning_ = false;

            // The last motion record is saved before Exit, while the device manager is still
            // active.
            deviceManagerService_.SaveLastMotionRecord();
            deviceManagerService_.Exit();

            return true;
        }

        private void Login()
        {
            try
            {
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
                Application.Current.Shutdown();
            }
        }


        /// <summary>
        /// Reads AppLocale from the app settings, falling back to "zh_CN" when it is missing or
        /// empty. It then loads the translation table by reflection from DalviRel.Locale.dll. A
        /// load failure is only shown in a message box; the culture is still set, so the
        /// application starts without that table.
        /// </summary>
        private void LoadConfiguration()
        {
            AppLocale = ConfigurationManager.AppSettings.Get("AppLocale");
            if (string.IsNullOrEmpty(AppLocale))
            {
                AppLocale = "zh_CN";
            }

            //LoadLocaleResource
            try
            {
                Assembly locale = Assembly.LoadFrom("DalviRel.Locale.dll");
                Type multilingualType = locale.GetType("DalviRel.Locale.LocaleResource");
                // GetValue(null) reads a static property, which must hold a dictionary of string
                // dictionaries. A missing type, a missing property or a different value type ends
                // in an exception that the catch below shows.
                Dictionary<string, Dictionary<string, string>> DictLocale = (Dictionary<string, Dictionary<string, string>>)multilingualType.GetProperty("DictLocale").GetValue(null);
                Multilingual.LoadLanguageResource(DictLocale);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }

            Multilingual.SetCulture(AppLocale);
        }

        /// <summary>
        /// Registers the commands under EnumCommandID names. It builds two context menus for
        /// controllers and drivers that reuse those commands, and assembles the six top-level
        /// entries of MenuModel. The add and remove commands are made by
        /// DeviceTreeForConfigState.CreateCommand from a trigger, a body that fills
        /// ObjectTransferPrePost and GoToNextState, and a follow-up that uses
        /// ObjectTransferPrePost. The other commands are plain RelayCommands with their own
        /// can-execute checks.
        /// </summary>
        private void InitMenus()
        {
            DeviceTreeForConfigState = new DeviceConfigTreeStateMachine();

            // Adds a controller under the selected node's device, or under null when nothing is
            // selected, thanks to the null-conditional. A null result means nothing was added, and
            // GoToNextState stays false. On an exception the error is logged and shown, and the
            // tree is fired back to SelectNone.
            commandService_.AddNewItem(EnumCommandID.AddNewController.ToString(), DeviceTreeForConfigState.CreateCommand(DeviceConfigTreeStateTriggers.AddNewController, (o) =>
            {
                try
                {
                    o.ObjectTransferPrePost = deviceManagerService_.AddNewDevice(SelectedSysDevConfig?.DeviceOrFunc, (int)EnumDeviceType.ServoController);
                    o.GoToNextState = o.ObjectTransferPrePost != null;
                }
                catch (Exception ex)
                {
                    MainLogger.Error(ex);
                    MessageBox.Show(ex.ToString());
                    DeviceTreeForConfigState.Fire(DeviceConfigTreeStateTriggers.SelectNone);
                    o.GoToNextState = false;
                }

            }, (o) =>
            {
                // The new device's tree node becomes the selection. Through the
                // SelectedSysDevConfig setter, this fires SelectController or SelectDriver and
                // shows the node's DetailView.
                if (o.ObjectTransferPrePost != null)
                {
                    SelectedSysDevConfig = (VisualTreeNode)o.ObjectTransferPrePost;
                }
            }));

            // Adds a driver under the selected node's device. Here the selection is read without a
            // null check, and on an exception the error is logged and shown without firing
            // SelectNone.
            commandService_.AddNewItem(EnumCommandID.AddNewDriver.ToString(), DeviceTreeForConfigState.CreateCommand(DeviceConfigTreeStateTriggers.AddNewDriver, (o) =>
            {
                try
                {
                    o.ObjectTransferPrePost = deviceManagerService_.AddNewDevice(SelectedSysDevConfig.DeviceOrFunc, (int)EnumDeviceType.ServoDriver);
                    o.GoToNextState = o.ObjectTransferPrePost != null;
                }
                catch (Exception ex)
                {
                    MainLogger.Error(ex);
                    MessageBox.Show(ex.ToString());
                    o.GoToNextState = false;
                }
            }, (o) =>
            {
                if (o.ObjectTransferPrePost != null)
                {
                    SelectedSysDevConfig = (VisualTreeNode)o.ObjectTransferPrePost;
                }
            }));

            // Opens the configuration view of the selected device and locks the tree. The command
            // refuses while the device reports Connected. The callback given to
            // GetViewForConfigNew sets TreeDisabled again when the view invokes it. It is enabled
            // only with a selection and while no configuration view is showing.
            commandService_.AddNewItem(EnumCommandID.Configure.ToString(), new RelayCommand((o) =>
            {
                try
                {
                    if (((IDevice)SelectedSysDevConfig.DeviceOrFunc).Connected)
                    {
                        MessageBox.Show(Multilingual.GetTranslation("Can't config a connected device!"));
                        return;
                    }
                    DevConfigView = ((IDevice)SelectedSysDevConfig.DeviceOrFunc).GetViewForConfigNew(() => { this.TreeDisabled = true; });
                    DevConfigViewVis = true;
                    TreeDisabled = true;
                }
                catch (Exception ex)
                {
                    MainLogger.Error(ex);
                }
            }, o => SelectedSysDevConfig != null && !DevConfigViewVis));

            // Removal asks for confirmation first; answering No leaves both the device and the
            // state unchanged. It then refuses when the device's state machine, looked up by
            // InstanceID in the state machine manager, is in Connected. A device without a
            // registered state machine can be removed. The value returned by RemoveDevice becomes
            // the new selection in the follow-up. GoToNextState is false once the config tree
            // state machine is in SelectedNone.
            commandService_.AddNewItem(EnumCommandID.RemoveDevice.ToString(), DeviceTreeForConfigState.CreateCommand(DeviceConfigTreeStateTriggers.RemoveDevice, (o) =>
            {
                try
                {
                    if (MessageBox.Show(MYLibrary.Localization.Multilingual.GetTranslation("Remove this device?"), "Warning", MessageBoxButton.YesNo) == MessageBoxResult.No)
                    {
                        o.GoToNextState = false;
                        return;
                    }
                    MainLogger.Info("Remove device " + SelectedSysDevConfig.DeviceOrFunc.Description);
                    IStateMachineManagerService stateMachineManager = objectManagerService_.Resolve<IStateMachineManagerService>();
                    var tDev = stateMachineManager.QueryItem(SelectedSysDevConfig.DeviceOrFunc.InstanceID);
                    if (SelectedSysDevConfig.DeviceOrFunc != null && tDev != null && ((DeviceStateMachine)tDev).IsInState(DeviceStates.Connected))
                    {
                        throw new Exception(MYLibrary.Localization.Multilingual.GetTranslation("Can't remove a connected device!"));
                    }

                    o.ObjectTransferPrePost = deviceManagerService_.RemoveDevice(SelectedSysDevConfig.DeviceOrFunc);
                    o.GoToNextState = !DeviceTreeForConfigState.IsInState(DeviceConfigTreeStates.SelectedNone);

                }
                catch (Exception ex)
                {
                    MainLogger.Error(ex);
                    MessageBox.Show(ex.ToString());
                    DeviceTreeForConfigState.Fire(DeviceConfigTreeStateTriggers.SelectNone);
                    o.GoToNextState = false;
                }
            }, o => SelectedSysDevConfig = (VisualTreeNode)o.ObjectTransferPrePost));

            // Adds a motion to the selected device. It uses the same enabling rule as Configure,
            // so it is unavailable while a configuration view is open.
            commandService_.AddNewItem(EnumCommandID.AddMotion.ToString(), new RelayCommand((o) =>
            {
                try
                {
                    deviceManagerService_.AddNewMotion((IDevice)SelectedSysDevConfig.DeviceOrFunc);
                }
                catch (Exception ex)
                {
                    MainLogger.Error(ex);
                }
            }, o => SelectedSysDevConfig != null && !DevConfigViewVis));

            // Resolves the log window from the object manager, makes the main window its owner and
            // places it in the bottom-right corner of the work area. Example: a work area with
            // right 1920 and bottom 1040 and a 400 by 300 window give Left 1520 and Top 740. The
            // command is disabled while LogViewAlive, so at most one log window is open through
            // it.
            commandService_.AddNewItem(EnumCommandID.ViewLog.ToString(), new RelayCommand((o) =>
            {
                try
                {
                    logWindow_ = (Window)objectManagerService_.Resolve<ILogWindow>();
                    logWindow_.Owner = (Window)View;
                    logWindow_.Closing += LogWindow_Closing;
                    var area = SystemParameters.WorkArea;
                    logWindow_.Left = area.Right - logWindow_.Width;
                    logWindow_.Top = area.Bottom - logWindow_.Height;
                    logWindow_.Show();
                    lstWinInOpen_.Add(logWindow_);
                    LogViewAlive = true;
                }
                catch (Exception ex)
                {
                    MainLogger.Error(ex);
                    // If the window was resolved before the failure, LogViewAlive stays true and
                    // the command stays disabled, just as if the window were open.
                    LogViewAlive = logWindow_ != null;
                }
            }, o => !LogViewAlive));

            // Asks the device manager for an oscilloscope window for SelectedDev_ and places it at
            // the right edge, 50 units below the top of the work area. Example: work area right
            // 1920 and window width 600 give Left 1320. Closing the window removes it from
            // lstWinInOpen_.
            commandService_.AddNewItem(EnumCommandID.ShowOscilloscope.ToString(), new RelayCommand((o) =>
            {
                try
                {
                    Window win = deviceManagerService_.TryShowOscilloscope((IDevice)SelectedDev_);

                    win.Owner = (Window)View;
                    var area = SystemParameters.WorkArea;
                    win.Left = area.Right - win.Width;
                    win.Top = area.Top + 50;
                    win.Show();
                    lstWinInOpen_.Add(win);
                    win.Closing += delegate (object s, CancelEventArgs e)
                    {
                        lstWinInOpen_.Remove(win);
                    };

                }
                catch (Exception ex)
                {
                    MainLogger.Error(ex);
                }
            }, o => { bool bEnable = false; bEnable = SelectedDevMonitor != null; bEnable = bEnable || SelectedSysDevConfig != null || SelectedDevConfig != null; bEnable = bEnable && SelectedDev_ != null; if (bEnable) { var ret = deviceManagerService_.TryShowOscilloscope((IDevice)SelectedDev_); bEnable = bEnable && ret != null; } return bEnable; }));


            // The controller and driver context menus have the same four entries, bound to the
            // shared command instances, so their enabling follows each command's can-execute rule.
            // Headers are translated once, here, and are not touched by SwitchCulture.
            ContextMenu contextMenu = new ContextMenu();
            contextMenu.Items.Add(new MenuItem { Header = Multilingual.GetTranslation("Configure"), Command = commandService_[EnumCommandID.Configure.ToString()] });
            contextMenu.Items.Add(new MenuItem { Header = Multilingual.GetTranslation("Remove"), Command = commandService_[EnumCommandID.RemoveDevice.ToString()] });
            contextMenu.Items.Add(new MenuItem { Header = Multilingual.GetTranslation("Add Motion"), Command = commandService_[EnumCommandID.AddMotion.ToString()] });
            contextMenu.Items.Add(new MenuItem { Header = Multilingual.GetTranslation("Oscilloscope"), Command = commandService_[EnumCommandID.ShowOscilloscope.ToString()] });
            contextMenuService_.AddNewItem(EnumContextMenuID.ServoController.ToString(), contextMenu);


            contextMenu = new ContextMenu();
            contextMenu.Items.Add(new MenuItem { Header = Multilingual.GetTranslation("Configure"), Command = commandService_[EnumCommandID.Configure.ToString()] });
            contextMenu.Items.Add(new MenuItem { Header = Multilingual.GetTranslation("Remove"), Command = commandService_[EnumCommandID.RemoveDevice.ToString()] });
            contextMenu.Items.Add(new MenuItem { Header = Multilingual.GetTranslation("Add Motion"), Command = commandService_[EnumCommandID.AddMotion.ToString()] });
            contextMenu.Items.Add(new MenuItem { Header = Multilingual.GetTranslation("Oscilloscope"), Command = commandService_[EnumCommandID.ShowOscilloscope.ToString()] });
            contextMenuService_.AddNewItem(EnumContextMenuID.ServoDriver.ToString(), contextMenu);


            // Menu entries store the raw EnumMenuItem names, which TranslateAllMenuItems reapplies
            // after a culture switch. Most leaves use MenuItemCommand, which parses its parameter
            // as an EnumMenuItem. The device-adding, log and oscilloscope entries reuse the
            // registered commands instead.
            MenuModel = new ObservableCollection<MenuItemViewModel>();

            MenuItemViewModel mivSystem = new MenuItemViewModel { MenuItemName = EnumMenuItem.系统.ToString() };
            mivSystem.MenuItems.Add(new MenuItemViewModel { MenuItemName = EnumMenuItem.登录.ToString(), MenuItemClicked = MenuItemCommand });
            mivSystem.MenuItems.Add(new MenuItemViewModel { MenuItemName = EnumMenuItem.注销.ToString(), MenuItemClicked = MenuItemCommand });
            mivSystem.MenuItems.Add(new MenuItemViewModel { MenuItemName = EnumMenuItem.扫描设备.ToString(), MenuItemClicked = MenuItemCommand });

            // This submenu reuses the AddNewController and AddNewDriver commands, so adding from
            // the menu goes through the same state machine transitions as any other caller.
            MenuItemViewModel mivDevice = new MenuItemViewModel { MenuItemName = EnumMenuItem.添加设备.ToString() };
            mivDevice.MenuItems.Add(new MenuItemViewModel { MenuItemName = EnumMenuItem.控制器.ToString(), MenuItemClicked = commandService_[EnumCommandID.AddNewController.ToString()] });
            mivDevice.MenuItems.Add(new MenuItemViewModel { MenuItemName = EnumMenuItem.驱动器.ToString(), MenuItemClicked = commandService_[EnumCommandID.AddNewDriver.ToString()] });
            mivSystem.MenuItems.Add(mivDevice);

            mivSystem.MenuItems.Add(new MenuItemViewModel { MenuItemName = EnumMenuItem.系统设置.ToString(), MenuItemClicked = MenuItemCommand });

            MenuItemViewModel mivLanguage = new MenuItemViewModel { MenuItemName = EnumMenuItem.Language.ToString() };
            mivLanguage.MenuItems.Add(new MenuItemViewModel { MenuItemName = EnumMenuItem.中文.ToString(), MenuItemClicked = MenuItemCommand });
            mivLanguage.MenuItems.Add(new MenuItemViewModel { MenuItemName = EnumMenuItem.en_US.ToString(), MenuItemClicked = MenuItemCommand });
            mivSystem.MenuItems.Add(mivLanguage);

            mivSystem.MenuItems.Add(new MenuItemViewModel { MenuItemName = EnumMenuItem.退出.ToString(), MenuItemClicked = MenuItemCommand });


            MenuItemViewModel mivView = new MenuItemViewModel { MenuItemName = EnumMenuItem.查看.ToString() };
            MenuItemViewModel mivViewLog = new MenuItemViewModel { MenuItemName = EnumMenuItem.日志.ToString(), MenuItemClicked = commandService_[EnumCommandID.ViewLog.ToString()] };
            mivView.MenuItems.Add(mivViewLog);
            MenuItemViewModel mivController = new MenuItemViewModel { MenuItemName = EnumMenuItem.控制器.ToString() };
            mivView.MenuItems.Add(mivController);
            mivController.MenuItems.Add(new MenuItemViewModel { MenuItemName = EnumMenuItem.历史故障信息.ToString(), MenuItemClicked = MenuItemCommand });
            MenuItemViewModel mivDriver = new MenuItemViewModel { MenuItemName = EnumMenuItem.驱动器.ToString() };
            mivView.MenuItems.Add(mivDriver);
            mivDriver.MenuItems.Add(new MenuItemViewModel { MenuItemName = EnumMenuItem.产品信息.ToString(), MenuItemClicked = MenuItemCommand });
            mivDriver.MenuItems.Add(new MenuItemViewModel { MenuItemName = EnumMenuItem.历史故障信息.ToString(), MenuItemClicked = MenuItemCommand });

            MenuItemViewModel mivPara = new MenuItemViewModel { MenuItemName = EnumMenuItem.参数.ToString() };
            MenuItemViewModel mipController = new MenuItemViewModel { MenuItemName = EnumMenuItem.控制器.ToString() };
            mivPara.MenuItems.Add(mipController);
            mipController.MenuItems.Add(new MenuItemViewModel { MenuItemName = EnumMenuItem.Focus.ToString(), MenuItemClicked = MenuItemCommand });
            mipController.MenuItems.Add(new MenuItemViewModel { MenuItemName = EnumMenuItem.Gate.ToString() });
            MenuItemViewModel mipDriver = new MenuItemViewModel { MenuItemName = EnumMenuItem.驱动器.ToString() };
            mivPara.MenuItems.Add(mipDriver);
            mipDriver.MenuItems.Add(new MenuItemViewModel { MenuItemName = EnumMenuItem.ADC参数.ToString(), MenuItemClicked = MenuItemCommand });
            MenuItemViewModel mipServo = new MenuItemViewModel { MenuItemName = EnumMenuItem.伺服参数.ToString() };
            mipDriver.MenuItems.Add(mipServo);
            mipServo.MenuItems.Add(new MenuItemViewModel { MenuItemName = EnumMenuItem.在线伺服参数.ToString(), MenuItemClicked = MenuItemCommand });
            mipServo.MenuItems.Add(new MenuItemViewModel { MenuItemName = EnumMenuItem.离线伺服参数.ToString(), MenuItemClicked = MenuItemCommand });
            mipServo.MenuItems.Add(new MenuItemViewModel { MenuItemName = EnumMenuItem.参数对比.ToString(), MenuItemClicked = MenuItemCommand });
            mipDriver.MenuItems.Add(new MenuItemViewModel { MenuItemName = EnumMenuItem.对象字典.ToString(), MenuItemClicked = MenuItemCommand });

            MenuItemViewModel mivFeature = new MenuItemViewModel { MenuItemName = EnumMenuItem.功能.ToString() };
            // Start is enabled only when not recording, finish only while recording, and replay
            // only when not recording. A replay therefore cannot begin during an active recording.
            mivFeature.MenuItems.Add(new MenuItemViewModel
            {
                MenuItemName = EnumMenuItem.录制动作.ToString(),
                MenuItemClicked = new RelayCommand(
                (o) => StartRecording(),
                (o) => !motionRecordingService_.InRecording
                )
            });
            mivFeature.MenuItems.Add(new MenuItemViewModel
            {
                MenuItemName = EnumMenuItem.结束录制.ToString(),
                MenuItemClicked = new RelayCommand(
                (o) => FinishRecording(),
                (o) => motionRecordingService_.InRecording
                )
            });
            // The async lambda returns to the UI thread at the first await. The replay itself runs
            // on a pool thread inside ReplayMotion.
            mivFeature.MenuItems.Add(new MenuItemViewModel
            {
                MenuItemName = EnumMenuItem.重放动作.ToString(),
                MenuItemClicked = new RelayCommand(async (o) => await ReplayMotion(),
                (o) => !motionRecordingService_.InRecording)
            });

            MenuItemViewModel mimController = new MenuItemViewModel { MenuItemName = EnumMenuItem.控制器.ToString() };
            mivFeature.MenuItems.Add(mimController);
            mimController.MenuItems.Add(new MenuItemViewModel { MenuItemName = EnumMenuItem.IO控制.ToString(), MenuItemClicked = MenuItemCommand });
            mimController.MenuItems.Add(new MenuItemViewModel { MenuItemName = EnumMenuItem.回零.ToString() });
            mimController.MenuItems.Add(new MenuItemViewModel { MenuItemName = EnumMenuItem.运动.ToString() });
            MenuItemViewModel mimDriver = new MenuItemViewModel { MenuItemName = EnumMenuItem.驱动器.ToString() };
            mivFeature.MenuItems.Add(mimDriver);
            mimDriver.MenuItems.Add(new MenuItemViewModel { MenuItemName = EnumMenuItem.软复位.ToString(), MenuItemClicked = MenuItemCommand });

            MenuItemViewModel mivTool = new MenuItemViewModel { MenuItemName = EnumMenuItem.工具.ToString() };
            mivTool.MenuItems.Add(new MenuItemViewModel { MenuItemName = EnumMenuItem.固件升级.ToString(), MenuItemClicked = MenuItemCommand });
            // Starts a process from a fixed System32 path; it does not check whether that file
            // exists.
            mivTool.MenuItems.Add(new MenuItemViewModel
            {
                MenuItemName = EnumMenuItem.虚拟键盘.ToString(),
                MenuItemClicked = new RelayCommand(o =>
                {
                    System.Diagnostics.Process.Start(@"C:\Windows\System32\osk.exe");
                })
            });
            // Shares the oscilloscope command instance with the context menus, so it is enabled
            // and disabled under the same rule.
            mivTool.MenuItems.Add(new MenuItemViewModel { MenuItemName = EnumMenuItem.示波器.ToString(), MenuItemClicked = commandService_[EnumCommandID.ShowOscilloscope.ToString()] });

            MenuItemViewModel mivHelp = new MenuItemViewModel { MenuItemName = EnumMenuItem.帮助.ToString() };
            mivHelp.MenuItems.Add(new MenuItemViewModel { MenuItemName = EnumMenuItem.手册.ToString(), MenuItemClicked = MenuItemCommand });
            mivHelp.MenuItems.Add(new MenuItemViewModel { MenuItemName = EnumMenuItem.关于.ToString(), MenuItemClicked = MenuItemCommand });


            // The top-level menu order comes from this insertion order.
            MenuModel.Add(mivSystem);
            MenuModel.Add(mivView);
            MenuModel.Add(mivPara);
            MenuModel.Add(mivFeature);
            MenuModel.Add(mivTool);
            MenuModel.Add(mivHelp);
        }

        /// <summary>
        /// Sets the recording flag and then clears the service, so each recording starts from an
        /// empty record list.
        /// </summary>
        private void StartRecording()
        {
            motionRecordingService_.InRecording = true;
            motionRecordingService_.Clear();
        }

        /// <summary>
        /// The open dialog runs on the calling UI thread, and loading and replay run in Task.Run.
        /// Each record is replayed in order: the device manager returns a set of tasks, reading
        /// each task's Result waits for it, and a non-null exception result throws, which stops the
        /// rest of the replay. That exception is only logged. If the dialog is cancelled, the
        /// returned task does nothing.
        /// </summary>
        private Task ReplayMotion()
        {
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog(); // shown on the UI thread, as the shell's dialog needs
            bool bFileChosen = dialog.ShowDialog() == true;
            return Task.Run(() =>
            {
                try
                {
                    if (bFileChosen)
                    {
                        motionRecordingService_.Load(dialog.FileName);

                        foreach (var r in motionRecordingService_)
                        {
                            // MainDispatcher is passed in because this loop runs off the UI
                            // thread.
                            var tasks = deviceManagerService_.ReplayMotion(r, MainDispatcher);
                            foreach (Task<Exception> t in tasks)
                            {
                                if (t.Result != null)
                                    throw new Exception("Failed to replay the record!");
                                t.Wait();
                            }
                        }

                    }
                }
                catch (Exception ex)
                {
                    MainLogger.Error(ex);
                }
            });
        }

        /// <summary>
        /// Stops recording before showing the save dialog. Cancelling the dialog still ends the
        /// recording, and the records then remain only in the service.
        /// </summary>
        private void FinishRecording()
        {
            if (motionRecordingService_.InRecording)
            {
                motionRecordingService_.InRecording = false;
                Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog();

                if (dialog.ShowDialog() == true)
                    motionRecordingService_.Save(dialog.FileName);
            }
        }

        /// <summary>
        /// Clears the alive flag and drops the window reference, so the ViewLog command becomes
        /// executable again.
        /// </summary>
        private void LogWindow_Closing(object sender, CancelEventArgs e)
        {
            LogViewAlive = false;
            lstWinInOpen_.Remove(logWindow_);
            logWindow_ = null;
        }

        /// <summary>
        /// Once the main window has closed, disposes everything gathered in the object manager's
        /// Disposables.
        /// </summary>
        private void HandleClosed(object sender, EventArgs e)
        {
            objectManagerService_.Disposables.Dispose();
        }

        #region properties

        private bool CheckAuthority(EnumUserOperations operation)
        {
            bool result = true;
            return result;
        }

        private ObservableCollection<MenuItemViewModel> _MenuModel;
        public ObservableCollection<MenuItemViewModel> MenuModel
        {
            get { return _MenuModel; }
            set { UpdateProperty(ref _MenuModel, value); }
        }

        private bool _InSysConfigurationMode = false;
        /// <summary>
        /// Going from true to false clears SelectedSysDevConfig after the field is updated. The
        /// selection setter then sees the mode already off and does not fire SelectNone. Entering
        /// the mode fires SwitchToSysConfMode only when CanFire allows it.
        /// </summary>
        public bool InSysConfigurationMode
        {
            set
            {
                bool TreeToSelectNone = false;
                if (_InSysConfigurationMode)
                {
                    if (!value)
                    {
                        TreeToSelectNone = true;
                    }
                }
                UpdateProperty(ref _InSysConfigurationMode, value);

                if (TreeToSelectNone)
                {
                    SelectedSysDevConfig = null;
                }

                if (value)
                {
                    if (DeviceTreeForConfigState.CanFire(DeviceConfigTreeStateTriggers.SwitchToSysConfMode))
                    {
                        DeviceTreeForConfigState.Fire(DeviceConfigTreeStateTriggers.SwitchToSysConfMode);
                    }
                }
            }
            get { return _InSysConfigurationMode; }
        }



        private VisualTree _DeviceTreeForConfig;
        public VisualTree VisualSysConfigurationTree
        {
            set { UpdateProperty(ref _DeviceTreeForConfig, value); }
            get { return _DeviceTreeForConfig; }
        }

        public DeviceConfigTreeStateMachine DeviceTreeForConfigState { set; get; }

        private bool _InDevConfigurationMode;
        /// <summary>
        /// Leaving this mode clears SelectedDevConfig, which also clears DetailView and
        /// SelectedDev_. Entering it fires SwitchToDevConfMode directly, without the CanFire check
        /// that system mode uses.
        /// </summary>
        public bool InDevConfigurationMode
        {
            set
            {
                UpdateProperty(ref _InDevConfigurationMode, value);

                if (!value)
                {
                    SelectedDevConfig = null;
                }
                else
                {
                    DeviceTreeForConfigState.Fire(DeviceConfigTreeStateTriggers.SwitchToDevConfMode);
                }
            }
            get { return _InDevConfigurationMode; }
        }

        private VisualTree _VisualDevConfigurationTree;
        public VisualTree VisualDevConfigurationTree
        {
            set { UpdateProperty(ref _VisualDevConfigurationTree, value); }
            get { return _VisualDevConfigurationTree; }
        }

        private bool _InDevMotionMode = false;
        /// <summary>
        /// Leaving this mode clears SelectedDevMotion and DetailView, but SelectedDev_ is left as
        /// it was, because the motion selection never sets it.
        /// </summary>
        public bool InDevMotionMode
        {
            set
            {
                UpdateProperty(ref _InDevMotionMode, value);

                if (!value)
                {
                    SelectedDevMotion = null;
                }
                else
                {
                    DeviceTreeForConfigState.Fire(DeviceConfigTreeStateTriggers.SwitchToDevMotionMode);
                }
            }
            get { return _InDevMotionMode; }
        }

        private VisualTree _VisualDevMotionTree;
        public VisualTree VisualDevMotionTree
        {
            set { UpdateProperty(ref _VisualDevMotionTree, value); }
            get { return _VisualDevMotionTree; }
        }

        private bool _InDevMonitorMode = false;
        /// <summary>
        /// Entering this mode rebuilds the monitor tree from the device manager every time, rather
        /// than firing a state machine trigger.
        /// </summary>
        public bool InDevMonitorMode
        {
            set
            {
                UpdateProperty(ref _InDevMonitorMode, value);

                if (!value)
                {
                    SelectedDevMonitor = null;
                }
                else
                {
                    VisualDevMonitorTree = deviceManagerService_.GetDeviceMonitorTree();
                }
            }
            get { return _InDevMonitorMode; }
        }

        private VisualTree _VisualDevMonitorTree;
        public VisualTree VisualDevMonitorTree
        {
            set { UpdateProperty(ref _VisualDevMonitorTree, value); }
            get { return _VisualDevMonitorTree; }
        }

        /// <summary>
        /// The title is stored untranslated, and the getter translates it on every read.
        /// </summary>
        public string WindowTitle
        {
            set { UpdateProperty(ref _WindowTitle, value); }
            get { return Multilingual.GetTranslation(_WindowTitle); }
        }

        public bool LogViewAlive
        {
            set { UpdateProperty(ref _LogViewAlive, value); }
            get { return _LogViewAlive; }
        }

        private string _AppLocale = null;

        public string AppLocale
        {
            set { UpdateProperty(ref _AppLocale, value); }
            get { return _AppLocale; }
        }


        public string SoftwareStatus
        {
            set { UpdateProperty(ref _sSoftwarestatus, value); }
            get { return _sSoftwarestatus; }
        }

        public bool DevConfigViewVis
        {
            set { UpdateProperty(ref DevConfigViewVis_, value); }
            get { return DevConfigViewVis_; }
        }

        public object DevConfigView
        {
            set { UpdateProperty(ref DevConfigView_, value); }
            get { return DevConfigView_; }
        }

        public object DetailView
        {
            set { UpdateProperty(ref DetailView_, value); }
            get { return DetailView_; }
        }

        public object MonitorView
        {
            set { UpdateProperty(ref MonitorView_, value); }
            get { return MonitorView_; }
        }

        public object ScopeView
        {
            set { UpdateProperty(ref ScopeView_, value); }
            get { return ScopeView_; }
        }
        public bool TreeDisabled
        {
            set { UpdateProperty(ref TreeDisabled_, value); }
            get { return TreeDisabled_; }
        }
        public bool DetailViewDisabled
        {
            set { UpdateProperty(ref DetailViewDisabled_, value); }
            get { return DetailViewDisabled_; }
        }


        public string ReleaseInfo
        {
            set { UpdateProperty(ref ReleaseInfo_, value); }
            get { return ReleaseInfo_; }
        }

        /// <summary>
        /// Device behind the latest selection in the system config, device config or monitor tree;
        /// the motion tree does not set it. It is read by the oscilloscope command and each of its
        /// can-execute checks.
        /// </summary>
        private IDistinguishable SelectedDev_ = null;

        private VisualTreeNode _SelectedSysDevConfig = null;
        /// <summary>
        /// A null value clears the detail view, and fires SelectNone only while in system
        /// configuration mode. A device implementing IServoController fires SelectController and is
        /// checked first, so a device implementing both interfaces counts as a controller. An
        /// IServoDriver fires SelectDriver. Any other type shows a message and clears SelectedDev_,
        /// while the node stays selected and DetailView keeps its previous content.
        /// </summary>
        public VisualTreeNode SelectedSysDevConfig
        {
            set
            {
                UpdateProperty(ref _SelectedSysDevConfig, value);
                if (value == null)
                {
                    DetailView = null;
                    SelectedDev_ = null;
                    if (InSysConfigurationMode)
                    {
                        DeviceTreeForConfigState.Fire(DeviceConfigTreeStateTriggers.SelectNone);
                    }
                }
                else
                {
                    DetailViewDisabled = false;
                    SelectedDev_ = value.DeviceOrFunc;
                    if (SelectedDev_ as IServoController != null)
                    {
                        DeviceTreeForConfigState.Fire(DeviceConfigTreeStateTriggers.SelectController);
                        DetailView = value.DetailView;
                    }
                    else if (SelectedDev_ as IServoDriver != null)
                    {
                        DeviceTreeForConfigState.Fire(DeviceConfigTreeStateTriggers.SelectDriver);
                        DetailView = value.DetailView;
                    }
                    else
                    {
                        MessageBox.Show(String.Format("Can't find the type of the selection! {0}", SelectedDev_.GetType()));
                        SelectedDev_ = null;
                    }
                }
            }
            get { return _SelectedSysDevConfig; }
        }

        private VisualTreeNode _SelectedDevConfig = null;
        /// <summary>
        /// Asks the device for a new parameter-setting view on every selection, rather than using
        /// the node's own DetailView. The device behind the node must implement IDevice.
        /// </summary>
        public VisualTreeNode SelectedDevConfig
        {
            set
            {
                UpdateProperty(ref _SelectedDevConfig, value);
                if (value != null)
                {
                    DetailView = ((IDevice)value.DeviceOrFunc).GetViewForParaSetting();
                    DetailViewDisabled = false;
                    SelectedDev_ = value.DeviceOrFunc;
                }
                else
                {
                    DetailView = null;
                    SelectedDev_ = null;
                }
            }
            get { return _SelectedDevConfig; }
        }

        private VisualTreeNode _SelectedDevMotion = null;
        /// <summary>
        /// Shows the node's own DetailView. SelectedDev_ is not changed, so the oscilloscope target
        /// stays whatever another tree set.
        /// </summary>
        public VisualTreeNode SelectedDevMotion
        {
            set
            {
                UpdateProperty(ref _SelectedDevMotion, value);
                if (value != null)
                {
                    DetailView = value.DetailView;
                    DetailViewDisabled = false;
                }
                else
                {
                    DetailView = null;
                }
            }
            get { return _SelectedDevMotion; }
        }

        private VisualTreeNode _SelectedDevMonitor = null;
        /// <summary>
        /// Writes MonitorView rather than DetailView, so selecting in the monitor tree leaves the
        /// detail pane as it is.
        /// </summary>
        public VisualTreeNode SelectedDevMonitor
        {
            set
            {
                UpdateProperty(ref _SelectedDevMonitor, value);
                if (value != null)
                {
                    MonitorView = value.DetailView;
                    SelectedDev_ = value.DeviceOrFunc;
                }
                else
                {
                    MonitorView = null;
                    SelectedDev_ = null;
                }
            }
            get { return _SelectedDevMonitor; }
        }


        private RelayCommand _MenuItemCommand = null;
        /// <summary>
        /// Created on first read and then shared by every plain menu entry. The string parameter is
        /// parsed to EnumMenuItem. The 中文 entry switches to "zh_CN", while the en_US entry passes
        /// its own name as the culture code. The other cases show the parameter in a message box.
        /// </summary>
        public RelayCommand MenuItemCommand
        {
            get
            {
                if (_MenuItemCommand == null)
                {
                    _MenuItemCommand = new RelayCommand((param) =>
                    {
                        switch (StringExtensions.ToEnum<EnumMenuItem>((string)param))
                        {
                            case EnumMenuItem.登录: MessageBox.Show(param.ToString()); break;
                            case EnumMenuItem.注销: MessageBox.Show(param.ToString()); break;
                            case EnumMenuItem.退出: MessageBox.Show(param.ToString()); break;
                            case EnumMenuItem.中文: SwitchCulture("zh_CN"); break;
                            case EnumMenuItem.en_US: SwitchCulture((string)param); break;
                            default: MessageBox.Show(param.ToString()); break;
                        }
                    }, o => false);

                }
                return _MenuItemCommand;
            }
        }


        private RelayCommand _ReleaseDetailViewCommand = null;
        /// <summary>
        /// Acts on ReleaseInfo when the config view is released. Yes refreshes the selected
        /// device's stored configuration and saves it; No resets that device's configuration. Both
        /// unlock the tree and hide the config view. Cancel leaves the view open and the tree
        /// locked. A ReleaseInfo other than SaveConfig does nothing.
        /// </summary>
        public RelayCommand ReleaseDetailViewCommand
        {
            get
            {
                if (_ReleaseDetailViewCommand == null)
                {
                    _ReleaseDetailViewCommand = new RelayCommand((param) =>
                    {
                        var ret = MessageBoxResult.None;
                        switch (StringExtensions.ToEnum<EnumReleaseDetailViewInfo>(ReleaseInfo))
                        {
                            case EnumReleaseDetailViewInfo.SaveConfig:
                                ret = MessageBox.Show(MYLibrary.Localization.Multilingual.GetTranslation("Save Config?"), "Warning", MessageBoxButton.YesNoCancel);
                                if (ret == MessageBoxResult.Yes)
                                {
                                    deviceManagerService_.RefreshSysDevConfig(SelectedSysDevConfig.DeviceOrFunc);
                                    deviceManagerService_.SaveConfig();
                                    TreeDisabled = false;
                                    DevConfigViewVis = false;
                                }
                                else if (ret == MessageBoxResult.No)
                                {
                                    deviceManagerService_.ResetSysDevConfig(SelectedSysDevConfig.DeviceOrFunc);
                                    TreeDisabled = false;
                                    DevConfigViewVis = false;
                                }
                                else
                                {
                                    break;
                                }
                                break;
                        }

                    });

                }
                return _ReleaseDetailViewCommand;
            }
        }

        private RelayCommand _GenerateDevConfigTreeCommand = null;
        /// <summary>
        /// Asks the device manager for a new device configuration tree on each run and binds it,
        /// replacing the previous tree.
        /// </summary>
        public RelayCommand GenerateDevConfigTreeCommand
        {
            get
            {
                if (_GenerateDevConfigTreeCommand == null)
                {
                    _GenerateDevConfigTreeCommand = new RelayCommand((param) =>
                    {
                        VisualDevConfigurationTree = deviceManagerService_.GetDeviceConfigurationTree();
                    });

                }
                return _GenerateDevConfigTreeCommand;
            }
        }

        private RelayCommand _GenerateDevMotionTreeCommand = null;
        /// <summary>
        /// Asks the device manager for a new motion tree on each run and binds it, replacing the
        /// previous tree.
        /// </summary>
        public RelayCommand GenerateDevMotionTreeCommand
        {
            get
            {
                if (_GenerateDevMotionTreeCommand == null)
                {
                    _GenerateDevMotionTreeCommand = new RelayCommand((param) =>
                    {
                        VisualDevMotionTree = deviceManagerService_.GetDeviceMotionTree();
                    });

                }
                return _GenerateDevMotionTreeCommand;
            }
        }


        #endregion


        #region Method


        /// <summary>
        /// Writes the same AppLocale key that LoadConfiguration reads, so the choice also applies
        /// at the next start. It then sets the culture, retranslates the controls tracked by
        /// SharedFunctions, and finally refreshes the menu names.
        /// </summary>
        private void SwitchCulture(string param)
        {
            SharedFunctions.AddOrUpdateAppSettings("AppLocale", param);
            Multilingual.SetCulture(param);
            SharedFunctions.TranslateTextInControlInHistory();
            TranslateAllMenuItems(MenuModel);

        }

        /// <summary>
        /// Reassigns each item's MenuItemName from its MenuItemRawName and recurses into its
        /// submenus, so every level of the tree is refreshed after a culture change.
        /// </summary>
        private void TranslateAllMenuItems(ObservableCollection<MenuItemViewModel> MenuModel)
        {
            foreach (var item in MenuModel)
            {
                item.MenuItemName = item.MenuItemRawName;
                TranslateAllMenuItems(item.MenuItems);
            }
        }



        #endregion
    }
}
