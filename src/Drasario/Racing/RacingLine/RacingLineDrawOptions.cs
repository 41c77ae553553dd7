/*
 * Holds the tuning values for drawing the racing line as a ScriptableObject asset: image size and
 * spacing, total drawn length, fade distances, mesh material and height offsets, turn and velocity
 * coefficients, colors and fade timing. Values come from serialized fields edited in the
 * inspector, and the public setters clamp most numeric inputs to zero or more. Three setters
 * (ImageLength, ImageInterval, TotalLength) also recompute the derived ImageCount, and TotalLength
 * recomputes the cached reciprocal InvTotalLength, which Awake also refreshes from the serialized
 * total. Values written in the inspector go straight into the fields and skip the setters'
 * clamping.
 */
using System;
using UnityEngine;

namespace Drasario.Racing.RacingLine
{
    public class RacingLineDrawOptions : ScriptableObject
    {
        [SerializeField]
        private bool _enabled = true;

        [SerializeField]
        private RacingLineDrawMode _mode;

        [SerializeField]
        private float _imageWidth = 1.0f;

        [SerializeField]
        private float _imageLength = 1.0f;

        [SerializeField]
        private float _imageInterval = 0.5f;

        [SerializeField]
        private float _totalLength = 150.0f;

        /// <summary>
        /// Not serialized, so it is rebuilt from _totalLength in Awake and in the TotalLength
        /// setter. The initializer matches the default total of 150. Keeping it cached lets readers
        /// multiply by InvTotalLength instead of dividing by TotalLength.
        /// </summary>
        private float _invTotalLength = 1.0f / 150.0f;

        [SerializeField]
        private float _initialLengthOffset = 1.0f;

        [SerializeField]
        private float _fadeBeginDist = 5.0f;

        [SerializeField]
        private float _fadeEndDist = 20.0f;

        [SerializeField]
        private Material _meshMaterial;

        [SerializeField]
        private float _meshHeightOffsetBegin = 0.15f;

        [SerializeField]
        private float _meshHeightOffsetEnd = 0.4f;

        [SerializeField]
        private float _turnMinLength = 20.0f;

        [SerializeField]
        private float _turnMinAngleInDeg = 15.0f;

        [SerializeField]
        private float _turnMaxCurvatureRadius = 150.0f;

        [SerializeField]
        private float _turnMaxVelocityCoefficient = 0.65f;

        [SerializeField]
        private float _turnCurvatureCoefficient = 10.0f;

        [SerializeField]
        private float _reactionTimeToBrake = 0.1f;

        [SerializeField]
        private Color _colorGood = Color.green;

        [SerializeField]
        private Color _colorInter = Color.yellow;

        [SerializeField]
        private Color _colorWrong = Color.red;

        [SerializeField]
        private float _wrongColorTransitionDistance = 20.0f;

        [SerializeField]
        private float _goodColorTransitionVelocity = 1.2f;

        [SerializeField]
        private float _wrongColorTransitionVelocity = 0.4f;

        [SerializeField]
        private Color _singleColor = Color.blue;

        [SerializeField]
        private AnimationCurve _colorCurve = new AnimationCurve();

        [SerializeField]
        private float _fadeDuration = 1.2f;

        [SerializeField]
        private float _firstFadeInDelay = 6.0f;

        [SerializeField]
        private float _velocityCautionCoefficient = 0.85f;

        [SerializeField]
        [Tooltip("Set this to true to have the settings changed in real time. Otherwise, you need to launch a new race to see some changes.")]
        private bool _updateRuntimeSettings = false;

        /// <summary>
        /// Not serialized and only recomputed by UpdateImageCount, which runs only from the
        /// ImageLength, ImageInterval and TotalLength setters. The starting 100 equals 150 / (1.0 +
        /// 0.5), the default values. An asset whose serialized length, interval or total differ
        /// from those defaults still reports 100 until one of those setters is called.
        /// </summary>
        private int _imageCount = 100;

        //--------------------------------------------------------------------------------

        #region unity

        private void Awake()
        {
            // Inspector edits write _totalLength directly without passing through the TotalLength
            // setter, so the reciprocal is refreshed here from the serialized value when the asset
            // loads.
            _invTotalLength = 1.0f / _totalLength;
        }

        #endregion

        public RacingLineDrawMode Mode
        {
            get { return _mode; }
            set { _mode = value; }
        }


        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public Material MeshMaterial
        {
            get { return _meshMaterial; }
            set { _meshMaterial = value; }
        }

        /// <summary>
        /// Clamped to zero or more; unlike ImageLength, changing the width does not touch
        /// ImageCount.
        /// </summary>
        public float ImageWidth
        {
            set
            {
                _imageWidth = Mathf.Max(0, value);
            }
            get
            {
                return _imageWidth;
            }
        }


        /// <summary>
        /// A negative value is stored as 0. The image count is then recomputed, because each image
        /// takes ImageLength plus ImageInterval of the total length.
        /// </summary>
        public float ImageLength
        {
            set
            {
                _imageLength = Mathf.Max(0, value);
                UpdateImageCount();
            }
            get
            {
                return _imageLength;
            }
        }


        /// <summary>
        /// Clamped like ImageLength and also feeds the image count, since the interval is the gap
        /// counted after each image.
        /// </summary>
        public float ImageInterval
        {
            set
            {
                _imageInterval = Mathf.Max(0, value);
                UpdateImageCount();
            }
            get
            {
                return _imageInterval;
            }
        }


        public float TotalLength
        {
            set
            {
                float value_mem = Mathf.Max(0, value);
                _totalLength = value_mem;
                // A total of 0 stores a reciprocal of 0 rather than dividing by zero, so
                // InvTotalLength never becomes infinite through this setter.
                _invTotalLength = (value_mem == 0) ? 0.0f : 1.0f / value_mem;

                UpdateImageCount();
            }
            get
            {
                return _totalLength;
            }
        }

        /// <summary>
        /// Read-only; it is kept in step with TotalLength by the setter and by Awake, and is 0 when
        /// TotalLength was set to 0.
        /// </summary>
        public float InvTotalLength
        {
            get { return _invTotalLength; }
        }


        /// <summary>
        /// Number of images that fit in TotalLength, as last computed by UpdateImageCount.
        /// </summary>
        public int ImageCount
        {
            get
            {
                return _imageCount;
            }
        }


        public float InitialLengthOffset
        {
            set
            {
                _initialLengthOffset = Mathf.Max(0, value);
            }
            get
            {
                return _initialLengthOffset;
            }
        }


        public float FadeBeginDist
        {
            set
            {
                _fadeBeginDist = Mathf.Max(0, value);
            }
            get
            {
                return _fadeBeginDist;
            }
        }


        public float FadeEndDist
        {
            set
            {
                _fadeEndDist = Mathf.Max(0, value);
            }
            get
            {
                return _fadeEndDist;
            }
        }

        /// <summary>
        /// Stored as given with no clamp, so negative offsets are accepted, as they are for
        /// MeshHeightOffsetEnd.
        /// </summary>
        public float MeshHeightOffsetBegin
        {
            set
            {
                _meshHeightOffsetBegin = value;
            }
            get
            {
                return _meshHeightOffsetBegin;
            }
        }

        public float MeshHeightOffsetEnd
        {
            set
            {
                _meshHeightOffsetEnd = value;
            }
            get
            {
                return _meshHeightOffsetEnd;
            }
        }

        /// <summary>
        /// This and the following turn, reaction-time and transition setters all clamp negative
        /// input to 0.
        /// </summary>
        public float TurnMinLength
        {
            set
            {
                _turnMinLength = Mathf.Max(0, value);
            }
            get
            {
                return _turnMinLength;
            }
        }


        public float TurnMinAngleInDeg
        {
            set
            {
                _turnMinAngleInDeg = Mathf.Max(0, value);
            }
            get
            {
                return _turnMinAngleInDeg;
            }
        }


        public float TurnMaxCurvatureRadius
        {
            set
            {
                _turnMaxCurvatureRadius = Mathf.Max(0, value);
            }
            get
            {
                return _turnMaxCurvatureRadius;
            }
        }


        public float TurnMaxVelocityCoefficient
        {
            set
            {
                _turnMaxVelocityCoefficient = Mathf.Max(0, value);
            }
            get
            {
                return _turnMaxVelocityCoefficient;
            }
        }


        public float TurnCurvatureCoefficient
        {
            set
            {
                _turnCurvatureCoefficient = Mathf.Max(0, value);
            }
            get
            {
                return _turnCurvatureCoefficient;
            }
        }


        public float ReactionTimeToBrake
        {
            set
            {
                _reactionTimeToBrake = Mathf.Max(0, value);
            }
            get
            {
                return _reactionTimeToBrake;
            }
        }


        /// <summary>
        /// Colors are stored as given with no checks.
        /// </summary>
        public Color ColorGood
        {
            set
            {
                _colorGood = value;
            }
            get
            {
                return _colorGood;
            }
        }


        public Color ColorInter
        {
            set
            {
                _colorInter = value;
            }
            get
            {
                return _colorInter;
            }
        }


        public Color ColorWrong
        {
            set
            {
                _colorWrong = value;
            }
            get
            {
                return _colorWrong;
            }
        }


        public float WrongColorTransitionDistance
        {
            set
            {
                _wrongColorTransitionDistance = Mathf.Max(0, value);
            }
            get
            {
                return _wrongColorTransitionDistance;
            }
        }


        public float GoodColorTransitionVelocity
        {
            set
            {
                _goodColorTransitionVelocity = Mathf.Max(0, value);
            }
            get
            {
                return _goodColorTransitionVelocity;
            }
        }


        public float WrongColorTransitionVelocity
        {
            set
            {
                _wrongColorTransitionVelocity = Mathf.Max(0, value);
            }
            get
            {
                return _wrongColorTransitionVelocity;
            }
        }


        public Color SingleColor
        {
            set
            {
                _singleColor = value;
            }
            get
            {
                return _singleColor;
            }
        }


        /// <summary>
        /// The setter stores the given reference as it is, including null, and the getter returns
        /// that same instance.
        /// </summary>
        public virtual AnimationCurve ColorCurve
        {
            set
            {
                _colorCurve = value;
            }
            get
            {
                return _colorCurve;
            }
        }

        /// <summary>
        /// Stored without clamping, as are FirstFadeInDelay and VelocityCautionCoefficient below,
        /// so negative values pass through.
        /// </summary>
        public float FadeDuration
        {
            set
            {
                _fadeDuration = value;
            }
            get
            {
                return _fadeDuration;
            }
        }


        public float FirstFadeInDelay
        {
            set
            {
                _firstFadeInDelay = value;
            }
            get
            {
                return _firstFadeInDelay;
            }
        }


        public float VelocityCautionCoefficient
        {
            set
            {
                _velocityCautionCoefficient = value;
            }
            get
            {
                return _velocityCautionCoefficient;
            }
        }


        /// <summary>
        /// There is no setter, so code can only read this flag; it changes only through the
        /// serialized field.
        /// </summary>
        public bool UpdateRuntimeSettings
        {
            get
            {
                return _updateRuntimeSettings;
            }
        }

        private void UpdateImageCount()
        {
            float imageTotalLength = ImageLength + ImageInterval;
            // When length plus interval is 0 the count is 0 instead of dividing by zero. Otherwise
            // the ratio is rounded to the nearest integer. For example, 150 / (1.0 + 0.5) = 100,
            // and 10 / 1.5 = 6.67 gives 7.
            _imageCount = (imageTotalLength == 0) ? 0 : Convert.ToInt32(TotalLength / imageTotalLength);

        }
    }
}
