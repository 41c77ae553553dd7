/*
 * Shows the across-the-line menu at race end and keeps the state active until the menu reports
 * that its animation has finished. On entry it gathers the game mode, track country, and win and
 * give-up flags, and passes them with the module's parameters to the menu before showing it.
 */
using Drasario.Core.FiniteStateMachine;
using Drasario.Core.Game;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game;
using Drasario.GCU3.Race;
using Drasario.GCU3.Racing;
using Drasario.GCU3.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Drasario.GCU3.RaceMode
{
    public sealed class GCU3AcrossTheLineState
        : IGameModeFsmState
    {
        AcrossTheLineModule _acrossTheLineModule = null;
        IGCU3RaceMode _raceMode = null;

        public GCU3AcrossTheLineState(int stateId, IGCU3RaceMode racemode, int nextStateId = int.MinValue)
            : base(stateId, racemode, nextStateId)
        {
            // The module is looked up only once, here, so it must already be registered in the
            // race mode; if it is not, the field stays null and OnEnterState cannot use it.
            if (racemode.TryGetFirstModuleOfType(out AcrossTheLineModule module))
            {
                _acrossTheLineModule = module;
            }

            _raceMode = racemode;
        }

        public override void Delete()
        {
            _acrossTheLineModule = null;
            _raceMode = null;
            base.Delete();
        }

        public override void OnEnterState()
        {
            base.OnEnterState();

            AcrossTheLineMenu instance = _acrossTheLineModule.PrefabInstance;
            AcrossTheLineParameters parameters = _acrossTheLineModule.AcrossTheLineParameters;

            var race = _raceMode.RaceModeData.Race as GCU3Race;

            var racemode = race.RaceModeSetup.GameMode;
            var country = GCU3RaceModeHelpers.GetTrackCountry(race);
            var won = _raceMode.HasWinRaceMode();
            var gaveUp = _raceMode.HasGiveUp;

            instance.Init(racemode, parameters, won, gaveUp, country);
            instance.AnimationFinished += OnAnimationFinished;
            
            instance.Show();
        }

        /// <summary>
        /// Unsubscribes first so the handler runs once per entry, then ends the state, which in
        /// ClassicRaceMode leads on to the race-end UI.
        /// </summary>
        public void OnAnimationFinished()
        {
            _acrossTheLineModule.PrefabInstance.AnimationFinished -= OnAnimationFinished;
            base.RequestStateEnd();
            return;
        }

        public override void OnExitState()
        {
            // Unsubscribing again covers exits that happen before the animation ends; removing a
            // handler that is no longer attached does nothing.
            var instance = _acrossTheLineModule.PrefabInstance;
            instance.AnimationFinished -= OnAnimationFinished;
            instance.Hide();
            base.OnExitState();
        }
    }
}
