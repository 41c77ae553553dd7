/*
 * Links a scene object to a Block of its parent's track through a serialized index. The track
 * component is resolved lazily from the transform's parent, and the block is read from the track's
 * block link graph. Every lookup returns null rather than throwing when a link is missing.
 */
using Drasario.Common;
using Drasario.RoadGraph;
using System;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.TrackNetwork
{
    [ExecuteInEditMode, SelectionBase]
    public class BlockComponent : MonoBehaviour
    {
        private TrackComponent _trackComponent;
        public TrackComponent TrackComponent
        {
            get
            {
                if (_trackComponent == null)
                {
                    // With no parent nothing is cached, so the lookup is retried on the next
                    // access.
                    if (transform.parent == null) return null;
                    _trackComponent = transform.parent.GetComponent<TrackComponent>();
                }
                return _trackComponent;
            }
            set { _trackComponent = value; }
        }

        public Track Track
        {
            get
            {
                var trackComponent = TrackComponent;
                if (trackComponent == null) return null;
                return trackComponent.Instance;
            }
        }

        public Block Block
        {
            get
            {
                if (Track == null) return null;
                // The default index of -1, or any index past the graph's node count, yields no
                // block.
                if (_blockIndex < 0 || _blockIndex >= Track.BlockLinkGraph.Nodes.Count) return null;
                return Track.BlockLinkGraph.Nodes[BlockIndex];
            }
        }

        [SerializeField, HideInInspector] int _blockIndex = -1;

        public int BlockIndex { get { return _blockIndex; } set { _blockIndex = value; } }

        void OnEnable()
        {
            // On enable, a block whose GameObject is unset adopts this object. An existing link is
            // never replaced.
            if (this.Block != null)
            {
                if (this.Block.GameObject == null)
                {
                    this.Block.GameObject = this.gameObject;
                }
            }
        }
    }
}
