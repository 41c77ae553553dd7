/*
 * Level load lifecycle states; default is NotLoaded, and LoadingFailed is a separate state.
 */
namespace Drasario.Core.Game
{
	public enum LevelStatus
	{
		NotLoaded,
		Loaded,
		Loading,
		Unloading,
		LoadingFailed
	}
}
