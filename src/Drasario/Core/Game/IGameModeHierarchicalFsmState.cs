/*
 * Hierarchical state-machine state tied to a game mode: ids go to IHierarchicalFSMState, and
 * Delete runs the base cleanup before dropping the mode reference.
 */
using UnityEngine;
using Drasario.Core.FiniteStateMachine;

namespace Drasario.Core.Game
{
	public abstract class IGameModeHierarchicalFsmState : IHierarchicalFSMState
	{
		#region Properties
		public IGameMode GameMode { get { return _gameMode; ; } }
		#endregion Properties

		#region Constructors
		public IGameModeHierarchicalFsmState(int stateId, IGameMode gameMode, int nextStateId = int.MinValue) 
			: base(stateId, nextStateId)
		{
			_gameMode = gameMode;
		}
		#endregion Constructors

		#region Public Methods
		public override void Delete()
		{
			base.Delete();
			_gameMode = null;
		}
		#endregion Public Methods

		#region Private Members
		IGameMode _gameMode;
		#endregion Private Members
	}
}
