/*
 * Project proxy that fills in, by reference, the sorted map of game modes it handles with their
 * details.
 */
using Drasario.Common;
using System.Collections.Generic;

namespace Drasario.Core.Game
{
	public interface IGameManagerProxy : IProjectProxy
	{
		void PopulateHandledGameModes(ref SortedDictionary<ProjectSpecificGameMode, ProjectSpecificGameModeDetails> handledGameModes);
    }
}
