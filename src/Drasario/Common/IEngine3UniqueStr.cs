namespace Drasario.Common
{
	/// <summary>
	/// Generic unique interface for objects that need a unique string ID
	/// </summary>
	public interface IEngine3UniqueStr
    {
        /// <summary>
        /// Return a unique ID
        /// </summary>
        string UniqueID { get; }
    }
}
