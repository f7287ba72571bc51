// Stand-in for ScottPlot 4's WpfPlot (not served; ScottPlot 5 has another API): a plain WPF element that draws
// the Plot's visible signals, crosshair, title, legend and axis ranges. Not ScottPlot's renderer.
using ScottPlot.Plottable;
using ScottPlot.Renderable;
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace ScottPlot
{
    public class WpfPlot : FrameworkElement
    {
        public WpfPlot()
        {
            MinHeight = 150;
            ClipToBounds = true;
        }

        public Plot Plot { get; } = new Plot();

        /// <summary>Draws the plot again; may be called from any thread.</summary>
        public void Refresh()
        {
            Dispatcher.BeginInvoke(new Action(InvalidateVisual));
        }

        /// <summary>The mouse position in the coordinates of the axes.</summary>
        public (double x, double y) GetMouseCoordinates(int xAxisIndex = 0, int yAxisIndex = 0)
        {
            Point position = Mouse.GetPosition(this);
            Axis xAxis = Plot.GetAxis(true, xAxisIndex), yAxis = Plot.GetAxis(false, yAxisIndex);
            // Unlike ScottPlot 4, which maps the mouse within the data area inside the axis
            // margins, this stub maps the whole element, so x runs from Min at the left edge to
            // Max at the right and y from Max at the top.
            return (xAxis.Min + position.X / ActualWidth * (xAxis.Max - xAxis.Min),
                yAxis.Max - position.Y / ActualHeight * (yAxis.Max - yAxis.Min));
        }

        private Point ToPixel(double x, double y, Axis xAxis, Axis yAxis)
        {
            // Drawing uses the same whole-element mapping; ScottPlot 4 draws into the data area
            // and adds tick labels, which this stub does not.
            return new Point((x - xAxis.Min) / (xAxis.Max - xAxis.Min) * ActualWidth,
                ActualHeight - (y - yAxis.Min) / (yAxis.Max - yAxis.Min) * ActualHeight);
        }

        private static Brush BrushOf(SignalPlotXY signal)
        {
            return new SolidColorBrush(Color.FromArgb(signal.Color.A, signal.Color.R, signal.Color.G, signal.Color.B));
        }

        private FormattedText Text(string text, Brush brush, bool bold = false)
        {
            return new FormattedText(text ?? "", CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal),
                12, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        }

        protected override void OnRender(DrawingContext dc)
        {
            dc.DrawRectangle(Brushes.White, new Pen(Brushes.Gray, 1), new Rect(RenderSize));
            var plottables = Plot.GetPlottables();
            var signals = plottables.OfType<SignalPlotXY>().Where(s => s.IsVisible).ToArray();
            foreach (var signal in signals)
            {
                Axis xAxis = Plot.GetAxis(true, signal.XAxisIndex), yAxis = Plot.GetAxis(false, signal.YAxisIndex);
                var geometry = new StreamGeometry();
                using (var context = geometry.Open())
                {
                    int last = Math.Min(signal.MaxRenderIndex, Math.Min(signal.Xs.Length, signal.Ys.Length) - 1);
                    for (int i = 0; i <= last; i++)
                    {
                        Point point = ToPixel(signal.Xs[i], signal.Ys[i], xAxis, yAxis);
                        if (i == 0)
                            context.BeginFigure(point, false, false);
                        else
                            context.LineTo(point, true, false);
                    }
                }
                dc.DrawGeometry(null, new Pen(BrushOf(signal), 1), geometry);
            }
            foreach (var crosshair in plottables.OfType<Crosshair>().Where(c => c.IsVisible))
            {
                Point point = ToPixel(crosshair.X, crosshair.Y,
                    Plot.GetAxis(true, crosshair.XAxisIndex), Plot.GetAxis(false, crosshair.YAxisIndex));
                var pen = new Pen(Brushes.DarkGray, 1) { DashStyle = DashStyles.Dash };
                dc.DrawLine(pen, new Point(point.X, 0), new Point(point.X, ActualHeight));
                dc.DrawLine(pen, new Point(0, point.Y), new Point(ActualWidth, point.Y));
                dc.DrawText(Text($"({crosshair.X:G4}, {crosshair.Y:G4})", Brushes.Black), new Point(point.X + 4, point.Y - 16));
            }
            var title = Text(Plot.TitleText, Brushes.Black, Plot.TitleBold);
            dc.DrawText(title, new Point((ActualWidth - title.Width) / 2, 2));
            double y = 20;
            if (Plot.LegendVisible)
            {
                foreach (var signal in signals)
                {
                    dc.DrawText(Text(signal.Label, BrushOf(signal)), new Point(6, y));
                    y += 16;
                }
            }
            foreach (var axis in Plot.GetAxes().Where(a => a.IsVisible))
            {
                var range = Text($"{axis.Edge} {axis.AxisIndex} {axis.LabelText}: {axis.Min:G4} .. {axis.Max:G4}", Brushes.DimGray);
                dc.DrawText(range, new Point(ActualWidth - range.Width - 6, y));
                y += 16;
            }
        }
    }
}
