/*
 * Xunit tests for four pieces: the message service's observables, the CreateCommand helper on a
 * Stateless state machine, the sampling-data parser, and Multilingual lookup. Each test builds its
 * inputs inline and asserts only on what the code under test returns or passes to callbacks. The
 * assembly attribute below runs the tests one at a time. This matters because Multilingual keeps
 * its resource and culture in static fields, which a test running alongside could change.
 */
using DalviRel.A.Services;
using DalviRel.I.Services.AppServices;
using DalviRel.Servo;
using MYLibrary.Bindings.Commands;
using MYLibrary.Localization;
using Stateless;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalviRel.Tests
{
    /// <summary>
    /// Calls go through the IMessageService interface, while Dispose is called on the concrete
    /// MessageService.
    /// </summary>
    public class MessageServiceTests
    {
        [Fact]
        public void CommunicateReachesSubscribersAndIdleReachesObsIdle()
        {
            var service = new MessageService();
            IMessageService messages = service;
            var received = new List<Tuple<ulong, string, string, string, object>>();
            int idles = 0;
            // Both subscriptions are made before the calls, so each event is counted exactly once.
            messages.Communication.Subscribe(received.Add);
            messages.ObsIdle.Subscribe(_ => idles++);

            messages.Communicate(7, "controller", "Axis0 position", null, 1.5);
            messages.Idle();

            // The tuple keeps the call's argument order of id, source, name, a null string and the
            // value, and Single also checks that only one message arrived.
            Assert.Equal(Tuple.Create(7UL, "controller", "Axis0 position", (string)null, (object)1.5), received.Single());
            Assert.Equal(1, idles);

            service.Dispose();
            // After Dispose the service is expected to reject further messages with
            // ObjectDisposedException, not drop them silently.
            Assert.Throws<ObjectDisposedException>(() => messages.Communicate(8, "controller", "Axis0 position", null, 2.0));
        }
    }

    public class CreateCommandTests
    {
        /// <summary>
        /// The "Go" trigger leads from Idle to Busy, and Busy permits no trigger, so the command
        /// can fire only once per machine.
        /// </summary>
        private static StateMachine<string, string> NewMachine()
        {
            var machine = new StateMachine<string, string>("Idle");
            machine.Configure("Idle").Permit("Go", "Busy");
            return machine;
        }

        [Fact]
        public void FiresAfterExecuteThenHandsTheSameObjectToExit()
        {
            var machine = NewMachine();
            ActionInOut executed = null, exited = null;
            string stateAtExecute = null, stateAtExit = null;
            // The first delegate should run before the trigger fires, when the state is still
            // Idle, and the second after it, when the state is Busy. Both should receive the same
            // ActionInOut, so a value set in the first delegate reaches the second.
            var command = machine.CreateCommand("Go", o =>
            {
                executed = o;
                stateAtExecute = machine.State;
                o.ObjectTransferPrePost = "node";
            }, o =>
            {
                exited = o;
                stateAtExit = machine.State;
            });

            Assert.True(command.CanExecute(null));
            command.Execute(null);

            Assert.Equal("Idle", stateAtExecute);
            Assert.Equal("Busy", stateAtExit);
            Assert.Same(executed, exited);
            Assert.Equal("node", exited.ObjectTransferPrePost);
            // Busy permits no "Go", so the command reports that it can't execute again.
            Assert.False(command.CanExecute(null));
        }

        [Fact]
        public void ClearedGoToNextStateKeepsTheStateAndStillRunsExit()
        {
            var machine = NewMachine();
            bool exitRan = false;
            // Clearing GoToNextState in the first delegate is expected to skip the transition but
            // still run the second delegate. The machine stays in Idle, so the command remains
            // executable.
            var command = machine.CreateCommand("Go", o => o.GoToNextState = false, o => exitRan = true);

            command.Execute(null);

            Assert.Equal("Idle", machine.State);
            Assert.True(exitRan);
            Assert.True(command.CanExecute(null));
        }
    }

    public class ControllerDataParserTests
    {
        /// <summary>
        /// Name and Info only repeat the type's name, and DataType picks how the bytes are read.
        /// </summary>
        private static ControllerTraceParaDef Para(TraceDataType type)
        {
            return new ControllerTraceParaDef { Name = type.ToString(), Info = type.ToString(), DataType = type };
        }

        private static SystemStatusBlock Block(ControllerTraceParaDef para, params byte[][] samples)
        {
            // The samples are laid end to end in Data. For example, two INT32 samples give 8 bytes
            // with a DataLen of 4 each.
            return new SystemStatusBlock { stu = new SampleChannelStatusBlock { DataLen = para.GetDataLen(), Data = samples.SelectMany(s => s).ToArray() } };
        }

        [Fact]
        public void ParsesEveryDataTypeIntoTypedValuesPerRecord()
        {
            // Each type has two values, so every channel holds two records. The values lie near
            // the type's limits or carry a sign, which checks width and signedness.
            var expected = new Dictionary<TraceDataType, object[]>
            {
                [TraceDataType.UINT08] = new object[] { (byte)200, (byte)3 },
                [TraceDataType.INT08] = new object[] { (sbyte)-100, (sbyte)7 },
                [TraceDataType.UINT16] = new object[] { (ushort)60000, (ushort)1 },
                [TraceDataType.INT16] = new object[] { (short)-30000, (short)2 },
                [TraceDataType.UINT32] = new object[] { 4000000000u, 3u },
                [TraceDataType.INT32] = new object[] { -2000000000, 4 },
                [TraceDataType.UINT64] = new object[] { 18000000000000000000ul, 5ul },
                [TraceDataType.INT64] = new object[] { -9000000000000000000L, 6L },
                [TraceDataType.FLOAT32] = new object[] { 1.5f, -2.25f },
                [TraceDataType.FLOAT64] = new object[] { Math.PI, -1e300 },
            };
            var paras = expected.Keys.Select(Para).ToList();
            var blocks = paras.Select(p => Block(p, expected[p.DataType].Select(Bytes).ToArray())).ToArray();

            // One list of values is expected per parameter, in the order of paras, together with
            // the record count and no invalid flag.
            var values = ControllerDataParser.ParseSamplingData(paras, ref blocks, out int records, out bool invalid);

            Assert.Equal(2, records);
            Assert.False(invalid);
            for (int i = 0; i < paras.Count; i++)
                Assert.Equal(expected[paras[i].DataType], values[i].ToArray());
        }

        /// <summary>
        /// The bytes are chosen by the boxed value's runtime type. An int literal such as 1 takes
        /// the int case and 1.0 falls to the default double case.
        /// </summary>
        private static byte[] Bytes(object value)
        {
            switch (value)
            {
                case byte b: return new[] { b };
                case sbyte s: return new[] { (byte)s };
                case ushort v: return BitConverter.GetBytes(v);
                case short v: return BitConverter.GetBytes(v);
                case uint v: return BitConverter.GetBytes(v);
                case int v: return BitConverter.GetBytes(v);
                case ulong v: return BitConverter.GetBytes(v);
                case long v: return BitConverter.GetBytes(v);
                case float v: return BitConverter.GetBytes(v);
                default: return BitConverter.GetBytes((double)value);
            }
        }

        [Fact]
        public void ChannelsWithDifferentCountsOrLostSamplesAreInvalid()
        {
            var paras = new List<ControllerTraceParaDef> { Para(TraceDataType.INT32), Para(TraceDataType.FLOAT64) };
            // The INT32 channel has three records and the FLOAT64 channel one, and the test
            // expects the shorter count, 1, with the result marked invalid.
            var uneven = new[] { Block(paras[0], Bytes(1), Bytes(2), Bytes(3)), Block(paras[1], Bytes(1.0)) };
            var lost = new[] { Block(paras[0], Bytes(1)), Block(paras[1], Bytes(1.0)) };
            // Equal counts with DataLost set on a single channel are still expected to be invalid.
            lost[1].DataLost = true;
            var empty = new SystemStatusBlock[0];

            ControllerDataParser.ParseSamplingData(paras, ref uneven, out int unevenRecords, out bool unevenInvalid);
            ControllerDataParser.ParseSamplingData(paras, ref lost, out int lostRecords, out bool lostInvalid);
            // No parameters and no blocks should give zero records and not be flagged invalid.
            ControllerDataParser.ParseSamplingData(new List<ControllerTraceParaDef>(), ref empty, out int noRecords, out bool noneInvalid);

            Assert.Equal((1, true), (unevenRecords, unevenInvalid));
            Assert.Equal((1, true), (lostRecords, lostInvalid));
            Assert.Equal((0, false), (noRecords, noneInvalid));
        }
    }

    public class MultilingualTests
    {
        [Fact]
        public void TranslatesIntoTheCultureSetAndFallsBackToTheKey()
        {
            // The second key has a text only in en_US, so it shows the fallback while zh_CN is the
            // culture.
            Multilingual.LoadLanguageResource(new Dictionary<string, Dictionary<string, string>>
            {
                ["zh_CN"] = new Dictionary<string, string> { ["Quit now?"] = "现在退出？" },
                ["en_US"] = new Dictionary<string, string> { ["Quit now?"] = "Quit now?", ["日志"] = "Log" },
            });

            Multilingual.SetCulture("zh_CN");
            Assert.Equal("现在退出？", Multilingual.GetTranslation("Quit now?"));
            // zh_CN has no text for this key, so GetTranslation returns the key itself.
            Assert.Equal("日志", Multilingual.GetTranslation("日志"));

            Multilingual.SetCulture("en_US");
            Assert.Equal("Log", Multilingual.GetTranslation("日志"));
            // A key found in no culture comes back unchanged.
            Assert.Equal("Unknown text", Multilingual.GetTranslation("Unknown text"));
        }
    }
}
