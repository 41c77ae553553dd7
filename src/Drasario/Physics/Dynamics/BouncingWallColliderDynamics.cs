/*
 * Settings for bouncing off walls, and an ECS component that carries a native copy of them. A
 * serializable data class holds whether bouncing is always allowed, the maximum bounce count, the
 * bounce strength and the cooldown between bounces. The component passes that class to its native
 * field through Init.
 */
using Drasario.Serialization;

using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

using UnityEngine;

namespace Drasario.Physics.Dynamics
{
    public struct BouncingWallColliderDynamicsComponentData : IComponentData, IQueryTypeParameter
    {
        public NativeBouncingWallColliderDynamics NativeBouncingWallColliderDynamics;

        public void Init(BouncingWallColliderDynamicsData bouncingWallColliderDynamicsData)
        {
            NativeBouncingWallColliderDynamics.Init(bouncingWallColliderDynamicsData);
        }
    }

    [System.Serializable]
    public class BouncingWallColliderDynamicsData
    {
        [DtdSerializeField]
        [Tooltip("Always allow wall bounce and ignores Max Allowed Bounces when true.")]
        private bool _alwaysAllowsBounce;
        public bool AlwaysAllowsBounce => _alwaysAllowsBounce;
        [DtdSerializeField]
        private int _maxAllowedBounces;
        public int MaxAllowedBounces => _maxAllowedBounces;

        /// <summary>
        /// The inspector limits this to 0 to 1, and it defaults to 1.
        /// </summary>
        [DtdSerializeField, Range(0f, 1f)] 
        private float _bounceStrength = 1f;
        public float BounceStrength => _bounceStrength;

        [DtdSerializeField]
        private float _cooldownBetweenTwoBounces = 0.05f;
        public float CooldownBetweenTwoBounces => _cooldownBetweenTwoBounces;

        public BouncingWallColliderDynamicsData()
        {
            
        }

        /// <summary>
        /// This constructor does not set the cooldown, so it keeps its default of 0.05.
        /// </summary>
        public BouncingWallColliderDynamicsData(bool alwaysAllowsBounce, int maxAllowedBounces, float bounceStrength)
        {
            _alwaysAllowsBounce = alwaysAllowsBounce;
            _maxAllowedBounces = maxAllowedBounces;
            _bounceStrength = bounceStrength;
        }
    }
}
