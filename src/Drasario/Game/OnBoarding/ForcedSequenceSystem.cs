/*
 * Sequence system for a forced step. It holds the sequences to play, a game-mode context that must
 * be correct, a condition that gates whether loading is allowed, and instant actions to run before
 * loading.
 */
using System.Collections.Generic;
using Drasario.Core.Tools;
using Drasario.Serialization;

namespace Drasario.Game.OnBoarding
{
	public sealed class ForcedSequenceSystem : ISequenceSystem
	{
		// -----------------------------------------------
		[DtdSerializeField]
		private List<IInstantAction> _beforeLoadActionsList = new List<IInstantAction>();

		[DtdSerializeField]
		private List<ISequence> _sequencesList = new List<ISequence>();

		[DtdSerializeField]
		private ConditionValidator _allowForceLoadCondition;

		[DtdSerializeField]
		private IForcedGameModeContext _forcedGameModeContext;

		public IForcedGameModeContext ForcedGameModeContext => _forcedGameModeContext;

		// -----------------------------------------------
		public List<ISequence> ConstructSequenceList()
		{
			return new List<ISequence>(_sequencesList);
		}

		/// <summary>
		/// A null condition means loading is allowed.
		/// </summary>
		public bool AllowForceLoad()
		{
			return _allowForceLoadCondition == null || _allowForceLoadCondition.Evaluate();
		}

		public bool IsContextCorrect()
		{
			// Without a forced game-mode context, the context is never correct.
			if (_forcedGameModeContext == null)
			{
				return false;
			}

			return _forcedGameModeContext.IsContextCorrect();
		}

		public void PerformBeforeLoadActions()
		{
			if (_beforeLoadActionsList == null)
			{
				return;
			}

			int actionCount = _beforeLoadActionsList.Count;
			// Actions run in list order. Null entries are skipped, and a null list does nothing.
			for (int i = 0; i < actionCount; ++i)
			{
				IInstantAction instantAction = _beforeLoadActionsList[i];
				if (instantAction != null)
				{
					instantAction.PerformAction();
				}
			}
		}
	}
}
