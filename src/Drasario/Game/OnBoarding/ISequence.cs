/*
 * Sequence definition that concrete types turn into a runtime object.
 */
namespace Drasario.Game.OnBoarding
{
	public abstract class ISequence
	{
		// -----------------------------------------------
		public abstract IRuntimeSequence ConstructRuntime();
	}
}
