/*
 * Step system that keeps its steps side by side in one list. It produces a RuntimeParallelSteps
 * runtime and matching default save data.
 */
using System.Collections.Generic;
using Drasario.Serialization;

namespace Drasario.Game.OnBoarding
{
	public sealed class ParallelSteps : IStepSystem
	{
		// -----------------------------------------------
		[DtdSerializeField]
		private List<Step> _stepsList = new List<Step>();

		// -----------------------------------------------
		public int GetStepCount()
		{
			return _stepsList.Count;
		}

		public Step GetStepAtIndex(int index)
		{
			// Throws ArgumentOutOfRangeException outside the range 0 to GetStepCount() - 1.
			return _stepsList[index];
		}

		public override IRuntimeStepSystem ConstructRuntime(OnBoardingContainer container, OnBoardingContainerSaveData containerSaveData)
		{
			return new RuntimeParallelSteps(this, container, containerSaveData);
		}

		public override IStepSystemSaveData CreateDefaultStepSystemSaveData()
		{
			ParallelStepsSaveData saveData = new ParallelStepsSaveData();
			// The save data is filled from this definition before it is returned.
			saveData.CreateDefaultValues(this);

			return saveData;
		}
	}
}
