/*
 * Sequence definition whose runtime form finishes immediately on Start without doing anything.
 */
using Drasario.Common;

namespace Drasario.Game.OnBoarding
{
	[MenuPath("Common/Empty")]
	public class EmptySequence : ISequence
	{
		public override IRuntimeSequence ConstructRuntime()
		{
			return new EmptyRuntimeSequence(this);
		}
	}
}
