using DalviRel.A.Services;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace DalviRel.Tests
{
    public class MotionRecordingServiceTests
    {
        private static readonly List<string> Guids = new List<string> { "motion" }, Devices = new List<string> { "controller" },
            Axes = new List<string> { "1" }, Configs = new List<string> { "{\"TargetPosition\":5.0}" };

        [Fact]
        public void KeepsOnlyWhatIsRecordedWhileRecordingAndSavesAndLoadsIt()
        {
            var service = new MotionRecordingService();
            service.Record(Guids, Devices, Axes, Configs);
            Assert.Empty(service);

            service.InRecording = true;
            service.Record(Guids, Devices, Axes, Configs);
            service.Record(Guids, new List<string> { "other controller" }, Axes, Configs);
            string file = Path.GetTempFileName();
            service.Save(file);

            var loaded = new MotionRecordingService();
            loaded.Load(file);
            Assert.Equal(JsonConvert.SerializeObject(service.ToList()), JsonConvert.SerializeObject(loaded.ToList()));
            Assert.Equal(new[] { "controller", "other controller" }, loaded.Select(r => r.DeviceIDs.Single()));

            service.Clear();
            Assert.Empty(service);
        }
    }

    public class ItemsByIdTests
    {
        [Fact]
        public void QueryItemGivesNullForAnUnknownIdAndTheItemKeptUnderAKnownOne()
        {
            var stateMachines = new StateMachineManagerService();
            var machine = new object();
            Assert.Null(stateMachines.QueryItem("controller:0"));

            stateMachines.AddNewItem("controller:0", machine);

            Assert.Same(machine, stateMachines.QueryItem("controller:0"));
            Assert.Null(new AxisStatusManagerService().QueryItem("controller:0"));
        }
    }
}
