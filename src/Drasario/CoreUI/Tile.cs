/*
 * A UI tile placed by TileGrid using a start and a length measured in grid units along one axis.
 * TileEnd is derived from the two, TileGrid turns units into sizes and positions through its
 * DefaultTileAxisSize, and CompareTo orders tiles by start and then by length. TileParameters
 * carries a start and length pair for Init.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Drasario.CoreUI
{
    public class Tile : UIBehaviour, IComparable<Tile>
    {
        [SerializeField]
        private float _tileStart = 0;
        /// <summary>
        /// Measured in grid units, not pixels, and defaults to one unit.
        /// </summary>
        [SerializeField]
        private float _tileLength = 1;

        /// <summary>
        /// Overwritten in Awake by GetComponent, so it ends up null when the object has no
        /// ScrollRectItem, whatever the inspector held.
        /// </summary>
        [SerializeField]
        private ScrollRectItem _scrollRectTileItem;

        RectTransform _rectTransform;

        public float TileStart
        {
            get
            {
                return _tileStart;
            }

            set
            {
                _tileStart = value;
            }
        }

        /// <summary>
        /// Derived on every read, so it follows changes to start or length. For example, start 2
        /// and length 3 give an end of 5.
        /// </summary>
        public float TileEnd
        {
            get
            {
                return _tileStart + _tileLength;
            }
        }

        public float TileLength
        {
            get
            {
                return _tileLength;
            }

            set
            {
                _tileLength = value;
            }
        }

        public ScrollRectItem ScrollRectTileItem
        {
            get
            {
                return _scrollRectTileItem;
            }
        }


        /// <summary>
        /// Cached after the first successful cast. It is null when the transform is not a
        /// RectTransform, and the cast is then tried again on the next read.
        /// </summary>
        public RectTransform RectTransform
        {
            get
            {
                if (_rectTransform == null)
                {
                    _rectTransform = transform as RectTransform;
                }
                return _rectTransform;
            }
        }

        protected override void Awake()
        {
            base.Awake();
            _scrollRectTileItem = GetComponent<ScrollRectItem>();
        }

        protected override void OnDestroy()
        {
            _rectTransform = null;
            base.OnDestroy();
        }

        public virtual void Init(TileParameters tileParameters)
        {
            _tileStart = tileParameters.TileStart;
            _tileLength = tileParameters.TileLength;
        }

        public virtual void Init(float tileStart, float tileLength)
        {
            _tileStart = tileStart;
            _tileLength = tileLength;
        }

        /// <summary>
        /// The size is in pixels along the given axis; TileGrid passes DefaultTileAxisSize times
        /// TileLength.
        /// </summary>
        public virtual void SetTileSize(RectTransform.Axis axis, float size)
        {
            RectTransform.SetSizeWithCurrentAnchors(axis, size);
        }

        #region IComparable<Tile>
        /// <summary>
        /// Compares start first and uses length only to break ties. For example, (2,1) comes before
        /// (3,1), and (2,1) comes before (2,4).
        /// </summary>
        public int CompareTo(Tile compareTile)
        {
            if (_tileStart > compareTile._tileStart)
            {
                return 1;
            }
            else if (_tileStart < compareTile._tileStart)
            {
                return -1;
            }
            if (_tileLength > compareTile._tileLength)
            {
                return 1;
            }
            else if (_tileLength < compareTile._tileLength)
            {
                return -1;
            }

            return 0;
        }
        #endregion

        /// <summary>
        /// The field default gives a length of 1, but the only constructor sets both values.
        /// </summary>
        public class TileParameters
        {
            float _tileStart;
            float _tileLength = 1F;

            public float TileLength { get => _tileLength; set => _tileLength = value; }
            public float TileStart { get => _tileStart; set => _tileStart = value; }

            public TileParameters(float tileStart, float tileLength)
            {
                _tileLength = tileLength;
                _tileStart = tileStart;
            }

            /// <summary>
            /// A virtual hook for derived parameter types; the base version does nothing.
            /// </summary>
            public virtual void Destroy()
            {
                //Nothing to do in base class
            }
        }
    }
}
