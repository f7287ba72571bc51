using DalviRel.Interfaces;
using System;
using System.Collections.Generic;

namespace DalviRel.Servo
{
    [Flags]
    public enum EnumAxisStatus
    {
        None = 0,
        /// <summary>The axis is moving.</summary>
        Motion = 1,
        /// <summary>The axis stopped on an error.</summary>
        ConditionError = 2
    }

    public enum EnumAxisHomeStatus
    {
        NotHomed,
        Homing,
        Completed
    }

    /// <summary>A motion controller with its axes; axes are numbered from 0.</summary>
    public interface IServoController : IDevice
    {
        IServoController NewInstance();

        int AxisGetCount();
        void AxisEnable(int axis);
        void AxisDisable(int axis);
        void AxisReset(int axis);
        void AxisHome(int axis);
        void AxisHalt(int axis);
        void AxisMoveStop(int axis);
        /// <summary>Moves to the absolute target at the set velocity.</summary>
        void AxisMove(int axis, double target);

        void AxisSetAcceleration(int axis, double value);
        void AxisSetDeceleration(int axis, double value);
        void AxisSetJerk(int axis, double value);
        void AxisSetKillDeceleration(int axis, double value);
        void AxisSetVelocity(int axis, double value);

        EnumAxisStatus AxisGetStatus(int axis);
        EnumAxisHomeStatus AxisGetHomeStatus(int axis);
        bool AxisGetPowerStatus(int axis);
        int AxisGetAxisErrorCode(int axis);
        int AxisGetControlErrorCode(int axis);
        /// <summary>F: feedback (actual), R: reference (commanded), S: set (configured) values.</summary>
        double AxisGetFPosition(int axis);
        double AxisGetRPosition(int axis);
        double AxisGetFVelocity(int axis);
        double AxisGetRVelocity(int axis);
        double AxisGetSVelocity(int axis);
        double AxisGetFAcceleration(int axis);
        double AxisGetRAcceleration(int axis);
        double AxisGetSAcceleration(int axis);
        double AxisGetSDeceleration(int axis);
        double AxisGetFJerk(int axis);
        double AxisGetRJerk(int axis);
        double AxisGetSJerk(int axis);

        int GetSampleChannelNum();
        /// <summary>The main cycle in microseconds; the controller samples once a cycle.</summary>
        int GetgMainCycleTaskInterval();
        /// <summary>Sets which parameter each sampling channel samples, and restarts sampling.</summary>
        void Set_SetSampleChannel(List<Int32> channels, List<SystemStatusBlock> channelStatus);
        /// <summary>
        /// Fills one block per configured channel, in channel order, with up to maxRecords samples taken since the last read.
        /// </summary>
        void Set_READ_SAMPLE_DATA(int maxRecords, ref SystemStatusBlock[] blocks);
    }

    public interface IServoDriver : IDevice
    {
        IServoDriver NewInstance();
    }

    public struct SampleChannelStatusBlock
    {
        /// <summary>Bytes of one sample.</summary>
        public int DataLen;
        public UInt16 DataType;
        public UInt16 AxisId;
        public UInt32 Address;
        /// <summary>The samples, DataLen bytes each, little-endian.</summary>
        public byte[] Data;
    }

    public struct SystemStatusBlock
    {
        public SampleChannelStatusBlock stu;
        /// <summary>Samples were lost before these, because they were not read in time.</summary>
        public bool DataLost;
    }

    public enum TraceParaType
    {
        AxisPara,
        DriverDefinedTrace
    }

    public enum TraceDataType
    {
        UINT08,
        INT08,
        UINT16,
        INT16,
        UINT32,
        INT32,
        UINT64,
        INT64,
        FLOAT32,
        FLOAT64
    }

    /// <summary>A controller parameter that can be sampled; loaded from Configuration\TraceParaConfig&lt;Name&gt;.json.</summary>
    public class ControllerTraceParaDef
    {
        public string Name { get; set; }
        public string Info { get; set; }
        public UInt16 AxisId { get; set; }
        public TraceParaType ParaType { get; set; }
        public TraceDataType DataType { get; set; }
        public UInt32 Address { get; set; }
        public bool Used { get; set; }

        public int GetDataLen()
        {
            switch (DataType)
            {
                case TraceDataType.UINT08:
                case TraceDataType.INT08:
                    return 1;
                case TraceDataType.UINT16:
                case TraceDataType.INT16:
                    return 2;
                case TraceDataType.UINT32:
                case TraceDataType.INT32:
                case TraceDataType.FLOAT32:
                    return 4;
                default:
                    return 8;
            }
        }

        public override string ToString()
        {
            return Name;
        }
    }

    public static class ControllerDataParser
    {
        /// <summary>
        /// The samples of each channel index, typed by its parameter's DataType; recordCnt is the count every channel holds.
        /// bInvalidData tells that samples were lost or that the channels do not agree.
        /// </summary>
        public static Dictionary<int, List<object>> ParseSamplingData(List<ControllerTraceParaDef> paras, ref SystemStatusBlock[] blocks,
            out int recordCnt, out bool bInvalidData)
        {
            var result = new Dictionary<int, List<object>>();
            bInvalidData = false;
            recordCnt = int.MaxValue;
            for (int i = 0; i < paras.Count; i++)
            {
                var block = blocks[i];
                int len = paras[i].GetDataLen();
                var data = block.stu.Data ?? new byte[0];
                bInvalidData |= block.DataLost || block.stu.DataLen != len || data.Length % len != 0;
                var values = new List<object>();
                for (int offset = 0; offset + len <= data.Length; offset += len)
                    values.Add(Decode(paras[i].DataType, data, offset));
                if (i > 0 && values.Count != recordCnt)
                    bInvalidData = true;
                recordCnt = Math.Min(recordCnt, values.Count);
                result[i] = values;
            }
            if (result.Count == 0)
                recordCnt = 0;
            return result;
        }

        private static object Decode(TraceDataType type, byte[] data, int offset)
        {
            switch (type)
            {
                case TraceDataType.UINT08: return data[offset];
                case TraceDataType.INT08: return (sbyte)data[offset];
                case TraceDataType.UINT16: return BitConverter.ToUInt16(data, offset);
                case TraceDataType.INT16: return BitConverter.ToInt16(data, offset);
                case TraceDataType.UINT32: return BitConverter.ToUInt32(data, offset);
                case TraceDataType.INT32: return BitConverter.ToInt32(data, offset);
                case TraceDataType.UINT64: return BitConverter.ToUInt64(data, offset);
                case TraceDataType.INT64: return BitConverter.ToInt64(data, offset);
                case TraceDataType.FLOAT32: return BitConverter.ToSingle(data, offset);
                case TraceDataType.FLOAT64: return BitConverter.ToDouble(data, offset);
                default: throw new NotSupportedException($"Unsupported data type! {type}");
            }
        }
    }
}
