/*
 * Tests MotionRecordingService's recording switch, its save and load round trip and Clear, the
 * search of config and visual trees through nested levels, and the split of a motion record by
 * device ID. The record fixtures are parallel lists in which one index across all four lists makes
 * one entry.
 */
using DalviRel.A.Services;
using DalviRel.I.BaseClasses;
using DalviRel.I.Services.DomainServices;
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
        /// <summary>
        /// One entry of shared fixture data, laid out as parallel lists.
        /// </summary>
        private static readonly List<string> Guids = new List<string> { "motion" }, Devices = new List<string> { "controller" },
            Axes = new List<string> { "1" }, Configs = new List<string> { "{\"TargetPosition\":5.0}" };

        [Fact]
        public void KeepsOnlyWhatIsRecordedWhileRecordingAndSavesAndLoadsIt()
        {
            var service = new MotionRecordingService();
            // InRecording is false by default, so this call adds nothing.
            service.Record(Guids, Devices, Axes, Configs);
            Assert.Empty(service);

            service.InRecording = true;
            service.Record(Guids, Devices, Axes, Configs);
            // Differs from the first record only in device ID, so their order can be checked after
            // loading.
            service.Record(Guids, new List<string> { "other controller" }, Axes, Configs);
            string file = Path.GetTempFileName();
            service.Save(file);

            var loaded = new MotionRecordingService();
            loaded.Load(file);
            // Compares the JSON of both record lists, so entries are matched by content rather
            // than by reference.
            Assert.Equal(JsonConvert.SerializeObject(service.ToList()), JsonConvert.SerializeObject(loaded.ToList()));
            Assert.Equal(new[] { "controller", "other controller" }, loaded.Select(r => r.DeviceIDs.Single()));

            service.Clear();
            Assert.Empty(service);
        }
    }

    public class TreeAndListTests
    {
        /// <summary>
        /// A minimal device whose description is its instance ID, used to fill visual tree nodes.
        /// </summary>
        private class Device : MYLibrary.ClassFeatures.IDistinguishable
        {
            public string InstanceID { get; set; }
            public string Description => InstanceID;
        }

        [Fact]
        public void TreesAreSearchedThroughEveryLevel()
        {
            var config = new ConfigTree { new ConfigTreeNode { InstanceID = "controller" } };
            config[0].Children.Add(new ConfigTreeNode { InstanceID = "driver" });
            Device controller = new Device { InstanceID = "controller" }, driver = new Device { InstanceID = "driver" };
            var visual = new VisualTree { new VisualTreeNode { DeviceOrFunc = controller } };
            visual[0].Children.Add(new VisualTreeNode { DeviceOrFunc = driver });

            // The match sits one level below the root, so the search must descend into children.
            Assert.Same(config[0].Children[0], config.SearchNodeByInstanceID("driver"));
            Assert.Null(config.SearchNodeByInstanceID("unknown"));
            Assert.Same(visual[0].Children[0], visual.SearchNodeByDevice(driver));
            // A different object with the same InstanceID isn't found, so the visual search goes
            // by the device object, not by its ID.
            Assert.Null(visual.SearchNodeByDevice(new Device { InstanceID = "driver" }));
        }

        [Fact]
        public void SplitByDevIDKeepsEachDevicesEntriesInOrder()
        {
            var list = new MotionRecordingHelper
            {
                MotionGUIDs = { "m1", "m2", "m3" },
                DeviceIDs = { "b", "a", "b" },
                AxisIndexes = { "0", "1", "2" },
                MotionConfigs = { "c1", "c2", "c3" }
            };

            var split = list.SplitByDevID();

            // One part per device, in the order each device first appears, so "b" comes before
            // "a".
            Assert.Equal(new[] { "b", "a" }, split.Select(s => s.DeviceIDs.Distinct().Single()));
            // The entries of "b" keep their original order, m1 before m3.
            Assert.Equal(new[] { "m1", "m3" }, split[0].MotionGUIDs);
            Assert.Equal(new[] { "0", "2" }, split[0].AxisIndexes);
            Assert.Equal(new[] { "c2" }, split[1].MotionConfigs);
        }
    }
}
