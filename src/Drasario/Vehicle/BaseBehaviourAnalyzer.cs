/*
 * Forms the base for per-vehicle behaviour analysis, bound to one Dynamics instance given at
 * construction. Derived types override empty virtual hooks for lifecycle (Start, Restart, Update,
 * Destroy) and for serializing description, variables and debug data. They must also implement
 * handlers for collisions, wrong-way state, shortcuts and leaving the limits without a shortcut.
 * Six protected fields hold racing-line distance, distance and time at a start and a stop point,
 * with -1 meaning nothing is recorded.
 */
using Drasario.Common;
using UnityEngine;
using Unity.Entities;
using Drasario.Physics.Dynamics;
using Unity.Mathematics;
using Drasario.Serialization;
using Unity.Physics;

namespace Drasario.Vehicle
{
    public abstract class BaseBehaviourAnalyzer
    {
        protected Dynamics _dynamics;

        /// <summary>
        /// -1 is the "not recorded" value for all six fields, the same value ClearShortcutDetection
        /// writes back.
        /// </summary>
        protected float _startRacingLineMainDistanceOnRoadSide = -1f;
        protected float _startDistanceOnRoadSide = -1f;
        protected float _startTimeOnRoadSide = -1f;
        protected float _stopRacingLineMainDistanceOnRoadSide = -1f;
        protected float _stopDistanceOnRoadSide = -1f;
        protected float _stopTimeOnRoadSide = -1f;

        #region Properties
        public Dynamics Dynamics
        {
            get
            {
                return _dynamics;
            }
        }
        #endregion

        #region Constructors and destructor
        /// <summary>
        /// The base keeps this reference for the analyzer's whole lifetime; nothing in the base
        /// replaces or clears it, Destroy included.
        /// </summary>
        public BaseBehaviourAnalyzer(Dynamics dynamics)
        {
            _dynamics = dynamics;
        }
        #endregion

        #region SerializationDescription
        protected internal virtual void SerializeDescription(SerializationWriter writer)
        {
        }

        protected internal virtual void DeserializeDescription(SerializationReader reader)
        {
        }

        protected internal virtual void DeserializeOutdatedDescription(SerializationReader reader)
        {
        }
        
        protected internal virtual void PostDeserializeDescription()
        {
        }

        /// <summary>
        /// The base class only declares these callbacks and contains no code that raises them, so
        /// every concrete analyzer must supply all four.
        /// </summary>
        protected abstract void OnCollision(CollisionEventArgs collisionEventArgs);
        protected abstract void OnWrongWay(bool isOnWrongWay);
        protected abstract void OnShortcut(float minAbsCurvatureRadius, float shortcutDistanceGain,
            float shortcutMaxTimeGain);
        protected abstract void OnOutOfLimitNoShortcut();

        protected internal virtual void Destroy()
        {
        }
        #endregion

        protected internal virtual void Start()
        {
        }

        protected internal virtual void Restart()
        {
        }

        /// <summary>
        /// The base body is empty, so an override does not need to call it; timeStep is whatever
        /// the caller passes in.
        /// </summary>
        protected internal virtual void Update(float timeStep)
        {
        }

        #region ShortcutDetection

        /// <summary>
        /// Resets all six start and stop fields together, so a start value and a stop value are
        /// never left over from different detections.
        /// </summary>
        private void ClearShortcutDetection()
        {
            _startRacingLineMainDistanceOnRoadSide = -1f;
            _startDistanceOnRoadSide = -1f;
            _startTimeOnRoadSide = -1f;
            _stopRacingLineMainDistanceOnRoadSide = -1f;
            _stopDistanceOnRoadSide = -1f;
            _stopTimeOnRoadSide = -1f;
        }
        #endregion

        #region SerializationVariables
        protected internal virtual void SerializeVariables(SerializationWriter writer)
        {
        }

        protected internal virtual void DeserializeVariables(SerializationReader reader)
        {
        }

        protected internal virtual void PostDeserializeVariables()
        {
        }
        #endregion

        #region SerializeDebug
        protected internal virtual void SerializeDebug(SerializationWriter writer)
        {
        }

        protected internal virtual void DeserializeDebug(SerializationReader reader)
        {
        }
        #endregion
    }
}
