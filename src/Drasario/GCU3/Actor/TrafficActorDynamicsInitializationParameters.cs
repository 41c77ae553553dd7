/*
 * Carries the body bounds computed during parts rendering into dynamics initialization;
 * LocalBoundsInitialized tells whether LocalBounds was actually computed.
 */
using UnityEngine;

namespace Drasario.GCU3.Actor
{
    public class TrafficActorDynamicsInitializationParameters
    {
        private bool _localBoundsInitialized;
        private Bounds _localBounds;
        


        public bool LocalBoundsInitialized
        {
            get { return _localBoundsInitialized; }
            set{ _localBoundsInitialized = value; }
        }

        public Bounds LocalBounds
        {
            get { return _localBounds; }
            set{ _localBounds = value; }
        }
    }
}
