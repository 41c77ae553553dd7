/*
 * Per-entity holders of current skill modifier values, one struct per category. In each struct,
 * SetValues writes one value into all of its fields, and SetDefaultValues writes 1.
 */
using Drasario.Serialization;
using Unity.Mathematics;
using UnityEngine;
using static Unity.Mathematics.math;

namespace Drasario.Ai.DOTS
{
    public struct BrakingPointSkillModifiersData
    {
        public float brakingPointVelocityModifier;
        public float brakingPointCurvatureRadiusModifier;

        public void SetDefaultValues()
        {
            SetValues(1.0f);
        }

        /// <summary>
        /// Because these are structs, calling SetValues on a copy, such as a value returned from a
        /// method or property, changes only that copy; call it on a variable or through a ref.
        /// </summary>
        public void SetValues(float value)
        {
            brakingPointVelocityModifier = value;
            brakingPointCurvatureRadiusModifier = value;
        }
    }

    /// <summary>
    /// A single reaction-time modifier; SetDefaultValues sets it to 1.
    /// </summary>
    public struct ReactionTimeSkillModifiersData
    {
        public float reactionTimeModifier;

        public void SetDefaultValues()
        {
            SetValues(1.0f);
        }
        
        public void SetValues(float value)
        {
            reactionTimeModifier = value;
        }
    }

    /// <summary>
    /// A single path-following velocity modifier; SetDefaultValues sets it to 1.
    /// </summary>
    public struct PathFollowingSkillModifiersData
    {
        public float pathFollowingVelocityModifier;

        public void SetDefaultValues()
        {
            SetValues(1.0f);
        }

        public void SetValues(float value)
        {
            pathFollowingVelocityModifier = value;
        }
    }

    public struct SafetyDistanceSkillModifiersData
    {
        public float lateralDistanceModifier;
        public float noseToTailDistanceModifier;
        
        public void SetDefaultValues()
        {
            SetValues(1.0f);
        }

        /// <summary>
        /// Lateral and nose-to-tail modifiers always receive the same value here; set the fields
        /// directly to make them differ.
        /// </summary>
        public void SetValues(float value)
        {
            lateralDistanceModifier = value;
            noseToTailDistanceModifier = value;
        }
    }
}
