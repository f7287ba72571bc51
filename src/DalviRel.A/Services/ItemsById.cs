using DalviRel.I.Services.AppServices;
using System.Collections.Concurrent;

namespace DalviRel.A.Services
{
    /// <summary>Objects kept by id; QueryItem gives null for an id that holds none.</summary>
    public abstract class ItemsById
    {
        private readonly ConcurrentDictionary<string, object> items_ = new ConcurrentDictionary<string, object>();

        public object QueryItem(string sID)
        {
            return items_.TryGetValue(sID, out object item) ? item : null;
        }

        public void AddNewItem(string sID, object item)
        {
            items_[sID] = item;
        }
    }

    /// <summary>The state machines of the devices and axes, kept across their views.</summary>
    public class StateMachineManagerService : ItemsById, IStateMachineManagerService
    {
    }

    /// <summary>The status of each axis, kept across its views.</summary>
    public class AxisStatusManagerService : ItemsById, IAxisStatusManagerService
    {
    }
}
