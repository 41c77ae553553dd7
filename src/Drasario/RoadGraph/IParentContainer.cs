/*
 * Members a parent container exposes: three settable flags, invalidation, an index, a unique id
 * and a pivot position.
 */
using UnityEngine;

namespace Drasario.RoadGraph
{
    public interface IParentContainer
    {
        bool Enabled { get; set; }
        bool Deformable { get; set; }
        bool Anchor { get; set; }

        void Invalidate();

        int Index { get; }
        uint UniqueId { get; }

        Vector3 GetPivotPosition();
    }
}
