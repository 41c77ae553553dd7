/*
 * Builds a list of sequences and reports whether the current context is correct.
 */
using System.Collections.Generic;

namespace Drasario.Game.OnBoarding
{
	public interface ISequenceSystem
	{
		List<ISequence> ConstructSequenceList();
		bool IsContextCorrect();
	}
}
