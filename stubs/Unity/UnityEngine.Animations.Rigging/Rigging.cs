// Stand-in for Unity's Animation Rigging package (UnityEngine.Animations.Rigging: RigBuilder, RigLayer, Rig,
// TwoBoneIKConstraint, MultiAimConstraint, MultiRotationConstraint, their data, WeightedTransform(Array),
// RigEffectorData, Vector3Bool): not the package; rigs and constraints hold their settings, no pose is solved.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.Animations.Rigging
{
    [Serializable]
    public struct Vector3Bool
    {
        public bool x, y, z;
        public Vector3Bool(bool x, bool y, bool z) { this.x = x; this.y = y; this.z = z; }
    }

    public class RigEffectorData
    {
        [Serializable]
        public struct Style { }
    }

    [Serializable]
    public struct WeightedTransform
    {
        public Transform transform;
        public float weight;
        public WeightedTransform(Transform transform, float weight) { this.transform = transform; this.weight = Mathf.Clamp01(weight); }
    }

    /// <summary>Up to eight weighted transforms.</summary>
    [Serializable]
    public struct WeightedTransformArray : IEnumerable<WeightedTransform>
    {
        public const int k_MaxLength = 8;
        List<WeightedTransform> m_Items;

        public int Count => m_Items?.Count ?? 0;
        public WeightedTransform this[int index] { get => m_Items[index]; set => m_Items[index] = value; }

        public void Add(WeightedTransform item)
        {
            m_Items ??= new List<WeightedTransform>();
            if (m_Items.Count >= k_MaxLength) throw new ArgumentException($"This array cannot have more than '{k_MaxLength}' items.");
            m_Items.Add(item);
        }

        public IEnumerator<WeightedTransform> GetEnumerator() => (m_Items ?? new List<WeightedTransform>()).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Rig : MonoBehaviour
    {
        float m_Weight = 1f;
        public float weight { get => m_Weight; set => m_Weight = Mathf.Clamp01(value); }
    }

    [Serializable]
    public class RigLayer
    {
        public Rig rig;
        public bool active;
        public RigLayer(Rig rig, bool active = true) { this.rig = rig; this.active = active; }
    }

    public class RigBuilder : MonoBehaviour
    {
        readonly List<RigLayer> m_RigLayers = new List<RigLayer>();
        public List<RigLayer> layers => m_RigLayers;
    }

    public abstract class RigConstraint<TData> : MonoBehaviour where TData : struct
    {
        TData m_Data;
        float m_Weight = 1f;
        public ref TData data => ref m_Data;
        public float weight { get => m_Weight; set => m_Weight = Mathf.Clamp01(value); }
    }

    [Serializable]
    public struct TwoBoneIKConstraintData
    {
        public Transform root;
        public Transform mid;
        public Transform tip;
        public Transform target;
        public Transform hint;
        public float targetPositionWeight;
        public float targetRotationWeight;
        public float hintWeight;
        public bool maintainTargetPositionOffset;
        public bool maintainTargetRotationOffset;
    }

    public class TwoBoneIKConstraint : RigConstraint<TwoBoneIKConstraintData> { }

    [Serializable]
    public struct MultiAimConstraintData
    {
        public enum Axis { X = 0, X_NEG = 1, Y = 2, Y_NEG = 3, Z = 4, Z_NEG = 5 }

        public Transform constrainedObject;
        public Transform worldUpObject;
        public Axis aimAxis;
        public Axis upAxis;
        public Vector2 limits;
        public bool constrainedXAxis;
        public bool constrainedYAxis;
        public bool constrainedZAxis;
    }

    public class MultiAimConstraint : RigConstraint<MultiAimConstraintData> { }

    [Serializable]
    public struct MultiRotationConstraintData
    {
        public Transform constrainedObject;
        public WeightedTransformArray sourceObjects;
        public Vector3 offset;
        public bool constrainedXAxis;
        public bool constrainedYAxis;
        public bool constrainedZAxis;
    }

    public class MultiRotationConstraint : RigConstraint<MultiRotationConstraintData> { }
}
