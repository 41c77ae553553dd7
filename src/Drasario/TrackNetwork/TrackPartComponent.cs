/*
 * Base for components that belong to a Track and react when that track is deformed. On create it
 * subscribes to the deformer's static pre- and post-deform events, and on destroy it unsubscribes
 * and drops the track. In between it forwards only events for its own track to the virtual hooks
 * that subclasses override.
 */
using UnityEngine;
using Drasario.Serialization;
using Drasario.RoadGraph;

namespace Drasario.TrackNetwork
{
    public class TrackPartComponent : Drasario.RoadGraph.Component
    {
        [DtdSerializeField]
        protected Track _track;

        [HideInInspector]
        public Track Track
        {
            get { return _track; }
            internal set { _track = value; }
        }

        protected override void OnCreate()
        {
            base.OnCreate();

            // only for static(not moveable) track objects
            TrackDeformer.StaticPreDeformEvent -= _OnTrackPreDeform;
            TrackDeformer.StaticPreDeformEvent += _OnTrackPreDeform;
            TrackDeformer.StaticPostDeformEvent -= _OnTrackPostDeform;
            TrackDeformer.StaticPostDeformEvent += _OnTrackPostDeform;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            // only for static(not moveable) track objects
            TrackDeformer.StaticPreDeformEvent -= _OnTrackPreDeform;
            TrackDeformer.StaticPostDeformEvent -= _OnTrackPostDeform;

            _track = null;
        }

        /// <summary>
        /// Empty by default; runs before and after a deformation of this component's own track.
        /// </summary>
        protected virtual void OnTrackPreDeform(DeformContext context)
        {
        }

        protected virtual void OnTrackPostDeform(DeformContext context)
        {
        }

        /// <summary>
        /// Adapters from the static event signature. Only the deformation of this component's
        /// own track is passed on.
        /// </summary>
        void _OnTrackPreDeform(Track track, DeformContext context)
        {
            if (track == _track)
                OnTrackPreDeform(context);
        }

        void _OnTrackPostDeform(Track track, DeformContext context)
        {
            if (track == _track)
                OnTrackPostDeform(context);
        }
    }
}
