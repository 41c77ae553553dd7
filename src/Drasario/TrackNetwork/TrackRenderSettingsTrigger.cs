/*
 * Switches the look and sound of the scene when the main camera enters or leaves a tunnel on the
 * current track. After blocks are deformed outside editor mode, a static handler finds or
 * instantiates the trigger and marks each block as tunnel or open by searching its model name for
 * BlockNameFilter. Each frame Update finds the road location nearest the camera, reads its block's
 * flag and adjusts it at the tunnel ends with StartOffset and EndOffset. On a change it sets the
 * vehicle reverb, raises EnterTunnelEvent and, if ChangeRenderSettings is set, starts a Fade
 * between the scene's sky colours and this component's colours. Update does nothing until the
 * tunnel flags exist.
 */
using System;
using Drasario.Common;
using Drasario.RoadGraph;
using Drasario.TrackCommon;
using UnityEngine;
using UnityEngine.Audio;

namespace Drasario.TrackNetwork
{
    [AddComponentMenu("TrackNetwork/TrackRenderSettingsTrigger(TrackNetwork)")]
    [StaticConstructor]
    public class TrackRenderSettingsTrigger : MonoBehaviour
    {
        /// <summary>
        /// Drives a timed callback from repeated Update calls; Start must come first, and each
        /// Update passes the elapsed fraction until the length runs out.
        /// </summary>
        public class Fade
        {
            private float _startTime;
            private float _length;
            private bool _enabled;
            private bool _fadeIn;
            private Action<float, bool> _function;

            public void Start(float length, Action<float, bool> function, bool fadeIn)
            {
                _function = function;
                _enabled = true;
                _startTime = Time.time;
                _length = length;
                _fadeIn = fadeIn;
            }

            /// <summary>
            /// The callback gets t in [0, 1); once the length has passed it makes a final
            /// call at t = 1, so the last applied colour is the target.
            /// </summary>
            public void Update()
            {
                if (!_enabled)
                {
                    return;
                }
                // A length of zero or less makes this false at once, so the fade jumps to the target.
                if (Time.time - _startTime < _length)
                {
                    // Example: a length of 2 with 0.5 seconds elapsed gives t = 0.25.
                    float t = (Time.time - _startTime) / _length;
                    _function(t, _fadeIn);
                    _enabled = true;
                    return;
                }
                _enabled = false;
                _function(1f, _fadeIn);
            }
        }


        #region Properties

        /// <summary>
        /// Compared against BezierTime on a tunnel block entered from an open block; default 0.5.
        /// </summary>
        [FieldRange(0f, 1f)]
        public float StartOffset
        {
            get { return _startOffset; }
            set { _startOffset = value; }
        }

        /// <summary>
        /// Compared against BezierTime on a tunnel block followed by an open block; default 0.5.
        /// </summary>
        [FieldRange(0f, 1f)]
        public float EndOffset
        {
            get { return _endOffset; }
            set { _endOffset = value; }
        }

        /// <summary>
        /// When off, entering and leaving still change the reverb and raise the event, but no
        /// colour fade starts.
        /// </summary>
        public bool ChangeRenderSettings
        {
            get { return _changeRenderSettings; }
            set { _changeRenderSettings = value; }
        }

        public Color UpSkyColor
        {
            get { return _upSkyColor; }
            set { _upSkyColor = value; }
        }

        public Color DownSkyColor
        {
            get { return _downSkyColor; }
            set { _downSkyColor = value; }
        }

        public float FadeLength
        {
            get { return _fadeLength; }
            set { _fadeLength = value; }
        }

        /// <summary>
        /// Specular value used inside a tunnel; outside it is 1, and fades move between the two.
        /// </summary>
        public float SpecularFade
        {
            get { return _specularFade; }
            set { _specularFade = value; }
        }

        /// <summary>
        /// Substring looked for in each block's model name, matched case-sensitively.
        /// </summary>
        public string BlockNameFilter
        {
            get { return _blockNameFilter; }
            set { _blockNameFilter = value; }
        }

        /// <summary>
        /// Removing before adding means each handler is registered at most once.
        /// </summary>
        public static event Action<bool> EnterTunnelEvent
        {
            add
            {
                _enterTunnelEvent -= value;
                _enterTunnelEvent += value;
            }
            remove { _enterTunnelEvent -= value; }
        }
        #endregion

        #region Fields


        [SerializeField]
        [HideInInspector]
        private float _startOffset = 0.5f;

        [SerializeField]
        [HideInInspector]
        private float _endOffset = 0.5f;

        [SerializeField]
        [HideInInspector]
        private bool _changeRenderSettings = true;

        [SerializeField]
        [HideInInspector]
        private Color _upSkyColor = Color.red;

        [SerializeField]
        [HideInInspector]
        private Color _downSkyColor = Color.green;

        [SerializeField]
        [HideInInspector]
        private float _fadeLength = 1;

        [SerializeField]
        [HideInInspector]
        private float _specularFade;

        [SerializeField]
        [HideInInspector]
        private string _blockNameFilter = "Tunnel";

        /// <summary>
        /// Scene sky colours read in Start and used as the outside colours; cyan and black if the
        /// scene provides none.
        /// </summary>
        [HideInInspector]
        private Color _settingsUpSkyColor;

        [HideInInspector]
        private Color _settingsDownSkyColor;

        /// <summary>
        /// Last applied state; starting false means a camera that begins inside a tunnel triggers
        /// EnterZone on the first frame with flags.
        /// </summary>
        [HideInInspector]
        private bool _inTunnel;

        /// <summary>
        /// One flag per block by position in track.Blocks, read by Block.Index; null until
        /// ComputeTunnels runs, which keeps Update idle.
        /// </summary>
        [HideInInspector]
        private bool[] _tunnels = null;

        /// <summary>
        /// Previous nearest location, passed back into NearestSpline.GetNearest each frame.
        /// </summary>
        [HideInInspector]
        private SplineLocation _location;

        private static Action<bool> _enterTunnelEvent;

        private Fade _fadeRenderSettings = new Fade();

        #endregion

        /// <summary>
        /// Runs once for the type, so the deform handler is attached a single time and then looks
        /// for a trigger itself.
        /// </summary>
        static TrackRenderSettingsTrigger()
        {
            TrackDeformer.PostDeformBlocksEvent += TrackPostDeformBlocks;
        }

        protected virtual void OnDestroy()
        {
            _fadeRenderSettings = null;
        }

        private static void TrackPostDeformBlocks(Track track, DeformContext context)
        {
            if (TrackTools.EditorMode)
            {
                return;
            }

            // Only the first trigger found gets tunnel flags; any other instance stays idle.
            TrackRenderSettingsTrigger trigger = FindFirstObjectByType<TrackRenderSettingsTrigger>();
            if (trigger == null)
            {
                // If the component is not found in the scene, search for a prefab and instantiate it
                GameObject prefab = Resources.Load<GameObject>("TrackRenderSettingsTrigger");
                if (prefab != null)
                {
                    prefab = Instantiate(prefab);
                    // The prefab copy is placed under the track's parent.
                    prefab.transform.parent = track.Transform.parent;
                    trigger = prefab.GetComponent<TrackRenderSettingsTrigger>();
                }
            }
            if (trigger != null)
            {
                trigger.ComputeTunnels(track);
            }
        }

        public void Start()
        {
            if (!TrackPlugin.Proxy.GetRenderSettingsSkyColor(ref _settingsDownSkyColor, ref _settingsUpSkyColor))
            {
                Debug.LogWarning("[TrackRenderSettingsTrigger] There is no render settings in the scene.");
                _settingsUpSkyColor = Color.cyan;
                _settingsDownSkyColor = Color.black;
            }
        }

        private void ComputeTunnels(Track track)
        {
            // A new array is built after every deform, sized to the current block count; blocks
            // with no model count as open.
            _tunnels = new bool[track.Blocks.Count];
            for (int i = 0; i < track.Blocks.Count; i++)
            {
                Block block = track.Blocks[i];
                bool isTunnelBlock = block.Model != null ? block.Model.name.Contains(_blockNameFilter) : false;
                _tunnels[i] = isTunnelBlock;
            }
        }

        public void Update()
        {
            Camera cam = Camera.main;
            if (cam == null)
            {
                return;
            }
            Track track = Track.Current;
            if (track == null)
            {
                return;
            }
            if (_tunnels == null)
            {
                return; //tunnels are not set yet
            }

            // The camera position is mapped to the nearest arc, and that arc's parent block
            // selects the flag.
            _location = NearestSpline.GetNearest(track.RoadGraph, cam.transform.position, _location);
            Block block = track.RoadGraph.Arcs[_location.ArcIndex].GetParent();
            bool inTunnel = _tunnels[block.Index];
            if (inTunnel)
            {
                // On a tunnel block entered from an open block, the camera counts as outside until
                // BezierTime reaches StartOffset: with 0.5, a time of 0.3 is outside and 0.6 is
                // inside.
                Block previous = block.GetPreviousBlock();
                //start offset
                if (previous != null && _tunnels[previous.Index] == false)
                {
                    if (_location.BezierTime < _startOffset)
                    {
                        inTunnel = false;
                    }
                }
                else //end offset
                {
                    // Reached only when the previous block is missing or also a tunnel, so a
                    // one-block tunnel between open blocks uses only StartOffset; past EndOffset
                    // before an open block counts as outside.
                    Block next = block.GetNextBlock();
                    if (next != null && _tunnels[next.Index] == false && _location.BezierTime > _endOffset)
                    {
                        inTunnel = false;
                    }
                }
            }
            // Zone changes fire only on a change of state, while the fade keeps ticking every
            // frame.
            if (inTunnel != _inTunnel)
            {
                if (inTunnel)
                {
                    EnterZone();
                }
                else
                {
                    LeaveZone();
                }
                _inTunnel = inTunnel;
            }
            _fadeRenderSettings.Update();
        }

        private void EnterZone()
        {
            StartFade(true);

            if (_enterTunnelEvent != null)
            {
                _enterTunnelEvent(true);
            }
        }

        private void LeaveZone()
        {
            StartFade(false);

            if (_enterTunnelEvent != null)
            {
                _enterTunnelEvent(false);
            }
        }

        private void StartFade(bool fadeIn)
        {
            // The reverb switches at once, whatever ChangeRenderSettings says; only the colours
            // fade.
            TrackPlugin.Proxy.SetMainVehicleReverb(fadeIn ? AudioReverbPreset.StoneCorridor : AudioReverbPreset.Off);
            if (_changeRenderSettings)
            {
                _fadeRenderSettings.Start(_fadeLength, UpdateFade, fadeIn);
            }
        }

        private void UpdateFade(float time, bool fadeIn)
        {
            // Each fade runs between fixed end points rather than the current colours, so a
            // reverse fade started partway through begins from the far end's colours.
            Color fromUp, toUp, fromDown, toDown;
            float fromSpecularFade, toSpecularFade;
            if (fadeIn)
            {
                fromUp = _settingsUpSkyColor;
                toUp = _upSkyColor;
                fromDown = _settingsDownSkyColor;
                toDown = _downSkyColor;
                fromSpecularFade = 1;
                toSpecularFade = _specularFade;
            }
            else
            {
                fromUp = _upSkyColor;
                toUp = _settingsUpSkyColor;
                fromDown = _downSkyColor;
                toDown = _settingsDownSkyColor;
                fromSpecularFade = _specularFade;
                toSpecularFade = 1;
            }
            // Example: fading in at t = 0.25 with SpecularFade 0 sets specular to Mathf.Lerp(1, 0,
            // 0.25) = 0.75 and moves each sky colour a quarter of the way from the scene colour to
            // the tunnel colour.
            TrackPlugin.Proxy.SetRenderSettingsSkyColor(Color.Lerp(fromDown, toDown, time), Color.Lerp(fromUp, toUp, time), Mathf.Lerp(fromSpecularFade, toSpecularFade, time));
        }
    }
}
