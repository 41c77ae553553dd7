/*
 * Groups empty marker types under ActorTags; each implements ILoggerTag and carries no members, so
 * they serve only as type tags.
 */
namespace Drasario.Racing.Actor.VehicleActor
{
    using Common;

    public class ActorTags : ILoggerTag
    {
        public class Modules : ILoggerTag {}
        public class Parts : ILoggerTag {}
        public class Paints : ILoggerTag {}
        public class Telemetry : ILoggerTag {}
        public class Racer : ILoggerTag {}
        public class RaceMarkers : ILoggerTag {}
    }
}
