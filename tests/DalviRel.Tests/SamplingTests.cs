/*
 * Samples a moving simulated axis through the trace parameters read from the shipped
 * configuration, parses the samples as the oscilloscope does and checks each channel's values. A
 * second test checks that the scope state machine can still be built when a folder sits where its
 * graph file would be written.
 */
using DalviRel.A.StateMachines;
using DalviRel.Servo;
using DalviRel.Servo.Simulated;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace DalviRel.Tests
{
    public class SamplingTests
    {
        [Fact]
        public void TheShippedTraceParametersOfAMovingAxisAreSampledAsTheParserReadsThem()
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Configuration", "TraceParaConfigSimulatedController.json");
            // Only axis 2 parameters are kept; their list order sets the channel numbers 0 to n-1
            // and the order of the parsed value lists.
            var paras = JsonConvert.DeserializeObject<List<ControllerTraceParaDef>>(File.ReadAllText(file)).Where(p => p.AxisId == 2).ToList();
            var controller = new SimulatedServoController();
            controller.Connect();
            controller.AxisEnable(2);
            // Starts a move so that the position changes while samples are taken.
            controller.AxisMove(2, 1000);
            // the channels as the oscilloscope configures them, then a read as it reads them
            controller.Set_SetSampleChannel(Enumerable.Range(0, paras.Count).ToList(), paras.Select(p => new SystemStatusBlock
            {
                stu = new SampleChannelStatusBlock { DataLen = p.GetDataLen(), DataType = (ushort)p.DataType, AxisId = p.AxisId, Address = p.Address }
            }).ToList());
            // Gives the simulated controller 50 ms to collect samples before they are read.
            Thread.Sleep(50);
            // The read blocks carry only each channel's data length.
            var blocks = paras.Select(p => new SystemStatusBlock { stu = new SampleChannelStatusBlock { DataLen = p.GetDataLen() } }).ToArray();
            controller.Set_READ_SAMPLE_DATA(300, ref blocks);

            var values = ControllerDataParser.ParseSamplingData(paras, ref blocks, out int records, out bool invalid);
            // Finds a parameter's value list by name through its index in the parameter list.
            List<object> Values(string name) => values[paras.FindIndex(p => p.Name == name)];

            Assert.False(invalid);
            // Expects at least 40 records from the 50 ms wait and no more than the 300 requested.
            Assert.InRange(records, 40, 300);
            var positions = Values("FPosition").Cast<double>().ToList();
            Assert.True(positions.Last() > positions.First() && positions.First() > 0);
            Assert.All(Values("FVelocity"), v => Assert.Equal(10.0, (double)v));
            // Compares at float precision, so RPosition only needs to match the position to single
            // precision.
            Assert.Equal((float)positions.Last(), (float)Values("RPosition").Last());
            // Encoder counts are the position times 1000, rounded; a position of 0.5123 gives 512.
            Assert.Equal((int)Math.Round(positions.Last() * 1000), (int)Values("EncoderCounts").Last());
            Assert.All(Values("Status"), v => Assert.Equal((ushort)EnumAxisStatus.Motion, (ushort)v));
        }

        [Fact]
        public void TheScopeStateMachineIsMadeWhereItsGraphCannotBeWritten()
        {
            // a folder in the graph file's place stands for an install folder that the user cannot write to
            string graph = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"StateMachines\ScopeStateMachine.dot");
            // The finally block deletes this folder so it doesn't stay behind for later runs, even
            // when the assertion fails.
            Directory.CreateDirectory(graph);
            try
            {
                // Construction must not throw, and the machine starts in Init.
                Assert.Equal(ScopeStates.Init, new ScopeStateMachine().State);
            }
            finally
            {
                Directory.Delete(graph);
            }
        }
    }
}
