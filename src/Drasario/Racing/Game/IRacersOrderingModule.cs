/*
 * Base for modules that may reorder the racers list before they are placed on the starting grid.
 * The list is passed by ref, so an implementation can sort it in place or replace it, and the
 * return value reports the outcome.
 */
using Drasario.Core.Game;
using Drasario.Racing.Racer;
using System.Collections.Generic;

namespace Drasario.Racing.Game
{
	public abstract class IRacersOrderingModule : IGameModeModule
	{
		//---------------------------------------------------------------------
		#region Construction
		//---------------------------------------------------------------------

		public IRacersOrderingModule(IGameMode gameMode) : base(gameMode) { }

		#endregion

		//---------------------------------------------------------------------
		#region Methods
		//---------------------------------------------------------------------

		public abstract bool ReorderRacersBeforeGrid(ref List<IRacer> racers);

		#endregion
	}
}
