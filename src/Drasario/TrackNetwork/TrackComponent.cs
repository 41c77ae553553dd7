/*
 * Unity component that hosts a Track and also runs in edit mode; on destroy it first clears the
 * shared Track frame pool, then lets the base container tear down.
 */
using UnityEngine;
using Drasario.Common;
using Drasario.RoadGraph;
using Drasario.TrackCommon;
using Drasario.Common.Tools;

namespace Drasario.TrackNetwork
{
    [ExecuteInEditMode]
    [AddComponentMenu("TrackNetwork/TrackComponent(TrackNetwork)")]
    public class TrackComponent : ComponentContainer<Track>
    {
        public TrackComponent() : base() { }
        public TrackComponent(System.Type instanceType) : base(instanceType) { }

        protected override void OnDestroy()
        {
            FramePoolManager<Track>.Instance.Clear();

            base.OnDestroy();
        }
    }
}
