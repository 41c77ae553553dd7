/*
 * Base for game-mode modules that score racers, exposing hero-score and after-finish events, a
 * hero check and a leaderboard.
 */
using System;
using Drasario.Core.Game;
using Drasario.Racing.Racer;

namespace Drasario.GCU3
{
	public abstract class IScoreModule : IGameModeModule
	{
		public abstract event Action HeroScoreAssigned;

		public abstract event Action<IRacer> ScoreAfterEndAssigned;
		
		public abstract bool IsHeroScoreAssigned();

		public abstract ILeaderboard Leaderboard { get; }

		public IScoreModule(IGameMode gameMode) : base(gameMode)
		{ }

	}
}
