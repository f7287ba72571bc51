// Stand-in for ScottPlot 4 (not served; ScottPlot 5 has another API): the plottables and axes DalviRel uses.
using System.Drawing;

namespace ScottPlot.Plottable
{
    public interface IPlottable
    {
        bool IsVisible { get; set; }
        int XAxisIndex { get; set; }
        int YAxisIndex { get; set; }
    }

    /// <summary>A line through the points (Xs[i], Ys[i]) for i up to MaxRenderIndex.</summary>
    public class SignalPlotXY : IPlottable
    {
        public double[] Xs { get; set; }
        public double[] Ys { get; set; }
        public int MaxRenderIndex { get; set; }
        public Color Color { get; set; }
        public string Label { get; set; }
        public bool IsVisible { get; set; } = true;
        public int XAxisIndex { get; set; }
        public int YAxisIndex { get; set; }
    }

    /// <summary>A vertical and a horizontal line through (X, Y) of the primary axes.</summary>
    public class Crosshair : IPlottable
    {
        public double X { get; set; }
        public double Y { get; set; }
        public bool IsVisible { get; set; } = true;
        public int XAxisIndex { get; set; }
        public int YAxisIndex { get; set; }
    }
}

namespace ScottPlot.Renderable
{
    public enum Edge
    {
        Left,
        Right,
        Bottom,
        Top
    }

    /// <summary>An axis of the plot: Edge Left or Right holds Y values, Bottom or Top X values.</summary>
    public class Axis
    {
        public Axis(Edge edge, int axisIndex)
        {
            Edge = edge;
            AxisIndex = axisIndex;
        }

        public Edge Edge { get; }
        public int AxisIndex { get; }
        public bool IsVisible { get; set; } = true;
        public string LabelText { get; private set; }
        public double Min { get; set; } = -10;
        public double Max { get; set; } = 10;
        public bool IsHorizontal => Edge == Edge.Bottom || Edge == Edge.Top;

        public void Label(string label)
        {
            LabelText = label;
        }
    }
}
