/*
 * Declares an abstract intro camera module with a StartIntro hook; the concrete
 * RaceIntroCameraModule leaves StartIntro empty and only defers Delete to the base.
 */
using Drasario.Core.Game;
using UnityEngine;

namespace Drasario.Racing.Game
{
	public abstract class IRaceIntroCameraModule : IGameModeModule
	{
		public IRaceIntroCameraModule(IGameMode gameMode) : base(gameMode)
		{ }

		public abstract void StartIntro();
	}

	public class RaceIntroCameraModule : IRaceIntroCameraModule
	{
		public RaceIntroCameraModule(IGameMode gameMode) : base(gameMode) { }

		public override void Delete()
		{
			base.Delete();
		}

		public override void StartIntro()
		{
		}
	}
}
