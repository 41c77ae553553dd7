/*
 * Holds the editor display options of one track, serialized through the Dtd field attributes. Four
 * display flags are static, so every TrackSettings instance shares them, while the rest belong to
 * each instance. Setters that change what gets built call Invalidate on the track. ShowEditor
 * switches both of the track's graph handlers on or off. Handler-backed properties keep no state
 * of their own and read and write the track's BlockSplineGraphHandler. Old camera fields are kept
 * only to migrate data from versions below 2 into Navigation.
 */
using System;
using Drasario.Common;
using Drasario.RoadGraph;
using Drasario.Serialization;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace Drasario.TrackNetwork
{
    public class TrackSettings : IDtdVersionable
    {
        /// <summary>
        /// Static, so a change made through any track's settings applies to all tracks.
        /// </summary>
        [DtdSerializeField]
        private static bool _displaySnapQuadLanes = false;
        [DtdSerializeField]
        private static bool _displayBlendingZones = false;
        [DtdSerializeField]
        private static bool _displayHeightmapTexels = false;
        [DtdSerializeField]
        private static bool _fastMode = false;

        [DtdSerializeField]
        private bool _showEditor = true;
        [DtdSerializeField]
        private bool _showRoad = true;
        [DtdSerializeField]
        private bool _showSide = true;
        [DtdSerializeField]
        private bool _showObjects = true;

        /// <summary>
        /// These camera values are read only in OnAfterDeserialize for data older than version 2,
        /// where they seed Navigation.
        /// </summary>
        [DtdSerializeField]
        [DtdDontWrite]
        private float _cameraDistance = 10;
        [DtdSerializeField]
        [DtdDontWrite]
        private float _cameraRotation = 10;
        [DtdSerializeField]
        [DtdDontWrite]
        private float _cameraHeight = 5;           
        
        [DtdSerializeField]
        private bool _showSmoothCurve;
        [DtdSerializeField]
        private SplineNavigation _navigation;
        [DtdSerializeField]
        private Track _track;
        #region public

        /// <summary>
        /// New settings start Navigation at 10 for distance, height and rotation, independent of
        /// the camera field defaults above.
        /// </summary>
        public TrackSettings(Track track)
        {
            _track = track;
            _navigation = new SplineNavigation();
            _navigation.CameraDistance  =10;
            _navigation.CameraHeight = 10;
            _navigation.CameraRotation = 10;
        }

        public bool ShowEditor
        {
            get { return _showEditor; }
            set {
                _showEditor = value;
                // Turning the editor on or off also enables or disables both graph handlers.
                EnableHandlers(value);
            }
        }

        /// <summary>
        /// Resolved on every access, so all handler-backed properties need a non-null track, unlike
        /// Invalidate.
        /// </summary>
        private RoadGraphHandler<RoadNode, RoadArc> Handler { get { return _track.BlockSplineGraphHandler;} }
        
        public bool ShowTwists
        {
            get { return Handler.ShowTwists; }
            set { Handler.ShowTwists = value; }
        }
        
        public bool ShowWidths
        {
            get { return Handler.ShowWidths; }
            set { Handler.ShowWidths = value; }
        }
        
        public bool ShowPositions
        {
            get { return Handler.ShowPositions; }
            set { Handler.ShowPositions = value; }
        }
        
        public bool ShowCurve
        {
            get { return Handler.ShowCurve; }
            set { Handler.ShowCurve = value; }
        }

        public bool ShowSelecteds
        {
            get { return Handler.ShowOnlySelecteds; }
            set { Handler.ShowOnlySelecteds = value; }
        }
        
        public void EnableHandlers(bool enable)
        {
            Handler.Enabled = enable;
            _track.RoadGraphHandler.Enabled = enable;
        }

        /// <summary>
        /// Unlike the road, side and object toggles, this flag does not invalidate the track.
        /// </summary>
        public bool ShowSmoothCurve
        {
            get { return _showSmoothCurve; }
            set { _showSmoothCurve = value; }
        }
        
        public bool ShowRoad
        {
            get { return _showRoad; }
            set
            {
                _showRoad = value;
                Invalidate();
            }
        }

        public bool ShowSide
        {
            get { return _showSide; }
            set
            {
                _showSide = value;
                Invalidate();
            }
        }
        
        public bool ShowObjects
        {
            get { return _showObjects; }
            set
            {
                _showObjects = value;
                Invalidate();
            }
        }

        /// <summary>
        /// The value is shared through a static field, but only this settings' own track is
        /// invalidated.
        /// </summary>
        public bool DisplayBlendingZones
        {
            get { return _displayBlendingZones; }
            set
            {
                _displayBlendingZones = value;
                Invalidate();
            }
        }
        
        public bool DisplaySnapQuadLanes
        {
            get { return _displaySnapQuadLanes; }
            set
            {
                _displaySnapQuadLanes = value;
                Invalidate();
            }
        }
        
        public bool DisplayHeightmapTexels
        {
            get { return _displayHeightmapTexels; }
            set
            {
                _displayHeightmapTexels = value;
                Invalidate();
            }
        }
        
        public bool FastMode
        {
            get { return _fastMode; }
            set
            {
                _fastMode = value;
                Invalidate();
            }
        }
        
        public SplineNavigation Navigation
        {
            get { return _navigation; }
        }
        
        #endregion

        /// <summary>
        /// The null guard lets the display setters run even when there is no track.
        /// </summary>
        public void Invalidate()
        {
            if (_track != null)
                _track.Invalidate();
        }
        
        void IDtdVersionable.OnAfterDeserialize(int version)
        {
            // Data written before version 2 stored camera values in separate fields. Those values
            // are copied into Navigation, which is created first if the data had none.
            if (version < 2)
            {
                if(_navigation == null)
                    _navigation = new SplineNavigation();
                _navigation.CameraDistance  =_cameraDistance;
                _navigation.CameraRotation  =_cameraRotation;
                _navigation.CameraHeight  = _cameraHeight;
            }
        }

        /// <summary>
        /// Nothing needs preparing before serialization.
        /// </summary>
        void IDtdVersionable.OnBeforeSerialize()
        {
        }
    }
}
