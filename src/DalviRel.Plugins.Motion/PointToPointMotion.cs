/*
 * Drives one servo axis to a target position at a set speed and blocks until the move ends.
 * Prepare must run before any other call, since it stores the controller, axis and recording
 * service and loads TargetPosition and Velocity from JSON of the shape GetConfigJson writes. Run
 * sends the speed and the move, polls the axis status until motion stops, and throws if the axis
 * stopped on an error. Record hands that same JSON to the recording service along with the class
 * id, controller and axis.
 */
using DalviRel.I.Services.DomainServices;
using DalviRel.Servo;
using MYLibrary.Localization;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Controls;

namespace DalviRel.Plugins.Motion.ISingleAxis
{
    /// <summary>
    /// A single-axis motion: moves its axis to TargetPosition at Velocity.
    /// </summary>
    public class PointToPointMotion : DalviRel.I.Interfaces.ISingleAxis
    {
        private IServoController controller_;
        private int axis_;
        private IMotionRecordingService recordingService_;

        public string ClassGUID => "6B1F1C52-3C4E-4F7A-9D2B-0A1B2C3D4E5F";

        public bool Running { get; private set; }

        public double TargetPosition { get; set; } = 10;

        public double Velocity { get; set; } = 10;

        public void Prepare(IServoController controller, int axis, string configJson, IMotionRecordingService recordingService)
        {
            controller_ = controller;
            axis_ = axis;
            recordingService_ = recordingService;
            // Without a config the defaults of 10 stay; PopulateObject sets only the properties
            // the JSON names.
            if (!string.IsNullOrEmpty(configJson))
                JsonConvert.PopulateObject(configJson, this);
        }

        public string GetConfigJson()
        {
            return JsonConvert.SerializeObject(new { TargetPosition, Velocity });
        }

        public void Run()
        {
            Running = true;
            try
            {
                // The lock is held only while the two commands are sent, not during the wait
                // below.
                using (controller_.GetLock())
                {
                    controller_.AxisSetVelocity(axis_, Velocity);
                    controller_.AxisMove(axis_, TargetPosition);
                }
                EnumAxisStatus status;
                // Polls every 10 ms with no timeout; status keeps the last reading for the error
                // check after the loop.
                while (((status = controller_.AxisGetStatus(axis_)) & EnumAxisStatus.Motion) != 0)
                    Thread.Sleep(10);
                if ((status & EnumAxisStatus.ConditionError) != 0)
                    throw new InvalidOperationException($"Axis {axis_} stopped on an error before {TargetPosition}!");
            }
            finally
            {
                Running = false;
            }
        }

        public void Halt()
        {
            using (controller_.GetLock())
                controller_.AxisHalt(axis_);
        }

        public void Record()
        {
            // The four lists are parallel, with one entry each here: class id, controller
            // instance, axis number as text and config JSON.
            recordingService_.Record(new List<string> { ClassGUID }, new List<string> { controller_.InstanceID },
                new List<string> { axis_.ToString() }, new List<string> { GetConfigJson() });
        }

        /// <summary>Edits TargetPosition and Velocity.</summary>
        public object ExportRuntimeView()
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, DataContext = this };
            foreach (var name in new[] { nameof(TargetPosition), nameof(Velocity) })
            {
                panel.Children.Add(new Label { Content = Multilingual.GetTranslation(name) });
                var box = new TextBox { MinWidth = 60, VerticalContentAlignment = System.Windows.VerticalAlignment.Center };
                // The path is the property name on the DataContext set above; text that is not a
                // number fails conversion and leaves the property unchanged.
                box.SetBinding(TextBox.TextProperty, name);
                panel.Children.Add(box);
            }
            return panel;
        }

        public override string ToString()
        {
            return Multilingual.GetTranslation("Point-to-point move");
        }
    }
}
