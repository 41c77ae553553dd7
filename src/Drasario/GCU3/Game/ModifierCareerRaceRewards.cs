/*
 * Passive modifier for end-of-race rewards in career or onboarding events. The caller passes a
 * (flag, currency id) tuple, and the bonus applies only when the flag is the end-race rewards flag
 * and the currency is listed. The current game mode must also be a GCU3 race mode whose post-race
 * handler gives a valid event id. Finally, story progression must report whether that event is
 * optional, and _onlyApplyOnOptionalEvent decides whether non-optional events qualify. Any failed
 * step returns 0.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Core.Game;
using Drasario.GCU3.Assets.GCU3.Runtime.Scripts.Game.Story;
using Drasario.GCU3.Racing;
using Drasario.GCU3.Save;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.GCU3.Game
{
    [UseVisualElements]
    public class ModifierCareerRaceRewards : IValueModifierPassive
    {
        /// <summary>
        /// This string has to match the flag that callers put in the tuple's first item.
        /// </summary>
        private const string END_RACE_REWARDS_PASSIVE_FLAG = "END_RACE_REWARDS_PASSIVE_FLAG";

        [DtdSerializeField]
        [Tooltip("If false : apply to all career's event. If true : apply on optional event only.")]
        private bool _onlyApplyOnOptionalEvent = true;

        [DtdSerializeField]
        [Tooltip("Currencies type affected by the modifier.")]
        [UniqueIdLinker(typeof(CurrencyType))]
        private List<UniqueId> _currenciesTypeAffected = new List<UniqueId>();

        public override int GetFlatModification(int currentValue, object optionalObject = null)
        {
            Tuple<string, UniqueId> modifierData = optionalObject as Tuple<string, UniqueId>;
            if (modifierData == null)
                return 0;

            if (modifierData.Item1 != END_RACE_REWARDS_PASSIVE_FLAG)
                return 0;

            if (!_currenciesTypeAffected.Contains(modifierData.Item2))
                return 0;

            IGCU3RaceMode gameMode = BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance
                .CurrentGameMode as IGCU3RaceMode;
            // Comparing as UnityEngine.Object uses Unity's equality operator, which also reports a
            // destroyed object as null.
            if ((UnityEngine.Object) gameMode == null)
                return 0;

            if (gameMode.RaceModeData is not GCU3RaceModeData raceData)
                return 0;
            
            var postRaceHandler = raceData.PostRaceHandler;
            if (postRaceHandler == null)
                return 0;

            // The id starts as Invalid and only career and onboarding handlers fill it in, so any
            // other handler type reaches the Invalid check below and returns 0.
            UniqueId eventId = UniqueId.Invalid;
            // A career or onboarding handler that cannot supply an event id also returns 0.
            if (postRaceHandler is CareerPostRaceHandler careerPostRaceHandler &&
                !careerPostRaceHandler.TryGetEventUid(out eventId))
                return 0;

            if (postRaceHandler is OnBoardingPostRaceHandler onBoardingPostRaceHandler &&
                !onBoardingPostRaceHandler.TryGetEventUid(out eventId))
                return 0;
            
            if (eventId == UniqueId.Invalid)
                return 0;

            // If story progression cannot tell whether the event is optional, the modifier does
            // not apply at all, even when _onlyApplyOnOptionalEvent is false.
            if (!GCU3StoryProgressionHelper.TryIsEventOptional(eventId, out bool isOptional))
                return 0;

            if (_onlyApplyOnOptionalEvent && !isOptional)
                return 0;

            return MakeFinalComputation(currentValue);
        }
    }
}
