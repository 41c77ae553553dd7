/*
 * Value-type snapshot of one vehicle in a race: its Dynamics, a validity flag, longitudinal speed,
 * local relative velocity, steering position, racing-line lateral deviation and lap-distance
 * offset, local offset and an overlap coefficient. The setters are internal except IsValid's,
 * which is public. GetOpponentRaceDataComparer supplies an ordering by offset length.
 * IsOpponentOverlappingFromBehind reads the sign of the overlap's z part.
 */
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Vehicle
{
    public struct OpponentRaceData
    {
        #region declarations
        
        /// <summary>
        /// All-default instance, with no Dynamics, IsValid false and every number zero. `new
        /// OpponentRaceData()` gives the same value.
        /// </summary>
        public static readonly OpponentRaceData Null = new OpponentRaceData();
        
        //=============================================
        
        private Dynamics _dynamics;
        public Dynamics Dynamics
        {
            get
            {
                return _dynamics;
            }
            internal set
            {
                _dynamics = value;
            }        
        }

        public bool IsHero
        {
            get
            {
                // Checks for a missing Dynamics, so IsHero is false for Null.
                return (_dynamics != null && _dynamics.IsHero);
            }
        }
        
        /// <summary>
        /// IsOpponent reads _dynamics without a null check, as VehicleWidth does, so both need a
        /// Dynamics set.
        /// </summary>
        public bool IsOpponent => _dynamics.IsOpponent;
        
        //=============================================
        
        private bool _isValid;
        /// <summary>
        /// Unlike the other setters here, this one is public.
        /// </summary>
        public bool IsValid { get => _isValid; set => _isValid = value; }
        
        private float _longitudinalVelocity;
        public float LongitudinalVelocity 
        { 
            get
            {
                return _longitudinalVelocity;
            }
            internal set
            {
                _longitudinalVelocity = value;
            }
        }
        
        private Vector3 _localRelativeVelocity;
        public Vector3 LocalRelativeVelocity 
        { 
            get
            {
                return _localRelativeVelocity;
            }
            internal set
            {
                _localRelativeVelocity = value;
            }
        }
        
        private float _steeringControlPosition;
        public float SteeringControlPosition 
        { 
            get
            {
                return _steeringControlPosition;
            }
            internal set
            {
                _steeringControlPosition = value;
            }
        }
        
        private float _racingLineLateralDeviation;
        public float RacingLineLateralDeviation 
        { 
            get
            {
                return _racingLineLateralDeviation;
            }
            internal set
            {
                _racingLineLateralDeviation = value;
            }
        }
        
        private float _racingLineLapDistanceOffset;
        public float RacingLineLapDistanceOffset 
        { 
            get
            {
                return _racingLineLapDistanceOffset;
            }
            internal set
            {
                _racingLineLapDistanceOffset = value;
            }
        }

        private Vector3 _localOffset;
        public Vector3 LocalOffset 
        { 
            get
            {
                return _localOffset;
            }
            internal set
            {
                _localOffset = value;
            }
        }

        private Vector3 _localOverlappingCoefficient;
        public Vector3 LocalOverlappingCoefficient 
        { 
            get
            {
                return _localOverlappingCoefficient;
            }
            internal set
            {
                _localOverlappingCoefficient = value;
            }
        }

        public float VehicleWidth => _dynamics.VehicleWidth;

        #endregion

        //=============================================

        public OpponentRaceData(Dynamics dynamics = null, bool isValid = false, 
                                float longitudinalVelocity = 0.0f, Vector3 localRelativeVelocity = new Vector3(), float steeringControlPosition = 0.0f,
                                float racingLineLateralDeviation = 0.0f, float racingLineLapDistanceOffset = 0.0f, 
                                Vector3 localOffset = new Vector3(), Vector3 localOverlappingCoefficient = new Vector3())
        {
            // Every parameter is optional. A call with no arguments uses the struct's implicit
            // default constructor instead of this one.
            _dynamics = dynamics;
            
            _isValid = isValid;
           
            _longitudinalVelocity = longitudinalVelocity;
            _localRelativeVelocity = localRelativeVelocity;
            _steeringControlPosition = steeringControlPosition;
            _racingLineLateralDeviation = racingLineLateralDeviation;
            _racingLineLapDistanceOffset = racingLineLapDistanceOffset;
            _localOffset = localOffset;
            _localOverlappingCoefficient = localOverlappingCoefficient;
        }

        /// <summary>
        /// Each call allocates a new comparer.
        /// </summary>
        public static IComparer<OpponentRaceData> GetOpponentRaceDataComparer()
        {
            return new OpponentRaceDataComparer();
        }

        public bool IsOpponentOverlappingFromBehind()
        {
            // A z of exactly zero counts as not overlapping from behind.
            return (_localOverlappingCoefficient.z < 0);
        }
    }
}
