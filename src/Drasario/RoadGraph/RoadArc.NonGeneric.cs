/*
 * Closes the generic road arc over the concrete node and arc types, and marks Reverse with
 * Common.ShowMethod(true).
 */
using UnityEngine;
using System.Linq;

namespace Drasario.RoadGraph
{
    public class RoadArc : RoadArc<RoadNode, RoadArc>
    {
        public RoadArc(RoadNode sourceNode, RoadNode targetNode, IParentContainer parent) 
            : base(sourceNode, targetNode, parent) {}

        [Common.ShowMethod(true)]
        public override void Reverse()
        {
            base.Reverse();
        }
    }
}
