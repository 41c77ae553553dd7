/*
 * Holds the ordered ids of onboarding containers and resolves them against the onboarding catalog.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Serialization;

namespace Drasario.Game.OnBoarding
{
	public class OnBoardingConfiguration : IDescription
	{
		// -----------------------------------------------
		private const string CONFIGURATION_NAME = "OnBoarding Configuration";

		// -----------------------------------------------
		[DtdSerializeField]
		[UniqueIdLinker(typeof(OnBoardingContainer))]
		private List<int> _orderedContainerIdList = new List<int>();

		// -----------------------------------------------
		public List<OnBoardingContainer> ConstructContainerOrderedList()
		{
			OnBoardingCatalog onBoardingCatalog = DatabaseManager.Instance.GetCatalog<OnBoardingCatalog>();

			List<OnBoardingContainer> containerList = new List<OnBoardingContainer>();

			// Ids resolve in their stored order, and ids whose lookup returns null are dropped.
			// For example, ids [3, 7, 9] with no entry for 7 give containers for 3 and 9 only,
			// still in that order.
			for (int i = 0; i < _orderedContainerIdList.Count; ++i)
			{
				OnBoardingContainer container = onBoardingCatalog.Data.GetDescription((UniqueId)_orderedContainerIdList[i]);

				if (container != null)
				{
					containerList.Add(container);
				}
			}

			return containerList;
		}
	}
}
