/*
 * Pairs a list of sequence definitions with an optional trigger and an optional condition that
 * decide when those sequences may play. A null trigger or a null condition adds no constraint.
 */
using System.Collections.Generic;
using Drasario.Core.Tools;
using Drasario.Serialization;

namespace Drasario.Game.OnBoarding
{
	public sealed class ContextSequence
	{
		// -----------------------------------------------
		[DtdSerializeField]
		private List<ISequence> _sequencesList = new List<ISequence>();

		[DtdSerializeField]
		private IContextTrigger _contextTrigger;

		[DtdSerializeField]
		private ConditionValidator _contextCondition;

		// -----------------------------------------------
		public List<ISequence> ConstructSequenceList()
		{
			return new List<ISequence>(_sequencesList);
		}

		/// <summary>
		/// If the trigger is instantaneous-only and false is passed, the result is false without
		/// evaluating the trigger. Passing true lets such a trigger be evaluated.
		/// </summary>
		public bool IsContextCorrect(in bool allowInstantaneousOnlyConditions)
		{
			bool contextTriggerOk = true;

			if (_contextTrigger != null)
			{
				contextTriggerOk = (allowInstantaneousOnlyConditions || !_contextTrigger.IsInstantaneousOnly) && _contextTrigger.EvaluateTriggerCondition();
			}

			return contextTriggerOk &&
						(_contextCondition == null || _contextCondition.Evaluate());
		}

		public IRuntimeContextTrigger ConstructRuntimeContextTrigger()
		{
			if (_contextTrigger == null)
			{
				return null;
			}

			IRuntimeContextTrigger result = _contextTrigger.ConstructRuntime();

			// Hands the static condition to the runtime trigger. A null result from
			// ConstructRuntime is returned unchanged.
			result?.SetAdditionalCondition(_contextCondition);

			return result;
		}
	}
}
