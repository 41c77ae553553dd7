/*
 * Component reporting path validity, whether the path was updated, and how many nodes were added,
 * up to 255.
 */
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    public struct PathStatus : IComponentData, IQueryTypeParameter
    {
        public PathValidityStatus validityStatus;
        public bool wasPathUpdated;
        public byte nodesAddedToPath;
    }
}
