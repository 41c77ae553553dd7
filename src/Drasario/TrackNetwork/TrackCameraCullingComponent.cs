/*
 * Owns a TrackCameraCullingStrategy for the track during play mode only: it is built and enabled
 * in OnEnable, disabled and dropped in OnDisable, and refreshed after each track deform. The
 * component also runs in edit mode, hence the Application.isPlaying check.
 */
using UnityEngine;

namespace Drasario.TrackNetwork
{
    [ExecuteInEditMode]
    public class TrackCameraCullingComponent : TrackPartComponent
    {
        TrackCameraCullingStrategy _cullingStrategy;

        /// <summary>
        /// Forwards to the strategy, so it can only be used while the component is enabled in play
        /// mode; otherwise _cullingStrategy is null.
        /// </summary>
        public bool CullingEnabled
        {
            get
            {
                return _cullingStrategy.CullingEnabled;
            }
            set
            {
                _cullingStrategy.CullingEnabled = value;
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();

            if (Application.isPlaying)
            {
                _cullingStrategy = new TrackCameraCullingStrategy(_track);

                _cullingStrategy.OnEnable();
            }
        }

        protected override void OnDisable()
        {
            if (_cullingStrategy != null)
            {
                _cullingStrategy.OnDisable();
                _cullingStrategy = null;
            }

            base.OnDisable();
        }

        protected override void OnTrackPostDeform(DeformContext context)
        {
            base.OnTrackPostDeform(context);

            if(_cullingStrategy != null)
            {
                _cullingStrategy.Refresh();
            }
        }
    }
}
