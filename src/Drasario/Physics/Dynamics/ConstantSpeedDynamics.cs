/*
 * Settings for holding an entity at a constant speed, and an ECS component that carries a native
 * copy of them. Horizontal and vertical speed each have their own on/off flag and target. Init
 * passes the data class to the native field.
 */
using Drasario.Serialization;

using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

namespace Drasario.Physics.Dynamics
{
    public struct ConstantSpeedDynamicsComponentData : IComponentData, IQueryTypeParameter
    {
        public NativeConstantSpeedDynamics NativeConstantSpeedDynamics;

        public void Init(ConstantSpeedDynamicsData constantSpeedDynamicsData)
        {
           NativeConstantSpeedDynamics.Init(constantSpeedDynamicsData);
        }
    }

    [System.Serializable]
    public class ConstantSpeedDynamicsData
    {
        /// <summary>
        /// Both axes are constrained by default.
        /// </summary>
        [DtdSerializeField]
        private bool _isHorizontalSpeedConstrained = true;
        public bool IsHorizontalSpeedConstrained => _isHorizontalSpeedConstrained;
        [DtdSerializeField]
        private bool _isVerticalSpeedConstrained = true;
        public bool IsVerticalSpeedConstrained => _isVerticalSpeedConstrained;

        /// <summary>
        /// The targets are in kilometres per hour, not metres per second. The default of 230 km/h
        /// is about 63.9 m/s (230 / 3.6).
        /// </summary>
        [DtdSerializeField]
        private float _targetHorizontalSpeedInKmph = 230f;
        public float TargetHorizontalSpeedInKmph => _targetHorizontalSpeedInKmph;
        [DtdSerializeField]
        private float _targetVerticalSpeedInKmph = 230f;
        public float TargetVerticalSpeedInKmph => _targetVerticalSpeedInKmph;


        /// <summary>
        /// The parameterless constructor keeps the field defaults: both flags true and both targets
        /// 230.
        /// </summary>
        public ConstantSpeedDynamicsData()
        { }

        public ConstantSpeedDynamicsData(bool isHorizontalSpeedConstrained, bool isVerticalSpeedConstrained, float targetHorizontalSpeedInKmph, float targetVerticalSpeedInKmph)
        {
            _isHorizontalSpeedConstrained = isHorizontalSpeedConstrained; 
            _isVerticalSpeedConstrained = isVerticalSpeedConstrained; 
            _targetHorizontalSpeedInKmph = targetHorizontalSpeedInKmph; 
            _targetVerticalSpeedInKmph = targetVerticalSpeedInKmph; 
        }
    }
}
