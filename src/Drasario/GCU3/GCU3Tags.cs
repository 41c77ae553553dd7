/*
 * Declares logger tag types for the GCU3 code. Each tag is an empty sealed class implementing
 * ILoggerTag, used as a type argument in the same way IDrasarioLogger.LogError<TerrainTags> is
 * called elsewhere. GCU3Tags itself is also a tag, and nested classes act as sub-tags, such as one
 * per race mode under RaceModes.
 */
using Drasario.Common;
using UnityEngine;

namespace Drasario.GCU3
{
    public sealed class GCU3Tags : ILoggerTag
    {
        /// <summary>
        /// Tags have no members and only the type identifies them, so renaming or moving one
        /// affects every call site that names it.
        /// </summary>
        public sealed class Activity : ILoggerTag { }

        public sealed class AI : ILoggerTag { }
        public sealed class Analytics : ILoggerTag { }
        public sealed class Animation : ILoggerTag { }
        public sealed class AR : ILoggerTag { }
        public sealed class Audio : ILoggerTag { }
        public sealed class Booting : ILoggerTag { }
        public sealed class Camera : ILoggerTag { }
        public sealed class CarDealer : ILoggerTag { }
        public sealed class Catalog : ILoggerTag { }
        public sealed class CinematicIntro : ILoggerTag { }
        public sealed class Driver : ILoggerTag { }
        public sealed class Input : ILoggerTag
        {
            /// <summary>
            /// A nested sub-tag, addressed as GCU3Tags.Input.GamepadProfileHandler.
            /// </summary>
            public sealed class GamepadProfileHandler : ILoggerTag { }
        }
        public sealed class Loading : ILoggerTag { }
        public sealed class MyDorvolia : ILoggerTag 
        {
            /// <summary>
            /// Addressed as GCU3Tags.MyDorvolia.Flow.
            /// </summary>
            public sealed class Flow : ILoggerTag { }
        }
        public sealed class Network : ILoggerTag { }
        public sealed class Leaderboards : ILoggerTag { }
        public sealed class OnBoarding : ILoggerTag { }
        public sealed class Passives : ILoggerTag { }

        //Performance shop related tags
        public sealed class PerformanceShop : ILoggerTag
        {
            public sealed class Building : ILoggerTag { }
            /// <summary>
            /// This is a separate type from the top-level GCU3Tags.Camera; inside PerformanceShop
            /// the name Camera resolves to this nested one.
            /// </summary>
            public sealed class Camera : ILoggerTag { }
            public sealed class Engineers : ILoggerTag { }
            public sealed class Sequence : ILoggerTag { }
        }

        public sealed class PlayGo : ILoggerTag { }
        public sealed class PriorityManagement : ILoggerTag { }
        public sealed class RaceModes : ILoggerTag
        {
            /// <summary>
            /// There is one sub-tag per race mode, addressed as GCU3Tags.RaceModes.Classic and so
            /// on.
            /// </summary>
            public sealed class Classic : ILoggerTag { }
            public sealed class Countdown : ILoggerTag { }
            public sealed class Duel : ILoggerTag { }
            public sealed class FreeRoaming : ILoggerTag { }
            public sealed class GentleRun : ILoggerTag { }
            public sealed class Highway : ILoggerTag { }
            public sealed class TimeAttack : ILoggerTag { }
        }
        public sealed class Racer : ILoggerTag { }
        public sealed class RacerView : ILoggerTag { }
        public sealed class Save : ILoggerTag { }
        public sealed class Store : ILoggerTag { }
        public sealed class Traffic : ILoggerTag { }
        public sealed class TransformDispatcher : ILoggerTag { }
        public sealed class UI : ILoggerTag { }
        public sealed class Vehicle : ILoggerTag { }
    }
}
