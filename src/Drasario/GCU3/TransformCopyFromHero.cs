/*
 * Keeps this object at the hero vehicle's position and rotation. The first copy happens when the
 * game mode is active, and the copy then repeats every frame while _updateEachFrame is set.
 */
using Drasario.Common;
using Drasario.Racing.Racer;
using Drasario.GCU3.Race;
using UnityEngine;
using Logger = Drasario.Common.Logger;

namespace Drasario.GCU3
{
    public class TransformCopyFromHero : ITransformCopy
    {
        [SerializeField]
        private bool _updateEachFrame = true;

        private IRacer _hero;

        /// <see cref="ITransformCopy.GetPositionAndRotation(out Vector3, out Quaternion)"/>
        protected override bool GetPositionAndRotation(out Vector3 position, out Quaternion rotation)
        {
            if(_hero == null)
            {
                // The hero lookup is retried on every call until a hero is found and cached.
                _hero = GCU3RaceModeHelpers.TryRetrieveHero();
            }

            if (_hero == null)
            {
                Logger.LogError($"{GetType().Name}", "No Hero");
                position = Vector3.zero;
                rotation = Quaternion.identity;
                return false;
            }

            var heroTransform = _hero.VehicleActor.transform;
            position = heroTransform.position;
            rotation = heroTransform.rotation;
            return true;
        }

        private void Update()
        {
            if (_updateEachFrame)
            {
                // Per-frame copying waits until an earlier copy has cached the hero, so Update
                // never performs the lookup itself.
                if(_hero != null)
                {
                    RefreshTransform();
                }
            }
        }

        protected override void OnDestroy()
        {
            // Drops the cached hero before the base class unsubscribes from GameModeStarted.
            _hero = null;
            base.OnDestroy();
        }
    }
}
