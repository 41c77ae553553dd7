using Drasario.RacingLine.DOTS;
using Unity.Entities;

namespace Drasario.GCU3.Ai.DOTS
{
    /// <summary>
    /// This component is used to determine if the current vehicle is in transition for a route.
    /// </summary>
    public struct TrafficAiRouteTransition : IComponentData
    {
        /// <summary>
        /// Default value meaning no transition is in progress and no registration is held.
        /// </summary>
        public static readonly TrafficAiRouteTransition NULL = new TrafficAiRouteTransition(false, false, false, false, RacingLineRegistrationData.NULL);

        /// <summary>
        /// The vehicle is transitioning from main to exit
        /// </summary>
        public bool transitionMainToExit;
        /// <summary>
        /// The vehicle is transitioning from entrance to main
        /// </summary>
        public bool transitionEntranceToMain;
        /// <summary>
        /// the vehicle is transitioning from x main to x main line
        /// </summary>
        public bool transitionMainToMain;
        /// <summary>
        /// This AI is in a route transition
        /// </summary>
        public bool isInTransition;
        /// <summary>
        /// Registration while transitioning
        /// </summary>
        public RacingLineRegistrationData transitionRegistrationData;

        /// <summary>
        /// The first argument is isInTransition, which differs from the field declaration order.
        /// </summary>
        public TrafficAiRouteTransition(bool isInTransition, bool transitionMainToExit, bool transitionEntranceToMain, bool transitionMainToMain, RacingLineRegistrationData data)
        {
            this.isInTransition         = isInTransition;
            this.transitionMainToExit   = transitionMainToExit;
            this.transitionEntranceToMain = transitionEntranceToMain;
            this.transitionMainToMain   = transitionMainToMain;
            this.transitionRegistrationData = data;
        }

        public static bool operator ==(TrafficAiRouteTransition result1, TrafficAiRouteTransition result2)
        {
            // Equal only when every flag and the registration data match.
            return result1.isInTransition          == result2.isInTransition
                   && result1.transitionMainToExit == result2.transitionMainToExit
                   && result1.transitionEntranceToMain == result2.transitionEntranceToMain
                   && result1.transitionMainToMain == result2.transitionMainToMain
                   && result1.transitionRegistrationData == result2.transitionRegistrationData;
        }

        public static bool operator !=(TrafficAiRouteTransition result1, TrafficAiRouteTransition result2)
        {
            return !(result1 == result2);
        }

        /// <summary>
        /// Value equality delegates to the == operator, so boxed comparisons agree with it.
        /// </summary>
        public override bool Equals(object obj)
        {
            // Check for null and compare run-time types.
            if ((obj == null) || GetType() != obj.GetType()) {
                return false;
            }

            TrafficAiRouteTransition p = (TrafficAiRouteTransition)obj;
            return this == p;
        }

        public override int GetHashCode()
        {
            // The hash comes from the base struct implementation rather than from the fields
            // compared by ==.
            return base.GetHashCode();
        }
    }
}
