namespace Drasario.Common
{
	/// <summary>
	/// List of all possible lifetime event types.
	/// </summary>
	public enum LifetimeEvent
	{
		/// <summary>
		/// This is the only value, and the explicit 0 makes it the enum's default.
		/// </summary>
		OnDestroy = 0,
	}
}
