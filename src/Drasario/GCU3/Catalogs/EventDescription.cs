/*
 * Describes one story event: its race context, vehicle requirements, progress condition, extra
 * info entries, participant vehicles and rewards. Each reward query follows the same steps. It
 * copies _rewards and lets GCU3RewardHelper.EnsureRewardCapNotExceeded adjust the copy by ref for
 * this event id. It then reads slots from the copy only, so the serialized rewards are never
 * replaced. GetEventRewards applies the same selection rules as GetEventBaseRewards and
 * GetEventSpecialRewards together, in one list. Null reward slots are dropped by
 * AddListRewardIfNotNull.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Localization;
using Drasario.Serialization;
using System;
using System.Collections.Generic;
using UnityEngine;
using Drasario.GCU3.Game;
using Drasario.GCU3.Assets.GCU3.Runtime.Scripts.Game.Story;

namespace Drasario.GCU3.Catalogs
{
	public class EventDescription : IUnique
	{
		[DtdSerializeField]
		[UniqueIdLinker(typeof(RaceDescription))]
		[Obsolete]
		UniqueId						 _race = UniqueId.Invalid;
		[DtdSerializeField]
		[Tooltip("Vehicle conditions to pariticipate in this event.")]
		[OptionalModuleAttribute]
		IVehicleFilter					 _vehicleRequirements;
        [DtdSerializeField]
		[Tooltip("Special condition to progress in the story even if the race mode isn't won.")]
		[OptionalModuleAttribute]
		IEventProgressCondition			 _eventProgressCondition;
		[DtdSerializeField]
		[Tooltip("Extra information of the event like radio.")]
		List<IEventExtraInfo>			 _extraInfo = new List<IEventExtraInfo>();
		[DtdSerializeField]
		[Tooltip("All the rewards given in an event.")]
		[FoldoutModule]
		CatalogEventRewards				 _rewards = new CatalogEventRewards();
		[DtdSerializeField]
		[HideInInspector]
		UniqueId						 _uniqueId = UniqueId.NeedsRegistration;
		[DtdSerializeField]
		[Tooltip("Name of the event for editor and debug only.")]
		string							 _editionName = string.Empty;
		[DtdSerializeField]
		[Tooltip("Linked race in the RacesCatalog.")]
		[FoldoutModule]
		GCU3RaceContext					 _raceContext = new GCU3RaceContext();
		[DtdSerializeField]
		[Tooltip("Lists of vehicles from the CharacterCatalog that will be competing in the event. If there isn't enough to complete the number of participants of a race, the rest will be taken from then random pool of the chapter.")]
		[ListFoldoutModule(ListFoldoutModuleAttribute.FoldoutBehaviour.FoldoutOnList)]
		List<CharacterWithVehicle>		 _racingVehicles = new List<CharacterWithVehicle>();

        //////////////////////////////
        
        public UniqueId									UniqueId => _uniqueId;
		public string									EditionName => _editionName;
		/// <summary>
		/// The display name comes from the race context's SpecificName, not from a field of this
		/// class.
		/// </summary>
		public LocalizedString							LocalizedName => _raceContext.SpecificName;
		public GCU3RaceContext							RaceContext => _raceContext;
		public IReadOnlyList<CharacterWithVehicle>		RacingVehicles => _racingVehicles;
		public IVehicleFilter							VehicleRequirements => _vehicleRequirements;
		public IEventProgressCondition					EventProgressCondition => _eventProgressCondition;

		//------------------------------

		public IReadOnlyList<IEventExtraInfo>			ExtraInfo => _extraInfo;
		
		//------------------------------

		public CatalogEventRewards Rewards => _rewards;

		//////////////////////////////

		public bool TryGetFirstExtraInfo<t_extraInfo>(out t_extraInfo extraInfo) where t_extraInfo : class, IEventExtraInfo
		{
			// Returns the first entry of type t_extraInfo in list order and skips nulls. For
			// example, for [null, RadioPreferencesEventExtraInfo, RaceObjectiveEventExtraInfo] and
			// t_extraInfo RaceObjectiveEventExtraInfo, the third entry is returned.
			foreach (var info in _extraInfo)
			{
				if(info == null)
				{
					continue;
				}

				if(info is t_extraInfo castedInfo)
				{
                    extraInfo = castedInfo;
					return true;
                }
			}

			// The class constraint makes default null, so a miss gives null with false.
			extraInfo = default;
			return false;
		}

		public ListReward GetEventBaseRewards( int racePosition
											 , bool hasReachedObjective)
		{
			// Working on a copy lets the cap helper swap slots by ref without changing _rewards
			// for later calls.
			CatalogEventRewards catalogEventRewards = new CatalogEventRewards(_rewards);
			GCU3RewardHelper.EnsureRewardCapNotExceeded(in _uniqueId, ref catalogEventRewards);

			ListReward listReward = new ListReward();
			// Positions 1 to 3 get their podium reward. Every other value gets the participation
			// reward, including 0 or a negative number; for example, position 5 gives
			// ParticipationReward.
			switch(racePosition)
			{
				case 1:
					{
						AddListRewardIfNotNull(listReward, catalogEventRewards.FirstPositionReward);
					}
					break;
				case 2:
					{
						AddListRewardIfNotNull(listReward, catalogEventRewards.SecondPositionReward);
					}
					break;
				case 3:
					{
						AddListRewardIfNotNull(listReward, catalogEventRewards.ThirdPositionReward);
                    }
					break;
				default:
					{
						AddListRewardIfNotNull(listReward, catalogEventRewards.ParticipationReward);
                    }
					break;
			}

			// The objective reward is added on top of the position reward, whatever the placing.
			if(hasReachedObjective)
			{
                AddListRewardIfNotNull(listReward, catalogEventRewards.ObjectiveCompletionReward);
			}

			return listReward;
		}

		public ListReward GetEventSpecialRewards( bool hasReachedObjective
											   , bool isFirstTimeReachingObjective)
		{
            CatalogEventRewards catalogEventRewards = new CatalogEventRewards(_rewards);
            GCU3RewardHelper.EnsureRewardCapNotExceeded(in _uniqueId, ref catalogEventRewards);

            ListReward listReward = new ListReward();
			// Both flags must be true. The non-short-circuit & gives the same result as && for two
			// plain bools.
			if(hasReachedObjective
				& isFirstTimeReachingObjective)
			{
				AddListRewardIfNotNull(listReward, catalogEventRewards.FirstTimeCompletionReward);
            }

			return listReward;
		}

		//------------------------------

		public ListReward GetEventRewards(	int racePosition
										  , bool hasReachedObjective
										  , bool isFirstTimeReachingObjective)
		{
            CatalogEventRewards catalogEventRewards = new CatalogEventRewards(_rewards);
            GCU3RewardHelper.EnsureRewardCapNotExceeded(in _uniqueId, ref catalogEventRewards);

            ListReward listReward = new ListReward();
			switch(racePosition)
			{
				case 1:
					{
						AddListRewardIfNotNull(listReward, catalogEventRewards.FirstPositionReward);
					}
					break;
				case 2:
					{
						AddListRewardIfNotNull(listReward, catalogEventRewards.SecondPositionReward);
					}
					break;
				case 3:
					{
						AddListRewardIfNotNull(listReward, catalogEventRewards.ThirdPositionReward);
                    }
					break;
				default:
					{
						AddListRewardIfNotNull(listReward, catalogEventRewards.ParticipationReward);
                    }
					break;
			}
			// The first-time reward is nested inside the objective check, so it needs both flags.
			// For example, position 1 with both flags gives first position, objective and
			// first-time rewards, in that order.
			if(hasReachedObjective)
			{
				AddListRewardIfNotNull(listReward, catalogEventRewards.ObjectiveCompletionReward);

                if (isFirstTimeReachingObjective)
				{
                    AddListRewardIfNotNull(listReward, catalogEventRewards.FirstTimeCompletionReward);
                }
			}

			return listReward;
		}

		//------------------------------

		private void AddListRewardIfNotNull(ListReward listReward, IReward reward)
		{
			// Empty reward slots are allowed, so this check lets a caller get an empty ListReward
			// instead of null entries.
			if(reward == null)
			{
				return;
			}

			listReward.Rewards.Add(reward);
        }

		//------------------------------

		public override string ToString()
		{
			// Prefers the localized race name. It falls back to EditionName, or to an empty
			// string, when there is no LocalizedString or its text is empty.
			return LocalizedName is null || LocalizedName.Text.Length == 0 ? EditionName ?? "" : LocalizedName.Text ?? "";
		}
	}
}
