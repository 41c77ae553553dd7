/*
 * Non-streamed visibility variant that only sets up and tears down its trunk state. Initialize
 * creates the activation flags and block-to-trunk data in the same way as the streamed variant.
 * Updating is left to the base class.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Runtime.CompilerServices;
using Unity.Collections;
using Drasario.Common;
using Drasario.RoadGraph;

namespace Drasario.TrackNetwork
{
    public class ManuallySelectedTrackVisibility : IManuallySelectedTrackVisibility
    {

#region Initialization and Desctruction
        public override void Initialize()
        {
            base.Initialize();
            _containingCameraBlocks = new List<ArcList<RoadArc>>(_track.Blocks.Count);
            if(_trunkToTrunksAssociations != null)
                _trunkActivationStates = new bool[_trunkToTrunksAssociations.Associations?.Count ?? 0];

            InitializeBlocksInTrunks(_track, _blocksInTrunks);
        }

        /// <summary>
        /// The activation flags and block lists are released before the base teardown runs.
        /// </summary>
        protected override void OnDestroy()
        {
            _trunkActivationStates = null;
            if(_containingCameraBlocks != null)
            {
                _containingCameraBlocks.Clear();
                _containingCameraBlocks = null;
            }
            base.OnDestroy();
        }
        #endregion
    }
}
