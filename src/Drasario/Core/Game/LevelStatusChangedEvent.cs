namespace Drasario.Core.Game
{
	/// <summary>
	/// Event triggered when Level Status has changed.
	/// </summary>
	public delegate void LevelStatusChangedEvent(Level level);
}
