/*
 * Serializable coefficient: a float value plus the policy for combining it with another material's
 * value.
 */
using Unity.Entities;
using Unity.Entities.Conversion;
using Unity.Properties;
using UnityEngine;
using PhysicsMath = Unity.Physics.Math;
using RangeAttribute = UnityEngine.RangeAttribute;

namespace Unity.Physics.Authoring
{
    [System.Serializable]
    public struct PhysicsMaterialCoefficient
    {
        /// <summary>
        /// The slider's soft range is 0 to 1, but typed entries may go up to float.MaxValue.
        /// </summary>
        [SoftRange(min: 0f, max: 1f, TextFieldMax = float.MaxValue)]
        public float Value;
        public Unity.Physics.Material.CombinePolicy CombineMode;
    }
}
