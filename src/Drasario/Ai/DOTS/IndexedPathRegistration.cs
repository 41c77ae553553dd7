/*
 * Component wrapping the entity's indexed path registration data.
 */
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    public struct IndexedPathRegistration : IComponentData, IQueryTypeParameter
    {
        public IndexedPathRegistrationData value;
    }
}
