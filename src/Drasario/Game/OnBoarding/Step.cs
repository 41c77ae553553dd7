/*
 * Serialized description of one onboarding step. It chooses which sequence system the step plays,
 * decides from its conditions whether the step is validated, and builds its RuntimeStep and
 * optional restart trigger.
 */
using Drasario.Core;
using Drasario.Core.Tools;
using Drasario.Serialization;

namespace Drasario.Game.OnBoarding
{
	public sealed class Step : IUnique
	{
		// -----------------------------------------------
		[DtdSerializeField]
		private UniqueId _uniqueId = UniqueId.NeedsRegistration;

		[DtdSerializeField]
		private string _name = string.Empty;

		[DtdSerializeField]
		private bool _enabled = true;

		[DtdSerializeField]
		private ForcedSequenceSystem _forcedSequenceSystem;

		[DtdSerializeField]
		private WaitedSequenceSystem _waitedSequenceSystem;

		[DtdSerializeField]
		private ConditionValidator _autoValidationCondition;

		[DtdSerializeField]
		private ConditionValidator _stepValidationCondition;

		[DtdSerializeField]
		private IContextTrigger _restartContextTrigger;

		public UniqueId UniqueId => _uniqueId;

		public string Name => _name;

		public bool Enabled => _enabled;

		public ForcedSequenceSystem ForcedSequenceSystem => _forcedSequenceSystem;

		public WaitedSequenceSystem WaitedSequenceSystem => _waitedSequenceSystem;

		// -----------------------------------------------
		public bool IsContextCorrect()
		{
			// False when neither sequence system is set.
			ISequenceSystem sequenceSystem = GetSequenceSystem();
			return sequenceSystem != null && sequenceSystem.IsContextCorrect();
		}

		public ISequenceSystem GetSequenceSystem()
		{
			// When both systems are set, the forced one is always used and the waited one only
			// supplies context triggers to RuntimeStep.
			if (_forcedSequenceSystem != null)
			{
				return _forcedSequenceSystem;
			}

			if (_waitedSequenceSystem != null)
			{
				return _waitedSequenceSystem;
			}

			return null;
		}

		public RuntimeStep ConstructRuntime()
		{
			return new RuntimeStep(this);
		}

		public IRuntimeContextTrigger ConstructRestartRuntimeContextTriggerIfNeeded()
		{
			// With no restart trigger configured, RuntimeStep cannot plug one, and the step is
			// made available again right away.
			if (_restartContextTrigger == null)
			{
				return null;
			}

			return _restartContextTrigger.ConstructRuntime();
		}

		public bool EvaluateAutoValidationCondition()
		{
			// A null condition gives false here but true for step validation below, so a step with
			// no validation condition is validated as soon as its sequences finish.
			return _autoValidationCondition != null && _autoValidationCondition.Evaluate();
		}

		public bool EvaluateStepValidationCondition()
		{
			return _stepValidationCondition == null || _stepValidationCondition.Evaluate();
		}
	}
}
