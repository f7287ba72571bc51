/*
 * Drives an oscilloscope-style sampling window for one device: it holds the sampling settings the
 * view binds to, builds a time plot, an FFT plot and a couple plot, and runs sampling on a worker
 * thread. Starting runs the Start transition, resets the record counters, sets up the device's
 * sample channels, resets the channel series and assigns plot axes. It then loops reading blocks
 * of samples and publishing each parsed record through the message service until the state machine
 * leaves Running. A record counter is shared under a lock with RefreshStatus, which runs on the
 * message service's idle events to update the time and rate texts.
 */
using DalviRel.Servo;
using NLog;
using ScottPlot;
using ScottPlot.Plottable;
using Stateless;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Reactive.Concurrency;
using Newtonsoft.Json;
using MYLibrary.Extensions;
using MYLibrary.Bindings;
using MYLibrary.Bindings.Commands;
using MYLibrary;
using DalviRel.Interfaces;
using System.Reactive.Linq;
using System.Reactive;
using System.Waf.Applications;
using DalviRel.A.Enums;
using DalviRel.A.StateMachines;
using DalviRel.A.Helpers;
using DalviRel.A.Views;
using System.ComponentModel;
using DalviRel.I.Services.AppServices;

namespace DalviRel.A.ViewModels
{
    public class ScopeWindowViewModel : WindowViewModel<IScopeWindow>
    {
        /// <summary>
        /// Publishes every sampled record and missed-data marker, and its ObsIdle stream drives
        /// RefreshStatus.
        /// </summary>
        private IMessageService messageService_;
        /// <summary>
        /// Only an IServoController device can be sampled; any other device makes
        /// InitDevOscilloscope and RunSamplingContinuous throw NotSupportedException.
        /// </summary>
        private IDevice device_;
        private Logger logger_;
        /// <summary>
        /// Subscription to the idle stream, kept so Dispose can end it.
        /// </summary>
        private IDisposable dispRefreshStatus;

        /// <summary>
        /// One axis helper per plot edge in use: the time and FFT plots assign left Y axes, and the
        /// couple plot has separate helpers for its bottom X and left Y axes.
        /// </summary>
        AxisAssignmentHelper NormalAxisAssign;
        AxisAssignmentHelper FFTAxisAssign;
        AxisAssignmentHelper CoupleXAxisAssign;
        AxisAssignmentHelper CoupleYAxisAssign;

        private AxisControllerCollectionViewModel _AxisControllerCollectionVM;
        public AxisControllerCollectionViewModel VMAxisControllerCollection
        {
            get
            {
                return this._AxisControllerCollectionVM;
            }
            set
            {
                this.UpdateProperty(ref this._AxisControllerCollectionVM, value, "VMAxisControllerCollection");
            }
        }

        private string _DeviceDescription;
        public string DeviceDescription
        {
            get
            {
                return this._DeviceDescription;
            }
            set
            {
                this.UpdateProperty(ref this._DeviceDescription, value, "DeviceDescription");
            }
        }

        /// <summary>
        /// One crosshair per plot, keyed by the plot so the shared mouse handlers can find it from
        /// the event sender.
        /// </summary>
        Dictionary<WpfPlot, Crosshair> dictPlotCrosshair_;

        private WpfPlot _PlotNormal;
        public WpfPlot PlotNormal
        {
            get
            {
                return this._PlotNormal;
            }
            set
            {
                this.UpdateProperty(ref this._PlotNormal, value, "PlotNormal");
            }
        }

        private WpfPlot _PlotFFT;
        public WpfPlot PlotFFT
        {
            get
            {
                return this._PlotFFT;
            }
            set
            {
                this.UpdateProperty(ref this._PlotFFT, value, "PlotFFT");
            }
        }        

        private WpfPlot _PlotCouple;
        public WpfPlot PlotCouple
        {
            get
            {
                return this._PlotCouple;
            }
            set
            {
                this.UpdateProperty(ref this._PlotCouple, value, "PlotCouple");
            }
        }

        private ObservableCollection<ControllerTraceParaDef> _AvailableParasLoaded;
        public ObservableCollection<ControllerTraceParaDef> AvailableParasLoaded
        {
            get
            {
                return this._AvailableParasLoaded;
            }
            set
            {
                this.UpdateProperty(ref this._AvailableParasLoaded, value, "AvailableParasLoaded");
            }
        }

        /// <summary>
        /// True from the moment the Start command runs until its worker task ends, including after
        /// an error.
        /// </summary>
        private bool _InSampling = false;
        public bool InSampling
        {
            get
            {
                return this._InSampling;
            }
            set
            {
                this.UpdateProperty(ref this._InSampling, value, "InSampling");
            }
        }


        private ObservableCollection<ComboBoxItemHelper<EnumTimeUnit>> _TimeUnitsSamplingPeriod;
        public ObservableCollection<ComboBoxItemHelper<EnumTimeUnit>> TimeUnitsSamplingPeriod
        {
            get
            {
                return this._TimeUnitsSamplingPeriod;
            }
            set
            {
                this.UpdateProperty(ref this._TimeUnitsSamplingPeriod, value, "TimeUnitsSamplingPeriod");
            }
        }

        private ObservableCollection<ComboBoxItemHelper<EnumTimeUnit>> _TimeUnitsSamplingTime;
        public ObservableCollection<ComboBoxItemHelper<EnumTimeUnit>> TimeUnitsSamplingTime
        {
            get
            {
                return this._TimeUnitsSamplingTime;
            }
            set
            {
                this.UpdateProperty(ref this._TimeUnitsSamplingTime, value, "TimeUnitsSamplingTime");
            }
        }

        private double _SamplingPeriod = 5;
        public double SamplingPeriod
        {
            get
            {
                return this._SamplingPeriod;
            }
            set
            {
                this.UpdateProperty(ref this._SamplingPeriod, value, "SamplingPeriod");
            }
        }

        private ComboBoxItemHelper<EnumTimeUnit> _SamplingPeriodUnit;
        public ComboBoxItemHelper<EnumTimeUnit> SamplingPeriodUnit
        {
            get
            {
                return this._SamplingPeriodUnit;
            }
            set
            {
                this.UpdateProperty(ref this._SamplingPeriodUnit, value, "SamplingPeriodUnit");
            }
        }

        private double _SamplingTime = 5;
        public double SamplingTime
        {
            get
            {
                return this._SamplingTime;
            }
            set
            {
                this.UpdateProperty(ref this._SamplingTime, value, "SamplingTime");
            }
        }

        private ComboBoxItemHelper<EnumTimeUnit> _SamplingTimeUnit;
        public ComboBoxItemHelper<EnumTimeUnit> SamplingTimeUnit
        {
            get
            {
                return this._SamplingTimeUnit;
            }
            set
            {
                this.UpdateProperty(ref this._SamplingTimeUnit, value, "SamplingTimeUnit");
            }
        }

        private ObservableCollection<EnumSamplingMethod> _SamplingMethods;
        public ObservableCollection<EnumSamplingMethod> SamplingMethods
        {
            get
            {
                return this._SamplingMethods;
            }
            set
            {
                this.UpdateProperty(ref this._SamplingMethods, value, "SamplingMethods");
            }
        }

        private EnumSamplingMethod _SamplingMethod;
        public EnumSamplingMethod SamplingMethod
        {
            get
            {
                return this._SamplingMethod;
            }
            // Only Continuous and Trigger change TriggerSettingVis; any other value leaves the
            // trigger settings' visibility as it was.
            set
            {
                this.UpdateProperty(ref this._SamplingMethod, value, "SamplingMethod");
                switch (value)
                {
                    case EnumSamplingMethod.Continuous:
                        this.TriggerSettingVis = false;
                        break;
                    case EnumSamplingMethod.Trigger:
                        this.TriggerSettingVis = true;
                        break;
                }
            }
        }

        private bool _TriggerSettingVis = false;
        public bool TriggerSettingVis
        {
            get
            {
                return this._TriggerSettingVis;
            }
            set
            {
                this.UpdateProperty(ref this._TriggerSettingVis, value, "TriggerSettingVis");
            }
        }

        private ObservableCollection<SamplingChannelViewModel> _SamplingChannels;
        public ObservableCollection<SamplingChannelViewModel> SamplingChannels
        {
            get
            {
                return this._SamplingChannels;
            }
            set
            {
                this.UpdateProperty(ref this._SamplingChannels, value, "SamplingChannels");
            }
        }

        private ObservableCollection<EnumTriggerEdge> _TriggerEdges;
        public ObservableCollection<EnumTriggerEdge> TriggerEdges
        {
            get
            {
                return this._TriggerEdges;
            }
            set
            {
                this.UpdateProperty(ref this._TriggerEdges, value, "TriggerEdges");
            }
        }

        private EnumTriggerEdge _SelectedTriggerEdge;
        public EnumTriggerEdge SelectedTriggerEdge
        {
            get
            {
                return this._SelectedTriggerEdge;
            }
            set
            {
                this.UpdateProperty(ref this._SelectedTriggerEdge, value, "SelectedTriggerEdge");
            }
        }

        private SamplingChannelViewModel _TriggerChannel;
        public SamplingChannelViewModel TriggerChannel
        {
            get
            {
                return this._TriggerChannel;
            }
            set
            {
                this.UpdateProperty(ref this._TriggerChannel, value, "TriggerChannel");
            }
        }

        /// <summary>
        /// Level the trigger channel must reach after arming: at or above it for a rising edge, at
        /// or below it for a falling edge.
        /// </summary>
        private double _TriggerLevel;
        public double TriggerLevel
        {
            get
            {
                return this._TriggerLevel;
            }
            set
            {
                this.UpdateProperty(ref this._TriggerLevel, value, "TriggerLevel");
            }
        }

        /// <summary>
        /// Arming level, crossed in the opposite direction to TriggerLevel: at or below it for a
        /// rising edge, at or above it for a falling edge.
        /// </summary>
        private double _PreTriggerLevel;
        public double PreTriggerLevel
        {
            get
            {
                return this._PreTriggerLevel;
            }
            set
            {
                this.UpdateProperty(ref this._PreTriggerLevel, value, "PreTriggerLevel");
            }
        }

        private string _RealTimeSamplingRate = "";
        public string RealTimeSamplingRate
        {
            get
            {
                return this._RealTimeSamplingRate;
            }
            set
            {
                this.UpdateProperty(ref this._RealTimeSamplingRate, value, "RealTimeSamplingRate");
            }
        }

        private string _TimeInfo = "";
        public string TimeInfo
        {
            get
            {
                return this._TimeInfo;
            }
            set
            {
                this.UpdateProperty(ref this._TimeInfo, value, "TimeInfo");
            }
        }

        private string _PointInfo = "";
        public string PointInfo
        {
            get
            {
                return this._PointInfo;
            }
            set
            {
                this.UpdateProperty(ref this._PointInfo, value, "PointInfo");
            }
        }

        /// <summary>
        /// Time of the last rate update; RefreshStatus measures elapsed seconds from here.
        /// </summary>
        DateTime _StartTime;
        /// <summary>
        /// Record count at the last rate update, compared with _TimeStamp to find how many records
        /// arrived since.
        /// </summary>
        ulong _LastTimeStamp = 0;
        /// <summary>
        /// Count of records published since Start, including missed-data records; the sampling
        /// thread advances it and the published timestamp is SamplingPeriod times this count.
        /// </summary>
        ulong _TimeStamp = 0;

        /// <summary>
        /// Throws if the trace parameter file cannot be read or parsed, because the file is read
        /// synchronously with no guard.
        /// </summary>
        public ScopeWindowViewModel(AxisControllerCollectionViewModel axisControllerCollectionViewModel, IScopeWindow view, ISchedulerService schedulerService, IMessageService messageService, IDevice device, int iChannelNum, double dDefaultSamplingPeriod, string sTraceParaConfigFile) : base(view)
        {
            this.VMAxisControllerCollection = axisControllerCollectionViewModel;
            this.messageService_ = messageService;
            this.device_ = device;
            this.DeviceDescription = device_.Description;
            this.StateMachine = new ScopeStateMachine();

            // 初始化ComboBoxItems
            this.SamplingMethods = new ObservableCollection<EnumSamplingMethod>();
            // Enum.GetNames lists names in declaration order, so the combo boxes show the enum
            // values in that order.
            foreach (var s in Enum.GetNames(typeof(EnumSamplingMethod)))
                this.SamplingMethods.Add(s.ToEnum<EnumSamplingMethod>());
            this.TriggerEdges = new ObservableCollection<EnumTriggerEdge>();
            foreach (var s in Enum.GetNames(typeof(EnumTriggerEdge)))
                this.TriggerEdges.Add(s.ToEnum<EnumTriggerEdge>());

            // Period and time get separate lists of helper items, so each combo box has its own
            // item instances.
            this.TimeUnitsSamplingPeriod = new ObservableCollection<ComboBoxItemHelper<EnumTimeUnit>>();
            this.TimeUnitsSamplingTime = new ObservableCollection<ComboBoxItemHelper<EnumTimeUnit>>();
            foreach (var s in Enum.GetNames(typeof(EnumTimeUnit)))
            {
                this.TimeUnitsSamplingPeriod.Add(new ComboBoxItemHelper<EnumTimeUnit>()
                {
                    Value = s.ToEnum<EnumTimeUnit>()
                });
                this.TimeUnitsSamplingTime.Add(new ComboBoxItemHelper<EnumTimeUnit>()
                {
                    Value = s.ToEnum<EnumTimeUnit>()
                });
            }

            this.SamplingPeriod = dDefaultSamplingPeriod;
            // FirstOrDefault yields null if the enum has no such member; RunSamplingContinuous
            // reads .Value from both selected units, so they must be set before sampling starts.
            this.SamplingPeriodUnit = TimeUnitsSamplingPeriod.FirstOrDefault(u => u.Value == EnumTimeUnit.us);
            this.SamplingTimeUnit = TimeUnitsSamplingTime.FirstOrDefault(u => u.Value == EnumTimeUnit.s);

            this.SamplingChannels = new ObservableCollection<SamplingChannelViewModel>();

            var content = System.IO.File.ReadAllText(sTraceParaConfigFile);
            this.AvailableParasLoaded = JsonConvert.DeserializeObject<ObservableCollection<ControllerTraceParaDef>>(content);

            // Plots and axis helpers are built before any SamplingChannelViewModel receives this
            // view model.
            InitPlot(iChannelNum);

            // Channels are numbered 0 to iChannelNum-1, and this number is what
            // InitDevOscilloscope sends to the device.
            for (int i = 0; i < iChannelNum; i++)
            {
                this.SamplingChannels.Add(new SamplingChannelViewModel(this, schedulerService, messageService, i, device_.InstanceID));
            }
            this.logger_ = LogManager.GetLogger("ScopeWindowViewModel");

            // RefreshStatus runs on a new-thread scheduler for each idle notification, so it
            // shares the counters with the sampling thread and must lock.
            this.dispRefreshStatus = this.messageService_.ObsIdle.ObserveOn(schedulerService.NewThread).Subscribe(u=> RefreshStatus());
        }

        /// <summary>
        /// Creates the three plots titled from the device description, sizes each axis helper for
        /// iChannelNum channels, and wires crosshair and mouse handling to every plot.
        /// </summary>
        private void InitPlot(int iChannelNum)
        {
            dictPlotCrosshair_ = new Dictionary<WpfPlot, Crosshair>();

            // 初始化图片
            this.PlotNormal = new WpfPlot();
            PlotNormal.Plot.Title(device_.Description, true);

            this.PlotFFT = new WpfPlot();
            PlotFFT.Plot.Title(device_.Description + " FFT", true);

            this.PlotCouple = new WpfPlot();
            PlotCouple.Plot.Title(device_.Description + " Couple", true);

            this.NormalAxisAssign = new AxisAssignmentHelper(PlotNormal, ScottPlot.Renderable.Edge.Left, iChannelNum);
            this.FFTAxisAssign = new AxisAssignmentHelper(PlotFFT, ScottPlot.Renderable.Edge.Left, iChannelNum);
            this.CoupleXAxisAssign = new AxisAssignmentHelper(PlotCouple, ScottPlot.Renderable.Edge.Bottom, iChannelNum);
            this.CoupleYAxisAssign = new AxisAssignmentHelper(PlotCouple, ScottPlot.Renderable.Edge.Left, iChannelNum);

            foreach (var plot in new WpfPlot[] { this.PlotNormal, this.PlotFFT, this.PlotCouple })
            {
                plot.Plot.Legend(true, ScottPlot.Alignment.UpperLeft);
                // The crosshair starts hidden and only shows while the mouse is over its plot.
                dictPlotCrosshair_[plot] = plot.Plot.AddCrosshair(0, 0);
                dictPlotCrosshair_[plot].IsVisible = false;
                plot.MouseMove += new MouseEventHandler(Plot_MouseMove);
                plot.MouseEnter += new MouseEventHandler(Plot_MouseEnter);
                plot.MouseLeave += new MouseEventHandler(Plot_MouseLeave);
                plot.Refresh();
                plot.Plot.AxisAuto();
            }
        }

        private void Plot_MouseLeave(object sender, MouseEventArgs e)
        {
            var plot = (WpfPlot)sender;
            dictPlotCrosshair_[plot].IsVisible = false;
        }

        private void Plot_MouseEnter(object sender, MouseEventArgs e)
        {
            var plot = (WpfPlot)sender;
            dictPlotCrosshair_[plot].IsVisible = true;
        }

        /// <summary>
        /// Moves the crosshair to the mouse position in plot coordinates; the Refresh on every move
        /// redraws it.
        /// </summary>
        private void Plot_MouseMove(object sender, MouseEventArgs e)
        {
            var plot = (WpfPlot)sender;
            (double x, double y) = plot.GetMouseCoordinates();
            dictPlotCrosshair_[plot].X = x;
            dictPlotCrosshair_[plot].Y = y;

            plot.Refresh();
        }

        /// <summary>
        /// Updates the status texts only when new records arrived. The rate is new records divided
        /// by seconds since the last update; for example _TimeStamp 1500, _LastTimeStamp 1000 and
        /// 0.5 s elapsed gives "1000". With no new records both texts keep their last values and
        /// _StartTime is not reset.
        /// </summary>
        private void RefreshStatus()
        {
            lock (this) // the start resets the counters on another thread
            {
                if (this._LastTimeStamp != this._TimeStamp)
                {
                    this.TimeInfo = this._TimeStamp.ToString();
                    this.RealTimeSamplingRate = ((double)(this._TimeStamp - this._LastTimeStamp) / DateTime.Now.Subtract(this._StartTime).TotalSeconds).ToString();
                    this._StartTime = DateTime.Now;
                    this._LastTimeStamp = this._TimeStamp;
                }
            }
        }

        /// <summary>
        /// Closes the view, ends the idle subscription so RefreshStatus stops, then lets the base
        /// class release its handlers.
        /// </summary>
        public override void Dispose()
        {
            var view = ((Window)base.View);
            if (view != null)
            {
                view.Close();
                view.Close();
            }
            // 移除订阅
            if (this.dispRefreshStatus != null)
            {
                this.dispRefreshStatus.Dispose();
            }
            base.Dispose(); // dispose handlers
        }

        public ScopeStateMachine StateMachine { get; set; }

        /// <summary>
        /// A window that is already not visible returns true at once. A visible one first has
        /// sampling stopped if running and all channels disabled, then is hidden and false is
        /// returned.
        /// </summary>
        protected override bool OnClosing()
        {
            var view = ((Window)base.View);
            if (view.Visibility != System.Windows.Visibility.Visible)
            {
                return true;
            }
            // Stopping here only fires the stop transition; the worker thread ends on its own when
            // it sees the state change.
            if (this.StateMachine.IsInState(ScopeStates.Running)) // 采样时，停止采样
            {
                this.StopSamplingCommand.Execute(null);
            }
            
            foreach (var ch in SamplingChannels)
            {
                ch.ChannelEnabled = false;
            }

            view.Visibility = System.Windows.Visibility.Hidden;
            return false;
        }

        private RelayCommand StartSamplingCommand_;
        /// <summary>
        /// Built lazily. GoToNextState is set to false because the Start transition is fired on the
        /// worker thread inside Task.Run, so sampling and its state changes stay on one thread.
        /// </summary>
        public RelayCommand StartSamplingCommand
        {
            get
            {
                if (this.StartSamplingCommand_ == null)
                {
                    this.StartSamplingCommand_ = this.StateMachine.CreateCommand(ScopeStateTriggers.Start,
                        async o =>
                        {
                            o.GoToNextState = false;

                            InSampling = true;
                            await Task.Run(() => {
                                try
                                {
                                    StateMachine.Fire(ScopeStateTriggers.Start);

                                    // Reset under the lock so RefreshStatus never sees a new
                                    // _StartTime with old counters.
                                    lock (this)
                                    {
                                        _StartTime = DateTime.Now;
                                        _TimeStamp = 0;
                                        _LastTimeStamp = 0;
                                    }


                                    // 在采样开始之前以确保参数正确
                                    ConfigureSampling();

                                    // 开始采样
                                    RunSamplingContinuous();

                                    // RunSamplingContinuous returns after a stop request or after
                                    // a completed trigger capture; StopDone closes the cycle from
                                    // Running or Stopping so Start can fire again.
                                    if (StateMachine.IsInState(ScopeStates.Running) || StateMachine.IsInState(ScopeStates.Stopping))
                                        StateMachine.Fire(ScopeStateTriggers.StopDone);
                                }
                                catch (Exception ex)
                                {
                                    // Same recovery on failure, so a failed configuration or read
                                    // does not leave the machine stuck in Running; the error is
                                    // logged and shown in a message box.
                                    if (StateMachine.IsInState(ScopeStates.Running) || StateMachine.IsInState(ScopeStates.Stopping))
                                        StateMachine.Fire(ScopeStateTriggers.StopDone);

                                    this.logger_.Error(ex);
                                    MessageBox.Show(ex.ToString());
                                }

                                InSampling = false;
                            });
                        }
                        );
                }
                return this.StartSamplingCommand_;
            }
        }

        /// <summary>
        /// Order matters: the device channels are set, then the enabled channels' series are reset,
        /// then axes are assigned from their current parameters.
        /// </summary>
        private void ConfigureSampling()
        {
            InitDevOscilloscope();
            ClearPoints();
            AssignAxis();
        }

        /// <summary>
        /// Builds one status block per enabled channel with the parameter's data length, type code
        /// and address; AxisId is the parameter's axis only for axis parameters and 0 otherwise.
        /// The device call is skipped when no channel is enabled.
        /// </summary>
        private void InitDevOscilloscope()
        {
            if (typeof(IServoController).IsInstanceOfType(this.device_))
            {
                var dev = (IServoController)device_;
                var lstChannels = new List<Int32>();
                var lstChStatus = new List<SystemStatusBlock>();
                foreach (var ch in SamplingChannels)
                {
                    if (ch.ChannelEnabled)
                    {
                        lstChannels.Add(ch.Channel);
                        lstChStatus.Add(new SystemStatusBlock()
                        {
                            stu = new SampleChannelStatusBlock()
                            {
                                DataLen = ch.CurrentPara.GetDataLen(),
                                DataType = Convert.ToUInt16((int)ch.CurrentPara.DataType),
                                AxisId = ch.CurrentPara.ParaType == TraceParaType.AxisPara ? ch.CurrentPara.AxisId : (UInt16)0,
                                Address = ch.CurrentPara.Address
                            }
                        });

                    }
                }
                if (lstChannels.Count > 0)
                {
                    dev.Set_SetSampleChannel(lstChannels, lstChStatus);
                }
            }
            else
            {
                throw new NotSupportedException();
            }
        }

        private void ClearPoints()
        {
            foreach (var ch in SamplingChannels)
            {
                if (ch.ChannelEnabled)
                {
                    ch.ResetSampling();
                }
            }
        }

        /// <summary>
        /// Clears all four axis assignments, then for each enabled channel with a parameter looks
        /// up its Y axis by parameter name on the time and FFT plots. A coupled channel also gets
        /// its couple X axis from the partner channel's parameter name and its Y axis from its own.
        /// Channels that are disabled or have no parameter keep whatever axis indexes they had.
        /// </summary>
        public void AssignAxis()
        {
            this.NormalAxisAssign.ClearAssignment();
            this.FFTAxisAssign.ClearAssignment();
            this.CoupleXAxisAssign.ClearAssignment();
            this.CoupleYAxisAssign.ClearAssignment();

            foreach (var ch in SamplingChannels)
            {
                if (!ch.ChannelEnabled || ch.CurrentPara == null)
                    continue;

                ch.Series.YAxisIndex = this.NormalAxisAssign.SearchAxis(ch.CurrentPara.Name).AxisIndex;
                ch.FFTSeries.YAxisIndex = this.FFTAxisAssign.SearchAxis(ch.CurrentPara.Name).AxisIndex;

                if (ch.CoupleEnabled && ch.CoupleChannel != null)
                {
                    ch.CoupleSeries.XAxisIndex = this.CoupleXAxisAssign.SearchAxis(ch.CoupleChannel.CurrentPara.Name).AxisIndex;
                    ch.CoupleSeries.YAxisIndex = this.CoupleYAxisAssign.SearchAxis(ch.CurrentPara.Name).AxisIndex;
                }
            }
        }

        /// <summary>
        /// Reads 300 points per device call and publishes records until the state machine leaves
        /// Running. In Trigger mode it waits for the trigger, counts published records and requests
        /// the stop itself once the target count is reached.
        /// </summary>
        private void RunSamplingContinuous()
        {
            // Total records for a trigger capture is sampling time over sampling period, both in
            // seconds; for example 5 s over 5 us gives 5 / 5e-6 = 1,000,000. Convert.ToUInt64
            // rounds to the nearest whole number. Continuous mode computes this count but never
            // uses it.
            UInt64 uiTotalSamplingPointCount = Convert.ToUInt64((GetTimeInS(this.SamplingTimeUnit.Value, this.SamplingTime) / GetTimeInS(this.SamplingPeriodUnit.Value, this.SamplingPeriod)));
            UInt64 uiReadSamplingPointCount = 300;

            if (typeof(IServoController).IsInstanceOfType(this.device_))
            {
                var dev = (IServoController)device_;

                // Enabled channels' parameters, in SamplingChannels order; the parsed data is
                // keyed by position in this list.
                var lstChParas = new List<ControllerTraceParaDef>();

                foreach (var ch in SamplingChannels)
                {
                    if (ch.ChannelEnabled)
                    {
                        lstChParas.Add(ch.CurrentPara);
                    }
                }

                // With Trigger, no record is published before the trigger fires on TriggerChannel, and uiTotalSamplingPointCount records end the sampling
                bool bTriggerMethod = SamplingMethod == EnumSamplingMethod.Trigger;
                // Position of the trigger channel among enabled channels, which matches its
                // position in lstChParas; it is -1 when TriggerChannel is null or disabled.
                int iTriggerIndex = SamplingChannels.Where(ch => ch.ChannelEnabled).ToList().IndexOf(TriggerChannel);
                if (bTriggerMethod && iTriggerIndex < 0)
                    throw new Exception(MYLibrary.Localization.Multilingual.GetTranslation("Choose an enabled trigger channel!"));
                // Continuous mode starts already triggered, so every record is published; Trigger
                // mode starts neither armed nor triggered.
                bool bArmed = false, bTriggered = !bTriggerMethod, bRising = SelectedTriggerEdge == EnumTriggerEdge.Rising;

                if (lstChParas.Count > 0)
                {
                    UInt64 uiRecordedSamplingPointCount = 0;
                    while (StateMachine.IsInState(ScopeStates.Running))
                    {
                        // Each block carries the data length the read expects for that channel, in
                        // lstChParas order.
                        var stat = new SystemStatusBlock[lstChParas.Count];
                        for(int i=0;i<lstChParas.Count;i++)
                        {
                            stat[i].stu.DataLen = lstChParas[i].GetDataLen();
                        }
                        dev.Set_READ_SAMPLE_DATA(Convert.ToInt32(uiReadSamplingPointCount),ref stat);
                        int recordCnt;
                        bool bInvalidData;
                        var dataValue = ControllerDataParser.ParseSamplingData(lstChParas, ref stat, out recordCnt, out bInvalidData);

                        // Missed-data markers are sent only once triggered, so a gap before the
                        // trigger fires publishes nothing.
                        if (bInvalidData && bTriggered)
                        {
                            SendSomeInvalidData(lstChParas);
                        }
                        
                        for (int i = 0; i<recordCnt;i++)
                        {
                            // The trigger test runs before arming is updated, so the sample that
                            // arms cannot also trigger. Rising with PreTriggerLevel 1 and
                            // TriggerLevel 5 over values 3, 0.5, 2, 6: 3 does not arm, 0.5 arms, 2
                            // stays below 5, and 6 triggers and is the first record published.
                            if (!bTriggered)
                            {
                                double dValue = Convert.ToDouble(dataValue[iTriggerIndex][i]);
                                bTriggered = bArmed && (bRising ? dValue >= TriggerLevel : dValue <= TriggerLevel);
                                bArmed = bArmed || (bRising ? dValue <= PreTriggerLevel : dValue >= PreTriggerLevel);
                                if (!bTriggered)
                                    continue;
                            }
                            // Each published record advances the shared counter once, however many
                            // channels it holds.
                            _TimeStamp++;
                            foreach (var ch in dataValue)
                            {
                                var index = ch.Key;

                                // The timestamp is the raw SamplingPeriod value times the record
                                // count, not converted by SamplingPeriodUnit.
                                messageService_.Communicate(Convert.ToUInt64(SamplingPeriod* _TimeStamp), device_.InstanceID, lstChParas[index].Info, null, ch.Value[i]);
                            }
                            // The count only advances in Trigger mode, after the trigger has
                            // fired.
                            if (bTriggerMethod && ++uiRecordedSamplingPointCount >= uiTotalSamplingPointCount)
                            {
                                // CanFire guards against a stop already requested by
                                // StopSamplingCommand; the break drops the rest of this block, and
                                // the while test then ends the loop once the state is no longer
                                // Running.
                                if (StateMachine.CanFire(ScopeStateTriggers.PrepareStop))
                                    StateMachine.Fire(ScopeStateTriggers.PrepareStop); // ends by itself, as after Stop
                                break;
                            }
                        }
                    }
                }
                return;
            }
            else
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Publishes 100 records of NaN flagged as MISSEDDATA for every enabled parameter. Each one
        /// advances _TimeStamp, so published timestamps keep moving past the gap and the rate count
        /// includes these records.
        /// </summary>
        private void SendSomeInvalidData(List<ControllerTraceParaDef> lstChParas)
        {
            var count = 100;
            for (int i = 0; i < count; i++)
            {
                _TimeStamp++;
                foreach (var ch in lstChParas)
                {
                    messageService_.Communicate(Convert.ToUInt64(SamplingPeriod * _TimeStamp), device_.InstanceID, ch.Info, EnumCommunicationOperation.MISSEDDATA.ToString(), double.NaN);
                }
            }

        }


        private RelayCommand StopSamplingCommand_;
        /// <summary>
        /// Built lazily with GoToNextState true, so the command leaves the PrepareStop transition
        /// to the state machine's own command handling. The sampling loop runs only while the
        /// machine is in Running, so it ends once that state is left.
        /// </summary>
        public RelayCommand StopSamplingCommand
        {
            get
            {
                if (this.StopSamplingCommand_ == null)
                {
                    this.StopSamplingCommand_ = this.StateMachine.CreateCommand(ScopeStateTriggers.PrepareStop,
                        o =>
                        {
                            o.GoToNextState = true;
                        }
                        );
                }
                return this.StopSamplingCommand_;
            }
        }

        /// <summary>
        /// Converts a time to seconds; m is minutes and h is hours. Any unit not listed keeps a
        /// factor of 1, and for example 5 ms gives 5 × 1e-3 = 0.005 s.
        /// </summary>
        public double GetTimeInS(EnumTimeUnit unit, double dTime)
        {
            Double cRatio = 1;
            switch (unit)
            {
                case EnumTimeUnit.ns: cRatio = 1e-9; break;
                case EnumTimeUnit.us: cRatio = 1e-6; break;
                case EnumTimeUnit.ms: cRatio = 1e-3; break;
                case EnumTimeUnit.s: cRatio = 1e0; break;
                case EnumTimeUnit.m: cRatio = 1e0 * 60; break;
                case EnumTimeUnit.h: cRatio = 1e0 * 3600; break;
            }

            return dTime * cRatio;
        }
    }
}
