namespace Drasario.Core
{
    /// <summary>
    /// Interface for an element with a unique description.
    /// </summary>
    public interface IUnique
    {
        /// <summary>
        /// Identifier for this element.
        /// </summary>
        UniqueId UniqueId { get; }
    }
}
