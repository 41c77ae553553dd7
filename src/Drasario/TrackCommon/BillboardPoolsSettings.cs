/*
 * Holds serialized sizing settings for the billboard array pools. These are estimated maximum
 * counts of loaded blocks and areas, plus one pool setting per element type. Each
 * AlignedArrayPoolSettings value builds its pool through CreatePool, so a pool is built from
 * whatever numbers are set when that method runs. Every pool setting starts with an alignment of
 * 50, and the two int pools are also flagged to align on triangles.
 */
using UnityEngine;
using Drasario.Common;

namespace Drasario.TrackCommon
{
    [System.Serializable]
    [ShowSubObjects]
    public class BillboardPoolsSettings : SingletonScriptableObject<BillboardPoolsSettings>
    {
        [SerializeField]
        private int _maxEstimatedLoadedBlock = 96;

        [SerializeField]
        private int _maxEstimatedLoadedArea = 30;


        [SerializeField]
        private AlignedArrayPoolSettings _billboardArray = new AlignedArrayPoolSettings()
        {
            Alignment = 50,
        };

        [SerializeField]
        private AlignedArrayPoolSettings _bigIntArray = new AlignedArrayPoolSettings()
        {
            Alignment = 50,
        };

        [SerializeField]
        private AlignedArrayPoolSettings _smallIntArray = new AlignedArrayPoolSettings()
        {
            Alignment = 50,
        };

        [SerializeField]
        private AlignedArrayPoolSettings _bigVector2Array = new AlignedArrayPoolSettings()
        {
            Alignment = 50,
        };

        [SerializeField]
        private AlignedArrayPoolSettings _smallVector2Array = new AlignedArrayPoolSettings()
        {
            Alignment = 50,
        };

        [SerializeField]
        private AlignedArrayPoolSettings _vector3Array = new AlignedArrayPoolSettings()
        {
            Alignment = 50,
        };

        [SerializeField]
        private AlignedArrayPoolSettings _vector4Array = new AlignedArrayPoolSettings()
        {
            Alignment = 50,
        };

        [SerializeField]
        private AlignedArrayPoolSettings _colorsArray = new AlignedArrayPoolSettings()
        {
            Alignment = 50,
        };

        [SerializeField]
        private AlignedArrayPoolSettings _billboardBlockArray = new AlignedArrayPoolSettings()
        {
            Alignment = 50,
        };

        /// <summary>
        /// Sets the triangle flag on both int pools so their sizes go through AlignOnTriangle in
        /// CreatePool. The other pools keep the flag false.
        /// </summary>
        public BillboardPoolsSettings()
        {
            _smallIntArray.AlignOnTriangle = true;
            _bigIntArray.AlignOnTriangle = true;
        }

        public int MaxEstimatedLoadedBlock => _maxEstimatedLoadedBlock;

        public int MaxEstimatedLoadedArea => _maxEstimatedLoadedArea;

        /// <summary>
        /// These properties return a copy of the struct, so changes made to a local copy do not
        /// reach the stored setting.
        /// </summary>
        public AlignedArrayPoolSettings BillboardArray => _billboardArray;

        public AlignedArrayPoolSettings BigIntArray => _bigIntArray;

        public AlignedArrayPoolSettings SmallIntArray => _smallIntArray;

        public AlignedArrayPoolSettings BigVector2Array => _bigVector2Array;

        public AlignedArrayPoolSettings SmallVector2Array => _smallVector2Array;

        public AlignedArrayPoolSettings Vector3Array => _vector3Array;

        public AlignedArrayPoolSettings Vector4Array => _vector4Array;

        public AlignedArrayPoolSettings ColorsArray => _colorsArray;

        public AlignedArrayPoolSettings BillboardBlockArray => _billboardBlockArray;

        [System.Serializable]
        [ShowSubObjects]
        public struct AlignedArrayPoolSettings
        {
            /// <summary>
            /// ReserveBySize, StartSize and EndSize are zero unless they are set in serialized
            /// data.
            /// </summary>
            public int Alignment;
            public int ReserveBySize;
            public int StartSize;
            public int EndSize;
            public bool AlignOnTriangle;

            /// <summary>
            /// With AlignOnTriangle set, Alignment, StartSize and EndSize pass through
            /// AlignOnTriangle before reaching the pool, while ReserveBySize is passed as it is.
            /// Otherwise all four values are passed unchanged.
            /// </summary>
            public AlignedArrayPool<T> CreatePool<T>()
            {
                if (AlignOnTriangle)
                {
                    return new AlignedArrayPool<T>(Alignment.AlignOnTriangle(), ReserveBySize, StartSize.AlignOnTriangle(), EndSize.AlignOnTriangle());
                }
                return new AlignedArrayPool<T>(Alignment, ReserveBySize, StartSize, EndSize);
            }
        }
    }
}
