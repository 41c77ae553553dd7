/*
 * Holds one racer's duel state (life, win flag, travelled distance, approximated position) and
 * relays that racer's vehicle collisions to listeners, with itself as sender. The constructor
 * subscribes to the racer's dynamics module, and Dispose unsubscribes and clears the references,
 * so each instance should be disposed when its duel ends.
 */
using System;
using Drasario.Common;
using Drasario.Physics.Dynamics;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Game;
using Drasario.Racing.Racer;
using Unity.Mathematics;

namespace Drasario.GCU3.Race
{
    public sealed class RacerDuelDatas : IDisposable
    {
        #region Public delegates

        /// <summary>
        /// Removing before adding keeps a handler subscribed at most once, even if it is added
        /// twice.
        /// </summary>
        public event Action<RacerDuelDatas, CollisionEventArgs> OnDuelRacerCollision
        {
            add
            {
                _onDuelRacerCollision -= value;
                _onDuelRacerCollision += value;
            }
            remove => _onDuelRacerCollision -= value;
        }

        #endregion

        #region Public members

        public IRacer Racer;
        /// <summary>
        /// TotalLife and PlayerLife both start at playerLife; nothing in this class changes either
        /// one.
        /// </summary>
        public float TotalLife;
        public bool HasWin;
        public float PlayerLife;
        public float TraveledDistance;
        public bool UseApproximatedPosition;
        public float3 ApproximatedPosition;
        public VehicleActorDynamicsModule VehicleDynamicsModule;

        #endregion

        #region Private members

        private Action<RacerDuelDatas, CollisionEventArgs> _onDuelRacerCollision;

        #endregion

        #region Constructor

        public RacerDuelDatas(IRacer racer, float playerLife)
        {
            Racer = racer;
            TotalLife = playerLife;
            PlayerLife = playerLife;
            HasWin = false;
            TraveledDistance = 0;

            // Without a dynamics module the racer is still kept but no collision is ever relayed;
            // Dispose tolerates a null module.
            if (!Racer.VehicleActor.TryGetFirstModule(out VehicleDynamicsModule))
            {
                IDrasarioLogger.Log<GCU3Tags.RaceModes.Duel>($"There is no {nameof(VehicleActorDynamicsModule)} on this racer !");
                return;
            }

            VehicleDynamicsModule.RegisterToCollisionEvent(OnCollisionEvent);
        }

        #endregion

        #region Private methods

        private void OnCollisionEvent(CollisionEventArgs args)
        {
            _onDuelRacerCollision?.Invoke(this, args);
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Unregisters the same method that was registered, then drops every handler and reference,
        /// so later collisions reach no listener.
        /// </summary>
        public void Dispose()
        {
            VehicleDynamicsModule?.UnregisterToCollisionEvent(OnCollisionEvent);
            VehicleDynamicsModule = null;
            _onDuelRacerCollision = null;
            Racer = null;
        }

        #endregion
    }
}
