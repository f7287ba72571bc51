// Stand-in for ScottPlot 4 (not served; ScottPlot 5 has another API): the Plot members DalviRel calls.
// It keeps the plottables and their data and sets the axis limits from the data; WpfPlot draws them plainly.
using ScottPlot.Plottable;
using ScottPlot.Renderable;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace ScottPlot
{
    public enum Alignment
    {
        UpperLeft
    }

    public class Plot
    {
        private static readonly Color[] Palette = { Color.Blue, Color.Red, Color.Green, Color.DarkOrange, Color.Purple, Color.Brown };
        private readonly List<IPlottable> plottables_ = new List<IPlottable>();
        private readonly List<Axis> axes_ = new List<Axis>();

        public Plot()
        {
            XAxis = AddAxis(Edge.Bottom, 0);
            YAxis = AddAxis(Edge.Left, 0);
        }

        /// <summary>The primary horizontal axis, index 0.</summary>
        public Axis XAxis { get; }

        /// <summary>The primary vertical axis, index 0.</summary>
        public Axis YAxis { get; }

        public string TitleText { get; private set; }
        public bool TitleBold { get; private set; }
        public bool LegendVisible { get; private set; }

        public void Title(string label, bool bold = true)
        {
            TitleText = label;
            TitleBold = bold;
        }

        /// <summary>Shows or hides the labels of the signals; the location is always the upper left.</summary>
        public void Legend(bool enable = true, Alignment location = Alignment.UpperLeft)
        {
            LegendVisible = enable;
        }

        public Axis AddAxis(Edge edge, int axisIndex, string title = null)
        {
            var axis = new Axis(edge, axisIndex);
            axis.Label(title);
            lock (axes_)
                axes_.Add(axis);
            return axis;
        }

        public Axis[] GetAxes()
        {
            lock (axes_)
                return axes_.ToArray();
        }

        /// <summary>The axis of that direction and index; the primary one where there is none.</summary>
        public Axis GetAxis(bool horizontal, int axisIndex)
        {
            return GetAxes().FirstOrDefault(a => a.IsHorizontal == horizontal && a.AxisIndex == axisIndex) ?? (horizontal ? XAxis : YAxis);
        }

        public Crosshair AddCrosshair(double x, double y)
        {
            return Add(new Crosshair { X = x, Y = y });
        }

        public SignalPlotXY AddSignalXY(double[] xs, double[] ys, Color? color = null, string label = null)
        {
            var signal = new SignalPlotXY { Xs = xs, Ys = ys, MaxRenderIndex = xs.Length - 1, Label = label };
            signal.Color = color ?? Palette[GetPlottables().OfType<SignalPlotXY>().Count() % Palette.Length];
            return Add(signal);
        }

        private T Add<T>(T plottable) where T : IPlottable
        {
            lock (plottables_)
                plottables_.Add(plottable);
            return plottable;
        }

        public void Remove(IPlottable plottable)
        {
            lock (plottables_)
                plottables_.Remove(plottable);
        }

        public IPlottable[] GetPlottables()
        {
            lock (plottables_)
                return plottables_.ToArray();
        }

        /// <summary>Sets the limits of each axis to the span of the visible signal points on it, with a margin.</summary>
        public void AxisAuto(double horizontalMargin = .05, double verticalMargin = .1)
        {
            var signals = GetPlottables().OfType<SignalPlotXY>().Where(s => s.IsVisible).ToArray();
            foreach (var axis in GetAxes())
            {
                var values = signals.Where(s => (axis.IsHorizontal ? s.XAxisIndex : s.YAxisIndex) == axis.AxisIndex)
                    .SelectMany(s => (axis.IsHorizontal ? s.Xs : s.Ys).Take(s.MaxRenderIndex + 1))
                    .Where(v => !double.IsNaN(v) && !double.IsInfinity(v)).ToArray();
                if (values.Length == 0)
                    continue;
                double min = values.Min(), max = values.Max();
                double margin = (max - min) * (axis.IsHorizontal ? horizontalMargin : verticalMargin);
                if (margin == 0)
                    margin = Math.Max(Math.Abs(min) * .1, 1);
                axis.Min = min - margin;
                axis.Max = max + margin;
            }
        }
    }
}
