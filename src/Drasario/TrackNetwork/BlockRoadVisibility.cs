/*
 * Road visibility check that also notes which block each arc where the walk stopped belongs to.
 * Reset clears the list and Stop adds one entry per call, so a block index can appear more than
 * once.
 */
using System;
using System.Collections.Generic;

namespace Drasario.TrackNetwork
{
    using RoadGraph;

    internal class BlockRoadVisibility : RoadVisibility<RoadNode, RoadArc>
    {
        /// <summary>
        /// The live list, not a copy; it is emptied on every Reset.
        /// </summary>
        public List<int> EndBlocksIndex
        {
            get
            {
                return _endBlocksIndex;
            }
        }

        private List<int> _endBlocksIndex = new List<int>();

        protected override void Reset()
        {
            base.Reset();

            _endBlocksIndex.Clear();
        }

        protected override void Stop(RoadArc arc)
        {
            base.Stop(arc);
            _endBlocksIndex.Add(arc.GetParent().Index);
        }
    }
}
