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
        public Vector3Bool(bool val) { x = y = z = val; }
        public Vector3Bool(bool x, bool y, bool z) { this.x = x; this.y = y; this.z = z; }
    }

    [Serializable]
    public class RigEffectorData
    {
        [Serializable]
        public struct Style
        {
            public Mesh shape;
            public Color color;
            public float size;
            public Vector3 position;
            public Vector3 rotation;
        }
        public Transform transform;
        public Style style;
        public bool visible = true;
    }

    [Serializable]
    public struct WeightedTransform : IEquatable<WeightedTransform>
    {
        public Transform transform;
        public float weight;
        public WeightedTransform(Transform transform, float weight) { this.transform = transform; this.weight = Mathf.Clamp01(weight); }
        public static WeightedTransform Default(float weight) => new WeightedTransform(null, weight);
        public bool Equals(WeightedTransform other) => transform == other.transform && weight == other.weight;
    }

    [Serializable]
    public struct WeightedTransformArray : IList<WeightedTransform>, IList
    {
        public static readonly int k_MaxLength = 8;
        List<WeightedTransform> m_Items;
        List<WeightedTransform> Items => m_Items ??= new List<WeightedTransform>();

        public WeightedTransformArray(int size) { m_Items = new List<WeightedTransform>(); for (int i = 0; i < size; i++) m_Items.Add(WeightedTransform.Default(1f)); }

        public WeightedTransform this[int index] { get => Items[index]; set => Items[index] = value; }
        object IList.this[int index] { get => Items[index]; set => Items[index] = (WeightedTransform)value; }
        public int Count => m_Items?.Count ?? 0;
        public bool IsReadOnly => false;
        public bool IsFixedSize => false;
        bool ICollection.IsSynchronized => false;
        object ICollection.SyncRoot => this;

        public void Add(WeightedTransform item)
        {
            if (Count >= k_MaxLength) throw new ArgumentException($"This array cannot have more than '{k_MaxLength}' items.");
            Items.Add(item);
        }
        int IList.Add(object value) { Add((WeightedTransform)value); return Count - 1; }
        public void Clear() => m_Items?.Clear();
        public bool Contains(WeightedTransform item) => m_Items != null && m_Items.Contains(item);
        bool IList.Contains(object value) => value is WeightedTransform w && Contains(w);
        public void CopyTo(WeightedTransform[] array, int arrayIndex) => Items.CopyTo(array, arrayIndex);
        void ICollection.CopyTo(Array array, int index) => ((ICollection)Items).CopyTo(array, index);
        public IEnumerator<WeightedTransform> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public int IndexOf(WeightedTransform item) => Items.IndexOf(item);
        int IList.IndexOf(object value) => value is WeightedTransform w ? IndexOf(w) : -1;
        public void Insert(int index, WeightedTransform item) => Items.Insert(index, item);
        void IList.Insert(int index, object value) => Insert(index, (WeightedTransform)value);
        public bool Remove(WeightedTransform item) => Items.Remove(item);
        void IList.Remove(object value) { if (value is WeightedTransform w) Remove(w); }
        public void RemoveAt(int index) => Items.RemoveAt(index);
        public float GetWeight(int index) => Items[index].weight;
        public void SetWeight(int index, float weight) { var w = Items[index]; w.weight = Mathf.Clamp01(weight); Items[index] = w; }
        public Transform GetTransform(int index) => Items[index].transform;
        public void SetTransform(int index, Transform transform) { var w = Items[index]; w.transform = transform; Items[index] = w; }
    }

    public interface IRigConstraint
    {
        float weight { get; set; }
        bool IsValid();
    }

    public interface IRig
    {
        float weight { get; set; }
    }

    public class Rig : MonoBehaviour, IRig
    {
        float m_Weight = 1f;
        public float weight { get => m_Weight; set => m_Weight = Mathf.Clamp01(value); }
        public IRigConstraint[] constraints => GetComponentsInChildren<IRigConstraint>();
    }

    [Serializable]
    public class RigLayer
    {
        public Rig rig;
        public bool active;
        public RigLayer(Rig rig, bool active = true) { this.rig = rig; this.active = active; }
        public string name => rig != null ? rig.name : "no-name";
        public bool IsValid() => rig != null;
    }

    public class RigBuilder : MonoBehaviour
    {
        [SerializeField] List<RigLayer> m_RigLayers = new List<RigLayer>();
        public List<RigLayer> layers { get => m_RigLayers; set => m_RigLayers = value ?? new List<RigLayer>(); }
        public bool Build() => true;
        public void Clear() { }
        public void Evaluate(float deltaTime) { }
    }

    public abstract class RigConstraint<TData> : MonoBehaviour, IRigConstraint where TData : struct
    {
        [SerializeField] protected TData m_Data;
        float m_Weight = 1f;
        public ref TData data => ref m_Data;
        public float weight { get => m_Weight; set => m_Weight = Mathf.Clamp01(value); }
        public virtual bool IsValid() => true;
        public virtual void Reset() { m_Data = default; }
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

    public class TwoBoneIKConstraint : RigConstraint<TwoBoneIKConstraintData>
    {
        public override bool IsValid() => m_Data.root != null && m_Data.mid != null && m_Data.tip != null && m_Data.target != null;
    }

    [Serializable]
    public struct MultiAimConstraintData
    {
        public enum Axis { X = 0, X_NEG = 1, Y = 2, Y_NEG = 3, Z = 4, Z_NEG = 5 }
        public enum WorldUpType { None = 0, SceneUp = 1, ObjectUp = 2, ObjectRotationUp = 3, Vector = 4 }

        public Transform constrainedObject;
        public WeightedTransformArray sourceObjects;
        public bool maintainOffset;
        public Vector3 offset;
        public Vector2 limits;
        public Axis aimAxis;
        public Axis upAxis;
        public WorldUpType worldUpType;
        public Transform worldUpObject;
        public Vector3 worldUpAxis;
        public bool constrainedXAxis;
        public bool constrainedYAxis;
        public bool constrainedZAxis;
    }

    public class MultiAimConstraint : RigConstraint<MultiAimConstraintData>
    {
        public override bool IsValid() => m_Data.constrainedObject != null;
    }

    [Serializable]
    public struct MultiRotationConstraintData
    {
        public Transform constrainedObject;
        public WeightedTransformArray sourceObjects;
        public bool maintainOffset;
        public Vector3 offset;
        public bool constrainedXAxis;
        public bool constrainedYAxis;
        public bool constrainedZAxis;
    }

    public class MultiRotationConstraint : RigConstraint<MultiRotationConstraintData>
    {
        public override bool IsValid() => m_Data.constrainedObject != null;
    }
}
