/*
 * Keeps two serialized block lists and a flag choosing between them; CreatePathFromSelection links
 * the selected blocks into the chosen list through TrackRaces.CompletePath, and ApplyPath hands
 * that list to the track's TrackRaces component, which also happens before each deform outside the
 * editor.
 */
using System.Collections.Generic;
using UnityEngine;
using Drasario.Common;
using Drasario.Serialization;
using Drasario.RoadGraph;

namespace Drasario.TrackNetwork
{
    public class TrackRacesTest : TrackPartComponent
    {
        [DtdSerializeField]
        private List<Block> _path;

        [DtdSerializeField]
        private List<Block> _path2;

        [DtdSerializeField]
        private bool _secondPath;

        public bool SecondPath { get => _secondPath; set{ _secondPath = value; } }

        public List<Block> CurrentPath { get { return _secondPath ? _path2 : _path; } }

        public TrackRacesTest()
        {
            _path = new List<Block>(); 
            _path2 = new List<Block>(); 
        }

        [ShowMethod]
        public void CreatePathFromSelection()
        {
            // Appends to the chosen list without clearing it.
            TrackRaces.CompletePath(TrackTools.SelectedBlocks, CurrentPath);
        }

        [ShowMethod]
        public void ApplyPath()
        {
            Track.GetComponent<TrackRaces>().ApplyBlocks(CurrentPath);
        }

        protected override void OnTrackPreDeform(DeformContext context)
        {
            base.OnTrackPreDeform(context);

            if (!TrackTools.EditorMode)
            {
                ApplyPath();
            }
        }

        protected override void OnDrawGizmos()
        {
            foreach(Block block in CurrentPath)
            {
                if(block.GameObject!=null)
                {
                    // Marks each path block that has a GameObject with a sphere of radius 10.
                    Gizmos.DrawSphere(block.Transform.position, 10.0F);
                }
            }
        }
    }
}
