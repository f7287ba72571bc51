using MYLibrary.ClassFeatures;
using System;

namespace DalviRel.Interfaces
{
    /// <summary>
    /// A device that a plugin supplies: one instance per device in the tree, configured by a config object that travels as JSON.
    /// </summary>
    public interface IDevice : IDistinguishable
    {
        /// <summary>The name of the device's kind.</summary>
        string Name { get; }

        /// <summary>Tells the device's kind apart; kept in the configuration tree.</summary>
        string ClassGUID { get; }

        bool Connected { get; }

        void Connect();

        void Disconnect();

        /// <summary>Held while a sequence of calls must not be interleaved with another thread's.</summary>
        IDisposable GetLock();

        void Initialize(object config);

        object ConvertJsonToConfig(string json);

        /// <summary>The config as it is edited now.</summary>
        object GetConfigNew();

        void SetInstanceID(string instanceID);

        /// <summary>Takes the description of the edited config as the device's description.</summary>
        void SyncDescriptionDevAndConf();

        /// <summary>A new device of the same kind and config, with its own instance id.</summary>
        IDevice Clone();

        /// <summary>A view editing the config; onChanged is called when it is edited.</summary>
        object GetViewForConfigNew(Action onChanged = null);

        object GetViewForParaSetting();
    }
}
