using DalviRel.I.Services.DomainServices;
using DalviRel.Servo;

namespace DalviRel.I.Interfaces
{
    /// <summary>Every class that BootStrapper registers as a plugin.</summary>
    public interface IPlugin
    {
    }

    public interface IDeviceFunctionPlugin : IPlugin
    {
    }

    public interface IDataProcessingPlugin : IPlugin
    {
    }

    /// <summary>
    /// A motion of one axis. Its display name is its ToString().
    /// </summary>
    public interface ISingleAxis : DalviRel.Plugins.Motion.IDeviceMotionPlugin
    {
        string ClassGUID { get; }

        bool Running { get; }

        /// <summary>Keeps what Run needs; configJson null keeps the current settings.</summary>
        void Prepare(IServoController controller, int axis, string configJson, IMotionRecordingService recordingService);

        /// <summary>Returns when the motion has ended or was halted.</summary>
        void Run();

        void Halt();

        /// <summary>Hands this motion to the recording service.</summary>
        void Record();

        string GetConfigJson();

        object ExportRuntimeView();
    }
}

namespace DalviRel.Plugins.Motion
{
    public interface IDeviceMotionPlugin : DalviRel.I.Interfaces.IPlugin
    {
    }
}
