namespace Drasario.StoreCommon
{
	/// <summary>
	/// Marker for the login settings of a store; the login service asks for its platform's kind.
	/// </summary>
	public interface IStoreLoginSettings : IStoreSettings
	{
	}
}
