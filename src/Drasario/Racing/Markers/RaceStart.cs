/*
 * Start marker that broadcasts its transform through a static event whenever its position updates
 * in play mode.
 */
using UnityEngine;

namespace Drasario.Racing.Markers
{
    public class RaceStart : IRaceMarker
    {
        public delegate void StartPositionUpdatedEventHandler(Transform startTransform);
        private static StartPositionUpdatedEventHandler _startPositionUpdatedEvent;
        public static event StartPositionUpdatedEventHandler StartPositionUpdated
        {
            add
            {
                // Removing before adding keeps each handler subscribed at most once, so repeated
                // subscriptions cause no duplicate calls.
                _startPositionUpdatedEvent -= value;
                _startPositionUpdatedEvent += value;
            }
            remove
            {
                _startPositionUpdatedEvent -= value;
            }
        }



        protected override void UpdatePosition()
        {
            base.UpdatePosition();

            // Position updates outside play mode raise nothing.
            if (Application.isPlaying && _startPositionUpdatedEvent != null)
            {
                _startPositionUpdatedEvent(transform);
            }
        }
    }
}
