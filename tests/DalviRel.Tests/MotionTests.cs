/*
 * Exercises the point-to-point motion plugin on a simulated servo controller, the axis state
 * machine's transition table, and the single-axis motion view model's restore of a recording. The
 * motion tests follow the order Prepare, then optionally Record, then Run or Halt, and each test
 * builds its own controller so no axis state carries over between them. The state machine tests
 * read the machine's description through GetInfo rather than firing triggers.
 */
using DalviRel.A.Services;
using DalviRel.A.StateMachines;
using DalviRel.A.ViewModels;
using DalviRel.I.Services.AppServices;
using DalviRel.I.Services.DomainServices;
using DalviRel.Plugins.Motion;
using DalviRel.Plugins.Motion.ISingleAxis;
using DalviRel.Servo;
using DalviRel.Servo.Simulated;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using Xunit;

namespace DalviRel.Tests
{
    public class PointToPointMotionTests
    {
        /// <summary>
        /// Returns a simulated controller that is connected and has axis 1 enabled, ready for a
        /// move on that axis.
        /// </summary>
        private static SimulatedServoController EnabledController()
        {
            var controller = new SimulatedServoController();
            controller.Connect();
            controller.AxisEnable(1);
            return controller;
        }

        [Fact]
        public void RunMovesTheAxisToTheTargetOfItsSettingsAndRecordRecordsThem()
        {
            var controller = EnabledController();
            // Record only keeps entries while InRecording is true; the recording service test
            // shows a call made before that leaves the service empty.
            var recording = new MotionRecordingService { InRecording = true };
            var motion = new PointToPointMotion();

            motion.Prepare(controller, 1, "{\"TargetPosition\":0.4,\"Velocity\":20.0}", recording);
            motion.Record();
            motion.Run();

            // Compares to six decimal places, so small simulation rounding around 0.4 still
            // passes.
            Assert.Equal(0.4, controller.AxisGetFPosition(1), 6);
            Assert.Equal(EnumAxisStatus.None, controller.AxisGetStatus(1));
            Assert.False(motion.Running);
            var record = recording.Single();
            // The record is four parallel lists, each holding one entry here: motion GUID,
            // controller instance ID, axis index as text, and the motion's config JSON.
            Assert.Equal(new[] { motion.ClassGUID, controller.InstanceID, "1", motion.GetConfigJson() },
                new[] { record.MotionGUIDs.Single(), record.DeviceIDs.Single(), record.AxisIndexes.Single(), record.MotionConfigs.Single() });

            // Preparing again with null settings must keep the settings from the earlier call,
            // which the next assertion checks through the config JSON.
            motion.Prepare(controller, 1, null, recording);
            Assert.Equal("{\"TargetPosition\":0.4,\"Velocity\":20.0}", motion.GetConfigJson());
        }

        [Fact]
        public async Task HaltStopsTheRunningMoveAndRunReturns()
        {
            var controller = EnabledController();
            // A far target at low velocity keeps the move running long enough to halt it partway.
            var motion = new PointToPointMotion { TargetPosition = 500, Velocity = 10 };
            motion.Prepare(controller, 1, null, new MotionRecordingService());

            var run = Task.Run(motion.Run);
            // Polls every 5 ms, for at most 400 rounds (about 2 s), until the position leaves
            // zero, so Halt is sent after the move has started.
            for (int wait = 0; wait < 400 && controller.AxisGetFPosition(1) == 0; wait++)
                await Task.Delay(5);
            Assert.True(motion.Running);
            motion.Halt();
            await run;

            double halted = controller.AxisGetFPosition(1);
            // The axis stopped above zero and no further than 100, well short of the 500 target.
            Assert.InRange(halted, 1e-9, 100);
            // Waits 20 ms and checks the position is unchanged, showing the axis really stopped
            // and not only that Run returned.
            await Task.Delay(20);
            Assert.Equal(halted, controller.AxisGetFPosition(1));
            Assert.False(motion.Running);
        }

        [Fact]
        public void RunThrowsWhenTheAxisStopsOnAnError()
        {
            var controller = EnabledController();
            // With these settings the simulated axis ends in ConditionError, as asserted below,
            // and Run must report that by throwing InvalidOperationException.
            var motion = new PointToPointMotion { TargetPosition = 1001, Velocity = 10000 };
            motion.Prepare(controller, 1, null, new MotionRecordingService());

            Assert.Throws<InvalidOperationException>(() => motion.Run());
            Assert.Equal(EnumAxisStatus.ConditionError, controller.AxisGetStatus(1));
        }
    }

    public class AxisStateMachineTests
    {
        [Fact]
        public void TheEndOfAMoveIsIgnoredOnceTheAxisLeftMovingButMovesEndInEnabled()
        {
            // Keys each state's description by its underlying state so its ignored triggers and
            // fixed transitions can be looked up directly.
            var states = new AxisStateMachine().GetInfo().States.ToDictionary(s => s.UnderlyingState);

            // A Stable trigger that comes after the axis left Moving for Halted, InError or
            // Unconnected must be ignored, not taken as a transition.
            foreach (AxisStates left in new[] { AxisStates.Halted, AxisStates.InError, AxisStates.Unconnected })
                Assert.Contains(AxisStateTriggers.Stable, states[left].IgnoredTriggers.Select(t => (AxisStateTriggers)t.Trigger.UnderlyingTrigger));
            // Single also asserts that Moving has exactly one Stable transition.
            Assert.Equal(AxisStates.Enabled, states[AxisStates.Moving].FixedTransitions
                .Single(t => (AxisStateTriggers)t.Trigger.UnderlyingTrigger == AxisStateTriggers.Stable).DestinationState.UnderlyingState);
        }

        [Fact]
        public void ADisconnectWhileTheAxisMovesRunsAMotionOrHomesLeavesItUnconnected()
        {
            var states = new AxisStateMachine().GetInfo().States.ToDictionary(s => s.UnderlyingState);

            // Single asserts each of these busy states has exactly one Disconnect transition, and
            // it must lead to Unconnected.
            foreach (AxisStates busy in new[] { AxisStates.Moving, AxisStates.MotionRunning, AxisStates.Homing })
                Assert.Equal(AxisStates.Unconnected, states[busy].FixedTransitions
                    .Single(t => (AxisStateTriggers)t.Trigger.UnderlyingTrigger == AxisStateTriggers.Disconnect).DestinationState.UnderlyingState);
        }
    }

    public class SingleAxisMotionViewModelTests
    {
        /// <summary>Hands out the motion plugins, as the container does.</summary>
        private class MotionPlugins : IObjectManagerService
        {
            public CompositeDisposable Disposables { get; } = new CompositeDisposable();
            /// <summary>
            /// Ignores T and casts a new one-element array holding a PointToPointMotion to it; a
            /// request for a type the array can't be cast to throws InvalidCastException.
            /// </summary>
            public T Resolve<T>() => (T)(object)new IDeviceMotionPlugin[] { new PointToPointMotion() };
        }

        [Fact]
        public void RestoringARecordOfAnUnknownControllerAxisOrMotionFailsWithItsMessage()
        {
            var controller = new SimulatedServoController();
            var viewModel = new SingleAxisMotionViewModel(controller, new Dictionary<string, AxisControllerCollectionViewModel>(),
                new MotionRecordingService(), new MotionPlugins());
            // Two entries, read by index across the parallel lists: the first names an unknown
            // motion and controller, the second names a known motion and controller but an empty
            // axis index.
            var unknown = new MotionRecordingHelper
            {
                MotionGUIDs = { "unknown motion", new PointToPointMotion().ClassGUID },
                DeviceIDs = { "unknown controller", controller.InstanceID },
                AxisIndexes = { "0", "" },
                MotionConfigs = { "", "" }
            };
            // Starts true so the test can see the restore turn it false.
            bool result = true;
            string message = "";

            viewModel.RestoreMotionList(unknown, ref result, ref message);

            Assert.False(result);
            Assert.StartsWith("Failed to restore motion list!", message);
            // Both entries are still added despite the failure, each left with no controller and
            // no motion selected.
            Assert.Equal(2, viewModel.SingleAxisMotions.Count);
            Assert.All(viewModel.SingleAxisMotions, motion => Assert.Null(motion.SelectedAxisController));
            Assert.All(viewModel.SingleAxisMotions, motion => Assert.Null(motion.SelectedMotion));
        }
    }
}
