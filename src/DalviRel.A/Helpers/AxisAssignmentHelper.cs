using ScottPlot;
using ScottPlot.Renderable;
using System.Collections.Generic;
using System.Linq;

namespace DalviRel.A.Helpers
{
    /// <summary>
    /// Gives each parameter name an axis of its own on one edge of a plot, so that each parameter keeps its own scale.
    /// The first axis is the plot's primary one (index 0); the others get indexes from 2 on, after the secondary axis.
    /// </summary>
    public class AxisAssignmentHelper
    {
        private readonly List<Axis> axes_ = new List<Axis>();
        private readonly Dictionary<string, Axis> assigned_ = new Dictionary<string, Axis>();

        public AxisAssignmentHelper(WpfPlot plot, Edge edge, int iAxisCount)
        {
            for (int i = 0; i < iAxisCount; i++)
                axes_.Add(i > 0 ? plot.Plot.AddAxis(edge, i + 1) : edge == Edge.Bottom ? plot.Plot.XAxis : plot.Plot.YAxis);
            ClearAssignment();
        }

        /// <summary>The axis of the parameter; a free one, labelled with its name, the first time.</summary>
        public Axis SearchAxis(string paraName)
        {
            if (!assigned_.TryGetValue(paraName, out Axis axis))
            {
                axis = axes_.First(a => !assigned_.ContainsValue(a));
                assigned_[paraName] = axis;
                axis.Label(paraName);
                axis.IsVisible = true;
            }
            return axis;
        }

        /// <summary>Frees every axis; all but the primary one are hidden until given again.</summary>
        public void ClearAssignment()
        {
            assigned_.Clear();
            foreach (var axis in axes_)
            {
                axis.Label(null);
                axis.IsVisible = axis.AxisIndex == 0;
            }
        }
    }
}
