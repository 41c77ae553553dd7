/*
 * Plays an upgrade cinematic placed on a building and lets the player skip it. Initialize sets the
 * building, copies its position and rotation, and assigns the playable asset. The cinematic start
 * and stop events then show and hide a skip menu, and a skip stops the animation.
 */
using Drasario.Core.Localization;
using Drasario.Core.UI;
using Drasario.GCU3.Cinematics;
using UnityEngine;
using UnityEngine.Events;
using Drasario.Core.Game;
using Drasario.GCU3.GameModes.Common;
using Drasario.GCU3.UI;
using UnityEngine.Scripting;
using Drasario.Common;
using Drasario.CoreUI;

namespace Drasario.GCU3.Game.PerformanceShop {
    public sealed class BuildingUpgradeAnimation : ITimelineCinematicBehaviour {
        private IBuilding _building;

        private SkippableCinematicMenu _skipMenu;

        /// <summary>
        /// [Preserve] keeps Unity code stripping from removing this method, which nothing in this
        /// class calls. It asks the building to load its graphics again.
        /// </summary>
        [Preserve]
        public void RefreshBuildingGraphics() {
            _building.AskLoadGraphics();
        }

        private void OnCinematicStart() {
            // The skip menu is looked up once from the current game mode's first
            // SkippableCinematicMenuModule and then reused.
            if (_skipMenu == null) {
                if (GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType(out SkippableCinematicMenuModule skipMenuModule)) {
                    _skipMenu = skipMenuModule.PrefabInstance;
                }
            }
            _skipMenu.Skipped += OnCinematicSkipped;
            _skipMenu.Show();
        }

        private void OnCinematicStop() {
            if (_skipMenu != null) {
                _skipMenu.Skipped -= OnCinematicSkipped;
                _skipMenu.Hide();
            }
        }

        private void OnCinematicSkipped() {
            StopAnimation();
        }

        protected override void Start() {
            base.Start();
            OnCinematicStarted += OnCinematicStart;
            OnCinematicStopped += OnCinematicStop;
        }

        protected override void OnDestroy() {
            OnCinematicStarted -= OnCinematicStart;
            OnCinematicStopped -= OnCinematicStop;
            _building = null;
            if (_skipMenu != null) {
                _skipMenu.Skipped -= OnCinematicSkipped;
                _skipMenu = null;
            }

            // Any waiter held for this object is freed, but only while a WaiterManager instance
            // exists.
            if (WaiterManager.HasInstance) {
                WaiterManager.Instance.FreeWaiter(this); // Just in case
            }

            base.OnDestroy();
        }

        public void Initialize(IBuilding building, UnityEngine.Playables.PlayableAsset playableAsset) {
            _building = building;
            transform.position = building.transform.position;
            transform.rotation = building.transform.rotation;
            PlayableDirector.playableAsset = playableAsset;
        }
    }
}
