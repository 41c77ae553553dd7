using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Game;
using Drasario.GCU3.Assets.GCU3.Runtime.Scripts.Game.Story;
using Drasario.GCU3.Catalogs;
using Drasario.Game.OnBoarding;
using Drasario.Serialization;

namespace Drasario.GCU3.Game.OnBoarding
{
	/// <summary>
	/// Context trigger that is triggered before intro cinematic starts.
	/// </summary>
	[MenuPath("Race/[Race] Before intro cinematic")]
	public class RaceBeforeIntroCinematicContextTrigger : IGameModeContextTrigger
	{
		//--------------------------------PUBLIC ATTRIBUTES---------------------------------

		#region Public Attributes

		public override bool IsInstantaneousOnly => true;

		#endregion

		//--------------------------------PUBLIC METHODS---------------------------------

		#region Public Methods

		/// <inheritdoc cref="IContextTrigger.ConstructRuntime"/>
		public override IRuntimeContextTrigger ConstructRuntime()
		{
			return new RaceBeforeIntroCinematicRuntimeContextTrigger(this);
		}

		/// <summary>
		/// Check if a <see cref="IGameMode"/> is an applicable context for this trigger.
		/// </summary>
		/// <param name="gameMode"><see cref="IGameMode"/> instance that must be evaluated for correct game mode.</param>
		/// <returns>Return true if context is a valid game mode context, false otherwise.</returns>
		public override bool IsCorrectGameModeContext(IGameMode gameMode)
		{
			// Only the race tied to the configured story event counts. The intro hook is shared by
			// all races.
			return GCU3StoryOnBoardingHelper.IsCorrectStoryEventForGameMode(in gameMode, in _eventUniqueId);
		}

		#endregion
		
		//----------------------------------------------PRIVATE OR PROTECTED ATTRIBUTES----------------------------------------------

		#region Private or Protected Attributes

		[DtdSerializeField, UniqueIdLinker(typeof(EventDescription))]
		private UniqueId _eventUniqueId = UniqueId.Invalid;

		#endregion
	}
}
