/*
 * Static helpers that open or close the current game mode's options menu and pair it with pausing.
 * They also block racer inputs and start the pause audio snapshot. EnableOptionMenuPauseMode and
 * DisableOptionMenuPauseMode are meant to be called as a pair with the same caller object and
 * flags. The caller is the key for the paused-callers set, for the input preventers and for the
 * audio snapshot. TryDisplayOptionsMenu shows the menu, or steps back through the menu context
 * stack until the options context is on top and then hides it.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Audio.FMOD;
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.GCU3.Audio;
using Drasario.GCU3.Game;
using Drasario.GCU3.GameModes.Common;
using Drasario.GCU3.UI;
using Drasario.Racing.Game;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    public static class OptionsMenuHelper
    {
        // Callers whose EnableOptionMenuPauseMode call actually paused the game.
        private static readonly HashSet<object> s_pausingCallers = new HashSet<object>();
        /// <summary>
        /// Returns false, after logging, when there is no game mode manager, no current game mode,
        /// no OptionsMenusContainerModule or no menu instance. Showing always goes ahead. Hiding
        /// needs a context of the menu's type to be known to the MenuContextManager.
        /// </summary>
        public static bool TryDisplayOptionsMenu(in bool enable)
        {
            if (!BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.HasInstance || BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode == null || !BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode.TryGetFirstModuleOfType<OptionsMenusContainerModule>(out var optionsMenusModule))
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>("Can't find OptionsMenuModule");
                return false;
            }
                
            optionsMenusModule.GetFirstLevelMenuAndContextType(out var optionsMenu, out var optionsMenuType);
            
            if (optionsMenu == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>("OptionsMenu or OptionsPauseMenu Prefab is null");
                return false;
            }
                
            if (!enable)
            {
                // When no context of the options menu's type is reported, there is nothing to
                // close, so this returns false without logging.
                if (!BaseSceneSingleton<MenuContextManager, SingletonNotAutoCreatable>.Instance.ContainType(optionsMenuType, false))
                {
                    return false;
                }
            }

            if (enable)
            {
                optionsMenu.Show();
            }
            else
            {
                var lastContext = BaseSceneSingleton<MenuContextManager, SingletonNotAutoCreatable>.Instance.GetLastContext();

                if (lastContext == null)
                {
                    return false;
                }

                if (lastContext != null && optionsMenuType.IsAssignableFrom(lastContext.GetType()))
                {
                    optionsMenu.Hide();
                }
                else
                {
                    // Backs out of contexts opened on top of the options menu one at a time. For
                    // example, with Game, Options and Confirm stacked, one Back leaves Options
                    // last, and the menu is then hidden. The loop also stops at the first context.
                    while (lastContext != null && !optionsMenuType.IsAssignableFrom(lastContext.GetType()) && !BaseSceneSingleton<MenuContextManager, SingletonNotAutoCreatable>.Instance.IsFirstContext(lastContext))
                    {
                        BaseSceneSingleton<MenuContextManager, SingletonNotAutoCreatable>.Instance.Back();
                        lastContext = BaseSceneSingleton<MenuContextManager, SingletonNotAutoCreatable>.Instance.GetLastContext();
                    }
                
                    // Catches the case where the loop stopped at the first context without
                    // reaching an options context.
                    if (!optionsMenuType.IsAssignableFrom(lastContext.GetType()))
                    {
                        IDrasarioLogger.LogError<GCU3Tags.UI>("Not in " + optionsMenuType + " after fallback");

                        return false;
                    }
                        
                    optionsMenu.Hide();
                }
            }

            return true;
        }
        
        /// <summary>
        /// Pauses only when asked to, when the game mode is pausable and when a PauseManager exists
        /// and is not already paused. Only then is the caller recorded and all racer inputs blocked
        /// under its key, so a caller that found the game already paused will not resume it later.
        /// The sound filter is handled separately from the pause.
        /// </summary>
        public static void EnableOptionMenuPauseMode(in object fonctionCaller, in bool pauseGameAtShow, in bool useSoundFilter)
        {
            if (pauseGameAtShow && BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.HasInstance && BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode != null &&
                BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode.IsPausable)
            {
                if (TrueSingleton<PauseManager>.HasInstance && !TrueSingleton<PauseManager>.Instance.IsPaused)
                {
                    TrueSingleton<PauseManager>.Instance.PauseGame(false);
                    s_pausingCallers.Add(fonctionCaller);
                    
                    // The racers module exists only in a RaceMode; elsewhere the null-conditional
                    // call skips input blocking.
                    var racersManagementModule = TryGetRacersManagementModule();
                    ((IRacersManagementModule)racersManagementModule)?.AddPreventerToAllInputsForAllRacers(fonctionCaller, IRacersManagementModule.PreventerApplier.All);
                }
            }

            if (useSoundFilter)
            {
                GCU3AudioManager.Instance.TryStartPauseSnapshot(fonctionCaller);
            }
        }

        /// <summary>
        /// The caller and flags must match the Enable call. Because HashSet.Remove returns false
        /// for a caller that was never recorded, a repeated Hide does not resume a pause started by
        /// someone else.
        /// </summary>
        public static void DisableOptionMenuPauseMode(in object fonctionCaller, in bool pauseGameAtShow, in bool useSoundFilter)
        {
            if (pauseGameAtShow && BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.HasInstance && BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode != null &&
                BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode.IsPausable)
            {
                // Acts only if this caller started the pause: resumes if the game is still paused,
                // and then lifts the preventers this caller added.
                if (s_pausingCallers.Remove(fonctionCaller))
                {
                    if (TrueSingleton<PauseManager>.HasInstance && TrueSingleton<PauseManager>.Instance.IsPaused)
                    {
                        TrueSingleton<PauseManager>.Instance.ResumeGame();
                    }
                    
                    var racersManagementModule = TryGetRacersManagementModule();
                    ((IRacersManagementModule)racersManagementModule)?.RemovePreventerToAllInputsForAllRacers(fonctionCaller, IRacersManagementModule.PreventerApplier.All);
                }
            }

            // The snapshot is stopped only while the AudioManagerFMOD singleton exists.
            if (useSoundFilter && BaseSceneSingleton<AudioManagerFMOD, SingletonNotAutoCreatable>.HasInstance)
            {
                GCU3AudioManager.Instance.TryStopPauseSnapshot(fonctionCaller);
            }
        }
        
        /// <summary>
        /// Returns null when there is no game mode manager or the current mode is not a RaceMode;
        /// otherwise it returns whatever the module lookup wrote to its out parameter.
        /// </summary>
        private static RacersManagementModule TryGetRacersManagementModule()
        {
            if (!BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.HasInstance)
            {
                return null;
            }

            var raceMode = BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode as Drasario.Racing.Game.RaceMode;

            if (raceMode == null)
            {
                return null;
            }

            ((IGameMode)raceMode).TryGetFirstModuleOfType<RacersManagementModule>(out var racersManagementModule);

            return racersManagementModule;
        }
    }
}
