/*
 * A subclass of Common.BitArrayWithNamedBits.BitNames that adds no members.
 */
using Drasario.Common;

namespace Drasario.Physics
{
    public class PhysicsMaterialExtraInfosTagNames : Common.BitArrayWithNamedBits.BitNames { }
}
