using MYLibrary.Bindings;
using MYLibrary.ClassFeatures;
using System;
using System.ComponentModel;
using System.Linq;

namespace DalviRel.I.BaseClasses
{
    /// <summary>A node of a tree that the main window shows: a device or function with its views and context menu.</summary>
    public class VisualTreeNode : BindableBase
    {
        private string _Description;
        public string Description
        {
            get { return _Description; }
            set { UpdateProperty(ref _Description, value); }
        }

        public IDistinguishable DeviceOrFunc { get; set; }

        public BindingList<VisualTreeNode> Children { get; set; } = new BindingList<VisualTreeNode>();

        /// <summary>Shown beside the description in the tree.</summary>
        public object SummaryView { get; set; }

        /// <summary>Shown beside the tree while the node is selected.</summary>
        public object DetailView { get; set; }

        /// <summary>The context menu opened on the node.</summary>
        public object Menu { get; set; }
    }

    public class VisualTree : BindingList<VisualTreeNode>
    {
        /// <summary>The node of the device, at any level, or null.</summary>
        public VisualTreeNode SearchNodeByDevice(IDistinguishable device)
        {
            return Search(this, device);
        }

        private static VisualTreeNode Search(BindingList<VisualTreeNode> nodes, IDistinguishable device)
        {
            return nodes.Select(node => Equals(node.DeviceOrFunc, device) ? node : Search(node.Children, device))
                .FirstOrDefault(node => node != null);
        }

        /// <summary>Whether both trees exist and measure the same, or neither exists.</summary>
        public static bool Compare(VisualTree left, VisualTree right, Func<VisualTree, int> measure)
        {
            if (left == null || right == null)
                return left == right;
            return measure(left) == measure(right);
        }
    }

    /// <summary>A device as the configuration file keeps it.</summary>
    public class ConfigTreeNode
    {
        public string GUID { get; set; }
        public string InstanceID { get; set; }
        public string ConfigString { get; set; }
        public BindingList<ConfigTreeNode> Children { get; set; } = new BindingList<ConfigTreeNode>();
    }

    public class ConfigTree : BindingList<ConfigTreeNode>
    {
        /// <summary>The node of the instance, at any level, or null.</summary>
        public ConfigTreeNode SearchNodeByInstanceID(string instanceID)
        {
            return Search(this, instanceID);
        }

        private static ConfigTreeNode Search(BindingList<ConfigTreeNode> nodes, string instanceID)
        {
            return nodes.Select(node => node.InstanceID == instanceID ? node : Search(node.Children, instanceID))
                .FirstOrDefault(node => node != null);
        }
    }

    /// <summary>A choice offered in SelectAndConfigView.</summary>
    public class CandidateView
    {
        public string Name { get; set; }
        public object View { get; set; }
        public object Tag { get; set; }
    }
}
