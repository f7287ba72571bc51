// Stand-in for the real motion controller and its driver (no device here): a simulated servo controller.
// Its axes move in time (SimulatedAxis) and its sampling channels sample them at the main cycle; nothing is canned.
using DalviRel.Interfaces;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace DalviRel.Servo.Simulated
{
    public class SimulatedControllerConfig
    {
        public string Description { get; set; } = "Simulated controller";
        public int AxisCount { get; set; } = 4;
    }

    public class SimulatedServoController : IServoController
    {
        public const int MainCycleMicroseconds = 1000;
        public const int SampleChannels = 4;
        /// <summary>The samples the controller keeps for reading; older ones are lost.</summary>
        public const int SampleBufferRecords = 10000;
        // The addresses of the parameters that the channels sample (Configuration\TraceParaConfigSimulatedController.json).
        private const uint FPositionAddress = 0x1000, FVelocityAddress = 0x1008, RPositionAddress = 0x1010,
            EncoderCountsAddress = 0x1014, StatusAddress = 0x1018;
        private const double CountsPerUnit = 1000;

        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private readonly object state_ = new object();
        private readonly ReaderWriterLockSlim connection_ = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        private SimulatedControllerConfig config_ = new SimulatedControllerConfig();
        private SimulatedAxis[] axes_ = new SimulatedAxis[0];
        private List<SystemStatusBlock> sampleBlocks_ = new List<SystemStatusBlock>();
        private double sampleCursor_;

        public SimulatedServoController()
        {
            InstanceID = Guid.NewGuid().ToString();
            Description = config_.Description;
        }

        private static double Now => Clock.Elapsed.TotalSeconds;

        public string Name => "SimulatedController";
        public string ClassGUID => "5D0C9B8E-2F61-4C43-9A55-51AB0C0FFEE1";
        public string InstanceID { get; private set; }
        public string Description { get; private set; }
        public bool Connected { get; private set; }

        public IServoController NewInstance()
        {
            return new SimulatedServoController();
        }

        public IDevice Clone()
        {
            var clone = new SimulatedServoController();
            clone.Initialize(JsonConvert.DeserializeObject<SimulatedControllerConfig>(JsonConvert.SerializeObject(config_)));
            return clone;
        }

        public void SetInstanceID(string instanceID)
        {
            InstanceID = instanceID;
        }

        public void Initialize(object config)
        {
            config_ = (SimulatedControllerConfig)config;
            Description = config_.Description;
        }

        public object ConvertJsonToConfig(string json)
        {
            return JsonConvert.DeserializeObject<SimulatedControllerConfig>(json ?? "") ?? new SimulatedControllerConfig();
        }

        /// <summary>The config as its view edits it; the axis count takes effect at the next Connect.</summary>
        public object GetConfigNew()
        {
            return config_;
        }

        public void SyncDescriptionDevAndConf()
        {
            Description = config_.Description;
        }

        /// <summary>
        /// Held (shared) by a sequence of calls that a connection change must not cut; Connect and Disconnect wait for it.
        /// Each call is atomic on its own, so holders on other threads, such as a halt during a move, go on.
        /// </summary>
        public IDisposable GetLock()
        {
            connection_.EnterReadLock();
            return Disposable.Create(connection_.ExitReadLock);
        }

        public void Connect()
        {
            connection_.EnterWriteLock();
            try
            {
                lock (state_)
                {
                    if (axes_.Length != config_.AxisCount)
                        axes_ = Enumerable.Range(0, config_.AxisCount).Select(i => new SimulatedAxis()).ToArray();
                    Connected = true;
                }
            }
            finally
            {
                connection_.ExitWriteLock();
            }
        }

        public void Disconnect()
        {
            connection_.EnterWriteLock();
            lock (state_)
                Connected = false;
            connection_.ExitWriteLock();
        }

        private void EnsureConnected()
        {
            if (!Connected)
                throw new InvalidOperationException($"{Description} is not connected!");
        }

        /// <summary>Runs the call on the axis, after taking in what happened to it until now.</summary>
        private T OnAxis<T>(int axis, Func<SimulatedAxis, double, T> call)
        {
            lock (state_)
            {
                EnsureConnected();
                if (axis < 0 || axis >= axes_.Length)
                    throw new ArgumentOutOfRangeException(nameof(axis), $"{Description} has no axis {axis}!");
                double now = Now;
                axes_[axis].Advance(now);
                return call(axes_[axis], now);
            }
        }

        private void OnAxis(int axis, Action<SimulatedAxis, double> call)
        {
            OnAxis(axis, (a, now) => { call(a, now); return 0; });
        }

        public int AxisGetCount()
        {
            lock (state_)
                return axes_.Length;
        }

        public void AxisEnable(int axis) => OnAxis(axis, (a, now) => a.Enable());
        public void AxisDisable(int axis) => OnAxis(axis, (a, now) => a.Disable(now));
        public void AxisReset(int axis) => OnAxis(axis, (a, now) => a.Reset());
        public void AxisHome(int axis) => OnAxis(axis, (a, now) => a.Home(now));
        public void AxisHalt(int axis) => OnAxis(axis, (a, now) => a.Halt(now));
        public void AxisMoveStop(int axis) => OnAxis(axis, (a, now) => a.Stop(now));
        public void AxisMove(int axis, double target) => OnAxis(axis, (a, now) => a.MoveTo(target, now));
        public void AxisSetAcceleration(int axis, double value) => OnAxis(axis, (a, now) => a.Acceleration = value);
        public void AxisSetDeceleration(int axis, double value) => OnAxis(axis, (a, now) => a.Deceleration = value);
        public void AxisSetJerk(int axis, double value) => OnAxis(axis, (a, now) => a.Jerk = value);
        public void AxisSetKillDeceleration(int axis, double value) => OnAxis(axis, (a, now) => a.KillDeceleration = value);
        public void AxisSetVelocity(int axis, double value) => OnAxis(axis, (a, now) => a.Velocity = value);

        public EnumAxisStatus AxisGetStatus(int axis) => OnAxis(axis, (a, now) => a.StatusAt(now));
        public EnumAxisHomeStatus AxisGetHomeStatus(int axis) => OnAxis(axis, (a, now) => a.HomeStatus);
        public bool AxisGetPowerStatus(int axis) => OnAxis(axis, (a, now) => a.Enabled);
        public int AxisGetAxisErrorCode(int axis) => OnAxis(axis, (a, now) => a.ErrorCode);
        /// <summary>The simulated axes follow their profile exactly, so their control loops report no error.</summary>
        public int AxisGetControlErrorCode(int axis) => OnAxis(axis, (a, now) => 0);
        public double AxisGetFPosition(int axis) => OnAxis(axis, (a, now) => a.PositionAt(now));
        public double AxisGetRPosition(int axis) => OnAxis(axis, (a, now) => a.PositionAt(now));
        public double AxisGetFVelocity(int axis) => OnAxis(axis, (a, now) => a.VelocityAt(now));
        public double AxisGetRVelocity(int axis) => OnAxis(axis, (a, now) => a.VelocityAt(now));
        public double AxisGetSVelocity(int axis) => OnAxis(axis, (a, now) => a.Velocity);
        /// <summary>The profile runs at constant velocity: no acceleration or jerk but the configured ones.</summary>
        public double AxisGetFAcceleration(int axis) => OnAxis(axis, (a, now) => 0.0);
        public double AxisGetRAcceleration(int axis) => OnAxis(axis, (a, now) => 0.0);
        public double AxisGetSAcceleration(int axis) => OnAxis(axis, (a, now) => a.Acceleration);
        public double AxisGetSDeceleration(int axis) => OnAxis(axis, (a, now) => a.Deceleration);
        public double AxisGetFJerk(int axis) => OnAxis(axis, (a, now) => 0.0);
        public double AxisGetRJerk(int axis) => OnAxis(axis, (a, now) => 0.0);
        public double AxisGetSJerk(int axis) => OnAxis(axis, (a, now) => a.Jerk);

        public int GetSampleChannelNum() => SampleChannels;

        public int GetgMainCycleTaskInterval() => MainCycleMicroseconds;

        public void Set_SetSampleChannel(List<int> channels, List<SystemStatusBlock> channelStatus)
        {
            lock (state_)
            {
                sampleBlocks_ = new List<SystemStatusBlock>(channelStatus);
                sampleCursor_ = Now;
            }
        }

        /// <summary>Waits for the next main cycle, then hands over the samples taken since the last read, at most maxRecords.</summary>
        public void Set_READ_SAMPLE_DATA(int maxRecords, ref SystemStatusBlock[] blocks)
        {
            const double cycle = MainCycleMicroseconds * 1e-6;
            while (Now - sampleCursor_ < cycle)
                Thread.Sleep(1);
            lock (state_)
            {
                EnsureConnected();
                double now = Now;
                bool lost = now - sampleCursor_ > SampleBufferRecords * cycle;
                if (lost)
                    sampleCursor_ = now - SampleBufferRecords * cycle;
                int count = (int)Math.Min(maxRecords, Math.Floor((now - sampleCursor_) / cycle));
                for (int i = 0; i < Math.Min(blocks.Length, sampleBlocks_.Count); i++)
                {
                    var channel = sampleBlocks_[i].stu;
                    channel.Data = Enumerable.Range(1, count)
                        .SelectMany(k => Encode((TraceDataType)channel.DataType, Sample(channel, sampleCursor_ + k * cycle))).ToArray();
                    blocks[i].stu = channel;
                    blocks[i].DataLost = lost;
                }
                sampleCursor_ += count * cycle;
            }
        }

        private double Sample(SampleChannelStatusBlock channel, double t)
        {
            if (channel.AxisId >= axes_.Length)
                throw new InvalidOperationException($"{Description} has no axis {channel.AxisId} to sample!");
            var axis = axes_[channel.AxisId];
            switch (channel.Address)
            {
                case FPositionAddress:
                case RPositionAddress:
                    return axis.PositionAt(t);
                case FVelocityAddress:
                    return axis.VelocityAt(t);
                case EncoderCountsAddress:
                    return axis.PositionAt(t) * CountsPerUnit;
                case StatusAddress:
                    return (double)axis.StatusAt(t);
                default:
                    throw new InvalidOperationException($"{Description} has no parameter at address {channel.Address}!");
            }
        }

        /// <summary>The value as DataType, little-endian, as ControllerDataParser reads it.</summary>
        private static byte[] Encode(TraceDataType type, double value)
        {
            long whole = (long)Math.Round(value);
            switch (type)
            {
                case TraceDataType.UINT08: return new[] { (byte)whole };
                case TraceDataType.INT08: return new[] { (byte)(sbyte)whole };
                case TraceDataType.UINT16: return BitConverter.GetBytes((ushort)whole);
                case TraceDataType.INT16: return BitConverter.GetBytes((short)whole);
                case TraceDataType.UINT32: return BitConverter.GetBytes((uint)whole);
                case TraceDataType.INT32: return BitConverter.GetBytes((int)whole);
                case TraceDataType.UINT64: return BitConverter.GetBytes((ulong)whole);
                case TraceDataType.INT64: return BitConverter.GetBytes(whole);
                case TraceDataType.FLOAT32: return BitConverter.GetBytes((float)value);
                default: return BitConverter.GetBytes(value);
            }
        }

        /// <summary>Edits the description and the axis count; onChanged is called on each edit.</summary>
        public object GetViewForConfigNew(Action onChanged = null)
        {
            var panel = new StackPanel { DataContext = config_, Margin = new Thickness(4) };
            foreach (var name in new[] { nameof(SimulatedControllerConfig.Description), nameof(SimulatedControllerConfig.AxisCount) })
            {
                panel.Children.Add(new Label { Content = name });
                var box = new TextBox();
                box.SetBinding(TextBox.TextProperty, new Binding(name) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
                box.TextChanged += (s, e) => onChanged?.Invoke();
                panel.Children.Add(box);
            }
            return panel;
        }

        /// <summary>The parameters of the axes as they are now.</summary>
        public object GetViewForParaSetting()
        {
            lock (state_)
            {
                double now = Now;
                return new DataGrid
                {
                    IsReadOnly = true,
                    ItemsSource = axes_.Select((a, i) => new
                    {
                        Axis = i, a.Enabled, a.Velocity, a.Acceleration, a.Deceleration, a.Jerk, a.KillDeceleration,
                        Position = a.PositionAt(now), a.HomeStatus, a.ErrorCode
                    }).ToList()
                };
            }
        }
    }
}
