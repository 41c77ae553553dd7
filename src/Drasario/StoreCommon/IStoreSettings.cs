namespace Drasario.StoreCommon
{
	/// <summary>
	/// Marker for the settings a store or one of its services reads; each platform adds its own.
	/// </summary>
	public interface IStoreSettings
	{
	}
}
