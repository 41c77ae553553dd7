#region Imports

using Drasario.Common.BitArrayWithNamedBits;

#endregion

namespace Drasario.Physics
{
    /// <summary>
    /// BitArray to hold names for trigger tags
    /// </summary>
    public class TriggerTagNames : BitNames
    {

    }
}
