/*
 * Holds one car's serialized dynamics tuning: scalar coefficients, engine, gearbox, clutch,
 * braking and steering sub-objects, and two level-dependent params containers. Each lifecycle
 * method passes the call to the sub-objects in place, in the fixed order engine, gearbox, clutch,
 * braking, steering, then params container. The linear-motion container takes part only in Clone
 * and OnPreRemove. CreateNativeCurves is guarded by a flag that Clone copies and OnPreRemove
 * clears, so after removal the next call rebuilds every curve. The virtual geometry and curve
 * queries return zero or NativeCurve.DEFAULT here, and the per-level mass, inertia and velocity
 * queries delegate to the params container.
 */
using Drasario.Common;
using Drasario.DOTS;
using Drasario.Serialization;
using Drasario.Vehicle.DOTS;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Vehicle
{
    /// <summary>
    /// Serialized tuning description of one car. Sub-mechanisms are cloned, post-deserialized and
    /// given native curves in the same fixed order.
    /// </summary>
    public class DynamicsData : IData
    {
        #region declarations
        
        /// <summary>
        /// Apart from its initializer, each serialized field here is written only by
        /// deserialization and Clone; outside code sees getters only.
        /// </summary>
        [DtdSerializeField]
        private string _descriptionVersion = "0.1";
        public string DescriptionVersion => _descriptionVersion;
        
        [DtdSerializeField] 
        private Vector3 _offsetToRemoveOnEachSideInMeters = Vector3.zero;
        public Vector3 OffsetToRemoveOnEachSideInMeters => _offsetToRemoveOnEachSideInMeters;
        
        [DtdSerializeField]
        private EngineMechanismData _engineData = new EngineMechanismData();
        public EngineMechanismData EngineData => _engineData;
        
        [DtdSerializeField]
        private GearBoxMechanismData _gearBoxData = new GearBoxMechanismData();
        public GearBoxMechanismData GearBoxData => _gearBoxData;
        
        [DtdSerializeField]
        private ClutchMechanismData _clutchData = new ClutchMechanismData();
        public ClutchMechanismData ClutchData => _clutchData;
        
        [DtdSerializeField]
        private float _antiPitchCoefficient;
        public float AntiPitchCoefficient => _antiPitchCoefficient;
        
        [DtdSerializeField]
        private float _antiRollCoefficient;
        public float AntiRollCoefficient => _antiRollCoefficient;
        
        [DtdSerializeField]
        private float _minVelocity;
        public float MinVelocity => _minVelocity;
        
        [DtdSerializeField]
        private float _maxPenaltyCoefficient;
        public float MaxPenaltyCoefficient => _maxPenaltyCoefficient;

        [DtdSerializeField]
        private BrakingControlData _brakingControlData = new BrakingControlData();
        public BrakingControlData BrakingControlData => _brakingControlData;
        
        [DtdSerializeField]
        private SteeringControlData _steeringControlData = new SteeringControlData();
        public SteeringControlData SteeringControlData => _steeringControlData;

        /// <summary>
        /// Not serialized. CreateNativeCurves sets it, Clone copies it from the source and
        /// OnPreRemove clears it.
        /// </summary>
        protected bool _isNativeCurveCreated = false;
        
        /// Level-dependent params
        [HideInInspector]
        [DtdSerializeField]
        [FoldoutModule]
        protected DynamicsParamsData _startParamsData = new DynamicsParamsData();
        [HideInInspector]
        [DtdSerializeField]
        [FoldoutModule]
        protected DynamicsParamsData _endParamsData = new DynamicsParamsData();
        /// <summary>
        /// Unlike the linear-motion container, this one receives every lifecycle call and is also
        /// disposed by the finalizer.
        /// </summary>
        [DtdSerializeField]
        protected DynamicsParamsDataContainer _paramsDataContainer = new DynamicsParamsDataContainer();
        public DynamicsParamsDataContainer ParamsDataContainer => _paramsDataContainer;
        
        /// Level-dependent params
        [DtdSerializeField]
        [FoldoutModule]
        protected LinearMotionParamsDataContainer _linearMotionParamsDataContainer = new LinearMotionParamsDataContainer();
        public LinearMotionParamsDataContainer LinearMotionParamsDataContainer => _linearMotionParamsDataContainer;
        
        #endregion
        
        //=============================================

        ~DynamicsData()
        {
            // The finalizer releases only the level-dependent params container. The linear motion
            // container's blobs are released in OnPreRemove.
            _paramsDataContainer.Dispose();
        }

        #region interface impl

        /// override
        public virtual void Clone(IData dataSource)
        {
            // The source must be a DynamicsData. Any other IData, or null, becomes null here, and
            // the first field read below then throws NullReferenceException.
            DynamicsData dynamicsData = dataSource as DynamicsData;
            // Passing this instance as the source copies nothing.
            if (dynamicsData != this)
            {
                // Scalars are plain value copies, and the string is shared by reference, which is
                // harmless because strings are immutable.
                _descriptionVersion = dynamicsData._descriptionVersion; 
                _offsetToRemoveOnEachSideInMeters = dynamicsData._offsetToRemoveOnEachSideInMeters;
                _antiPitchCoefficient  = dynamicsData._antiPitchCoefficient; 
                _antiRollCoefficient  = dynamicsData._antiRollCoefficient; 
                _minVelocity  = dynamicsData._minVelocity; 
                _maxPenaltyCoefficient = dynamicsData._maxPenaltyCoefficient;
                
                // Sub-objects are cloned in place, so references to them held elsewhere keep
                // pointing at live data.
                _engineData.Clone(dynamicsData._engineData);
                _gearBoxData.Clone(dynamicsData._gearBoxData);
                _clutchData.Clone(dynamicsData._clutchData);
                _brakingControlData.Clone(dynamicsData._brakingControlData);
                _steeringControlData.Clone(dynamicsData._steeringControlData);
                _paramsDataContainer.Clone(dynamicsData._paramsDataContainer);
                _linearMotionParamsDataContainer.Clone(dynamicsData._linearMotionParamsDataContainer);
                // The flag is copied too, so a clone of an already built source skips
                // CreateNativeCurves unless forced.
                _isNativeCurveCreated = dynamicsData._isNativeCurveCreated;
            }
        }
        
        /// override
        public virtual void OnPostDeserialize()
        {
            // The linear-motion container gets no post-deserialize call, and the params container
            // is handled last, after the five mechanism objects.
            _engineData.OnPostDeserialize();
            _gearBoxData.OnPostDeserialize();
            _clutchData.OnPostDeserialize();
            _brakingControlData.OnPostDeserialize();
            _steeringControlData.OnPostDeserialize();
            _paramsDataContainer.OnPostDeserialize();
        }

        /// impl
        public virtual void OnPreRemove()
        {
            // Release runs in the same order as post-deserialize and curve creation, not in
            // reverse.
            _engineData.OnPreRemove();
            _gearBoxData.OnPreRemove();
            _clutchData.OnPreRemove();
            _brakingControlData.OnPreRemove();
            _steeringControlData.OnPreRemove();
            _paramsDataContainer.OnPreRemove();
            // Releases the persistent motion blobs built at deserialization. The flag is reset so
            // the next CreateNativeCurves call rebuilds everything.
            _linearMotionParamsDataContainer.Dispose();
            _isNativeCurveCreated = false;
        }

        /// override
        public virtual void CreateNativeCurves(bool isForced = false)
        {
            // Runs once per instance unless forced; repeated calls are cheap no-ops.
            if (isForced || !_isNativeCurveCreated)
            {
                // The force flag is not passed down; it only bypasses this class's own guard.
                _engineData.CreateNativeCurves();
                _gearBoxData.CreateNativeCurves();
                _clutchData.CreateNativeCurves();
                _brakingControlData.CreateNativeCurves();
                _steeringControlData.CreateNativeCurves();
                _paramsDataContainer.CreateNativeCurves();
                // Set only after all six builds return, so if one throws, the flag stays false and
                // a later call retries from the engine onward.
                _isNativeCurveCreated = true;
            }
        }
        
        /// override
        internal virtual float3 ComputeLocalCenterOfMass()
        {
            // Base defaults; derived descriptions supply real geometry and curves.
            return float3.zero;
        }
        
        /// override
        internal virtual float3 ComputeLocalCenterOfPressure()
        {
            return float3.zero;
        }
        
        /// override
        internal virtual NativeCurve GetResistantTorqueCoefficientAgainstAbsSlipRatioCurve()
        {
            return NativeCurve.DEFAULT;
        }
        
        /// override
        internal virtual NativeCurve GetResistantTorqueCoefficientAgainstAbsSlipAngleInDegCurve()
        {
            return NativeCurve.DEFAULT;
        }
        
        /// override
        internal virtual float ComputeAverageDrivenWheelRadius()
        {
            // Returns 0 here, so any caller that divides by the average radius depends on an
            // override returning a positive value.
            return 0;
        }
        
        #endregion

        /// <summary>
        /// Level is interpolated between the stored level entries; see DynamicsParamsDataContainer.
        /// </summary>
        public float ComputeMass(float level)
        {
            return _paramsDataContainer.ComputeMass(level);
        }
        
        /// <summary>
        /// Same delegation as ComputeMass, with no clamping or caching in this class.
        /// </summary>
        public Vector3 ComputeInertiaTensorSize(float level)
        {
            return _paramsDataContainer.ComputeInertiaTensorSize(level);
        }
        
        /// <summary>
        /// This class does no unit conversion and returns the container's value unchanged.
        /// </summary>
        public float ComputeMaxVelocityInKmph(float level)
        {
            return _paramsDataContainer.ComputeMaxVelocityInKmph(level);
        }
    }
}
