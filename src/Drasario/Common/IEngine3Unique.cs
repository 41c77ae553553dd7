using System.Runtime.CompilerServices;

namespace Drasario.Common
{
    /// <summary>
    /// Generic unique interface for all internal objects
    /// </summary>
    public interface IEngine3Unique
    {
        /// <summary>
        /// Return a unique Id
        /// </summary>
        Engine3UniqueId UniqueId { get; }
    }
}
