using System;
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.Game.OnBoarding;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.GCU3.Game.OnBoarding
{
	/// <summary>
	/// Context trigger based on the <see cref="PerformanceShopGameMode"/>.
	/// </summary>
	[MenuPath("Performance Shop/Sequence Changed")]
	public class PerformanceShopSequenceChangedContextTrigger : IGameModeContextTrigger
	{

		//-----------------------------------------------PRIVATE OR PROTECTED ENUM-----------------------------------------------

		#region Private or Protected Enum

		private enum PerformanceShopSequence
		{
			/// <summary>
			/// These values are powers of two, but the switch below tests them one at a time. A
			/// combined value matches no case and returns false.
			/// </summary>
			None = 0,
			BuildingPlacement = 1,
			BuildingSelected = 2,
			CarDrag = 4, 
			Edition = 8,
			EngineerDrag = 16,
			FloorEdition = 32,
			FreeRoam = 64,
			FurniturePlacement = 128,
			ThemeEdition = 256,
		}

		#endregion

		//-------------------------------------------------PUBLIC METHODS--------------------------------------------------

		#region Public Methods

		/// <summary>
		/// Evaluate the trigger condition.
		/// </summary>
		/// <returns>Return true if trigger condition has been met, false otherwise.</returns>
		public override bool EvaluateTriggerCondition()
		{
			// The base game mode check runs first, so the sequencer is read only in the
			// performance shop.
			return base.EvaluateTriggerCondition() && IsCorrectSequenceType();
		}

		/// <summary>
		/// Construct the equivalent runtime instance of this <see cref="PerformanceShopSequenceChangedContextTrigger"/>.
		/// </summary>
		/// <returns>Return constructed <see cref="IRuntimeContextTrigger"/> instance.</returns>
		public override IRuntimeContextTrigger ConstructRuntime()
		{
			return new PerformanceShopSequenceChangedRuntimeContextTrigger(this);
		}

		/// <summary>
		/// Check if a <see cref="IGameMode"/> is an applicable context for this trigger.
		/// </summary>
		/// <param name="gameMode"><see cref="IGameMode"/> instance that must be evaluated for correct game mode.</param>
		/// <returns>Return true if context is a valid game mode context, false otherwise.</returns>
		public override bool IsCorrectGameModeContext(IGameMode gameMode)
		{
			// No game mode context applicable
			if (gameMode == null)
			{
				return false;
			}

			// The shop state is not checked here, unlike the plain performance shop trigger, so
			// the trigger can apply while the shop is still loading.
			return (GameModeManager.Instance.CurrentGameMode as PerformanceShopGameMode) != null;
		}

		#endregion

		//--------------------------------------------PRIVATE OR PROTECTED METHODS------------------------------------------------

		#region Private or Protected Methods

		/// <summary>
		/// Check if current <see cref="PerformanceShopSequence"/> is correct.
		/// </summary>
		/// <returns>Return True if current <see cref="PerformanceShopSequence"/> is correct.</returns>
		private bool IsCorrectSequenceType()
		{
			// Each step guards against a missing manager, a missing mode or a different mode. Any
			// of these yields false instead of an exception.
			if(!GameModeManager.HasInstance)
			{
				return false;
			}

			if (GameModeManager.Instance.CurrentGameMode == null)
			{
				return false;
			}

			PerformanceShopGameMode performanceShopGameMode = GameModeManager.Instance.CurrentGameMode as PerformanceShopGameMode;

			if(performanceShopGameMode == null)
			{
				return false;
			}

			// The current sequence is cast to IPerformanceShopSequence without a check, so every
			// sequence in the shop sequencer must implement it.
			IPerformanceShopSequence currentPerformanceShopSequence = (IPerformanceShopSequence)performanceShopGameMode.Sequencer.CurrentSequence;

			// Each configured value is compared with the type of the sequence now running.
			switch (_performanceShopSequence)
			{
				case PerformanceShopSequence.BuildingPlacement:
				{
					return currentPerformanceShopSequence as BuildingPlacementSequence != null;
				}
				case PerformanceShopSequence.BuildingSelected:
				{
					return currentPerformanceShopSequence as BuildingSelectedSequence != null;
				}
				case PerformanceShopSequence.CarDrag:
				{
					return currentPerformanceShopSequence as CarDragSequence != null;
				}
				case PerformanceShopSequence.Edition:
				{
					return currentPerformanceShopSequence as EditionSequence != null;
				}
				case PerformanceShopSequence.EngineerDrag:
				{
					return currentPerformanceShopSequence as EngineerDragSequence != null;
				}
				case PerformanceShopSequence.FloorEdition:
				{
					return currentPerformanceShopSequence as FloorEditionSequence != null;
				}
				case PerformanceShopSequence.FreeRoam:
				{
					return currentPerformanceShopSequence as FreeRoamSequence != null;
				}
				case PerformanceShopSequence.FurniturePlacement:
				{
					return currentPerformanceShopSequence as FurniturePlacementSequence != null;
				}
				case PerformanceShopSequence.ThemeEdition:
				{
					return currentPerformanceShopSequence as ThemeEditionSequence != null;
				}
			}

			// None, and any value without a case, never matches.
			return false;
		}

		#endregion

		//----------------------------------------------PRIVATE OR PROTECTED ATTRIBUTES----------------------------------------------

		#region Private or Protected Attributes

		[DtdSerializeField]
		private PerformanceShopSequence _performanceShopSequence = default;

		#endregion
	}
}
