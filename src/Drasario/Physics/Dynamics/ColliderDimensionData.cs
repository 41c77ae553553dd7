/*
 * A serializable set of collider dimensions: radius, width, height, length, center offset, bevel
 * ratio, a vertical offset removed from collision height, and scale. The numeric sizes are stored
 * as DtdObscuredFloat and exposed as plain floats. The mesh is stored as a GUID string and
 * resolved through PhysicsMeshSingleton each time it is read. Clone copies the numeric and vector
 * values from another instance, and ToString formats them for logging.
 */
using Drasario.Common;
using Drasario.Serialization;

using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Physics.Dynamics
{
    //A set of values defining an actual dimension. Depending on the collider type, some values should always be equal to be logical (width=length)
    [System.Serializable, UseVisualElements]
    public class ColliderDimensionData
    {
        /// <summary>
        /// Obscured floats are assigned from float literals and read through float properties,
        /// which relies on implicit conversions in both directions.
        /// </summary>
        [SerializeField, DtdSerializeField]
        private DtdObscuredFloat _radius = 1f;
        public float Radius => _radius;

        [SerializeField, DtdSerializeField]
        private DtdObscuredFloat _width = 1f;
        public float Width => _width;

        [SerializeField, DtdSerializeField]
        private DtdObscuredFloat _height = 1f;
        public float Height => _height;

        [SerializeField, DtdSerializeField]
        private DtdObscuredFloat _length = 1f;
        public float Length => _length;

        [SerializeField, DtdSerializeField]
        private Vector3 _centerOffset = Vector3.zero;

        /// <summary>
        /// The inspector limits the bevel ratio to 0 to 0.5, and it defaults to 0.5.
        /// </summary>
        [SerializeField, DtdSerializeField, Range(0, 0.5f)]
		private DtdObscuredFloat _bevelRatio = 0.5f;

        /// <summary>
        /// Only the GUID text is serialized, not a Mesh reference.
        /// </summary>
        [PhysicsMeshGuid, SerializeField, DtdSerializeField]
        private string _meshRef = string.Empty;
        /// <summary>
        /// Each read parses the GUID again and queries the singleton; nothing is cached.
        /// </summary>
        public Mesh Mesh => GetMesh();
        public Vector3 CenterOffset => _centerOffset;
        public float BevelRatio => _bevelRatio;
        [SerializeField, DtdSerializeField]
        private DtdObscuredFloat _verticalOffsetToRemoveFromCollisionHeight = 0f;
        public float VerticalOffsetToRemoveFromCollisionHeight => _verticalOffsetToRemoveFromCollisionHeight;

        [SerializeField, DtdSerializeField]
        private Vector3 _scale = Vector3.one;
        public Vector3 Scale => _scale;



        public ColliderDimensionData()
        { }

        /// <summary>
        /// This constructor does not take a mesh, so _meshRef stays empty.
        /// </summary>
        public ColliderDimensionData(float radius, float width, float height, float length, Vector3 centerOffset, float verticalOffsetToRemoveFromCollisionHeight, Vector3 scale, float  bevelRatio = 0.5f)
        {
            _radius = radius;
            _width = width;
            _height = height;
            _length = length;
            _centerOffset = centerOffset;
            _bevelRatio = bevelRatio;
            _verticalOffsetToRemoveFromCollisionHeight = verticalOffsetToRemoveFromCollisionHeight;
            _scale = scale;
        }

        /// <summary>
        /// Clone copies every serialized value except _meshRef, so the target keeps its own mesh
        /// reference.
        /// </summary>
        public void Clone(ColliderDimensionData colliderDimension)
        {
            _radius = colliderDimension._radius;
            _width = colliderDimension._width;
            _height = colliderDimension._height;
            _length = colliderDimension._length;
            _centerOffset = colliderDimension._centerOffset;
            _bevelRatio = colliderDimension._bevelRatio;
            _verticalOffsetToRemoveFromCollisionHeight = colliderDimension._verticalOffsetToRemoveFromCollisionHeight;
            _scale = colliderDimension._scale;
        }

        public Mesh GetMesh()
        {
            // A null or empty reference maps to Guid.Empty. Any other text must be a valid GUID,
            // or Guid.Parse throws a FormatException.
            System.Guid meshId = string.IsNullOrEmpty(_meshRef) ? System.Guid.Empty : System.Guid.Parse(_meshRef);
            return SingletonScriptableObject<PhysicsMeshSingleton>.Instance.GetMesh(meshId);
        }

        public override string ToString()
        {
            // The mesh reference is not included in this output.
            return $"Radius: {_radius}, Width: {_width}, Height: {_height}, Length: {_length}, CenterOffset: {_centerOffset.ToString()}, BevelRatio: {_bevelRatio}, VerticalOffsetToRemoveFromCollisionHeight: {_verticalOffsetToRemoveFromCollisionHeight}, Scale:{_scale.ToString()}";
        }
    }
}
