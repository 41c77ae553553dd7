/*
 * Defines an onboarding container: a set of versioned step systems, a strategy that picks the
 * default version, and conditions for unlocking and for automatic validation. The version stored
 * in save data decides which step system is built at runtime.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core.FileSystem;
using Drasario.Core.Tools;
using Drasario.Serialization;

namespace Drasario.Game.OnBoarding
{
	public class OnBoardingContainer : IDescription
	{
		// -----------------------------------------------
		[DtdSerializeField]
		private string _name = string.Empty;

		[DtdSerializeField]
		private IDefaultStepSystemVersion _defaultStepSystemVersion = new FixedDefaultStepSystemVersion();

		[DtdSerializeField]
		private List<IStepSystem> _stepSystemsList = new List<IStepSystem>();

		[DtdSerializeField]
		private ConditionValidator _autoValidationCondition;

		[DtdSerializeField]
		private ConditionValidator _unlockCondition;

		public string Name => _name;

		// -----------------------------------------------
		public IRuntimeStepSystem ConstructRuntimeStepSystemFromData(OnBoardingContainerSaveData containerSaveData)
		{
			// Requires non-null save data. A version with no matching step system yields null.
			int version = containerSaveData.Version;

			IStepSystem stepSystemFromVersion = GetStepSystemFromVersion(version);
			if (stepSystemFromVersion != null)
			{
				return stepSystemFromVersion.ConstructRuntime(this, containerSaveData);
			}

			return null;
		}

		public IStepSystem GetStepSystemFromVersion(int version)
		{
			int stepSystemCount = _stepSystemsList.Count;

			// The first step system with the requested version wins, so later entries with the
			// same version are never reached.
			for (int i = 0; i < stepSystemCount; ++i)
			{
				IStepSystem currentStepSystem = _stepSystemsList[i];
				if (currentStepSystem.Version == version)
				{
					return currentStepSystem;
				}
			}

			return null;
		}

		public int GenerateDefaultStepSystemVersion()
		{
			if (_defaultStepSystemVersion == null)
			{
				Logger.LogError(GetType().Name, "Can't get Default StepSystem Version");
				// A return of -1 means no default version could be produced.
				return -1;
			}

			return _defaultStepSystemVersion.GenerateDefaultVersion(_stepSystemsList);
		}

		public bool EvaluateAutoValidationCondition()
		{
			// Auto validation is opt-in: a null condition gives false, whereas a null unlock
			// condition below gives true.
			return _autoValidationCondition != null && _autoValidationCondition.Evaluate();
		}

		public bool EvaluateUnlockCondition()
		{
			return _unlockCondition == null || _unlockCondition.Evaluate();
		}

		public bool CanRegenerateStepSystemVersion()
		{
			// False when no default-version strategy is set.
			return _defaultStepSystemVersion != null && _defaultStepSystemVersion.CanBeRegeneratedIfNotStarted();
		}
	}
}
