/*
 * Defines logger tag types that serve as generic arguments to IDrasarioLogger calls, such as
 * Log<VehicleRuntimeTags.Network>, so vehicle log messages can be tagged and filtered.
 */
using Drasario.Common;

namespace Drasario.Vehicle
{
    /// <summary>
    /// Tags to filter logs from Debug Overlay
    /// </summary>
    public sealed class VehicleRuntimeTags : ILoggerTag
    {
        /// <summary>
        /// Each nested class is an empty marker whose type alone identifies the tag. A new tag is
        /// added by declaring another sealed class that implements ILoggerTag.
        /// </summary>
        public sealed class AxleTransform : ILoggerTag{}
        public sealed class CarDynamicsData : ILoggerTag{}
        public sealed class CarDynamics : ILoggerTag{}
        public sealed class ClientPlayerSend : ILoggerTag{}
        public sealed class ClientPlayerReceived : ILoggerTag{}
        public sealed class ClutchControl : ILoggerTag{}
        public sealed class Dynamics : ILoggerTag{}
        public sealed class DynamicsManager : ILoggerTag{}
        public sealed class FourWheelElementData : ILoggerTag{}
        public sealed class GearBoxControl : ILoggerTag{}
        public sealed class Hub : ILoggerTag{}
        public sealed class MotionDamper : ILoggerTag{}
        public sealed class NativeAxleLoggerTag : ILoggerTag{}
        public sealed class NativeCarDynamicsLoggerTag : ILoggerTag{}
        public sealed class NativeDataGenerationUtils : ILoggerTag{}
        public sealed class NativeShaft : ILoggerTag{}
        /// <summary>
        /// SyncMultiplayerSingleton logs its send, receive and client-player messages under this
        /// tag.
        /// </summary>
        public sealed class Network : ILoggerTag{}
        public sealed class NetworkClientPlayer : ILoggerTag{}
        public sealed class Shaft : ILoggerTag{}
        public sealed class ShaftAnchor : ILoggerTag{}
        public sealed class TelemetryAccelerationDataExtractor : ILoggerTag{}
        public sealed class Vehicle : ILoggerTag{}
        public sealed class Wheel : ILoggerTag{}
        public sealed class WheelTransform : ILoggerTag{}
        /// <summary>
        /// Tags need not follow the naming of the others; the type is what filtering uses.
        /// </summary>
        public sealed class InputLoggerTag : ILoggerTag{}
        public sealed class ContextsTag : ILoggerTag{}
    }
}
