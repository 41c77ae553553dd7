/*
 * Presents a scrollable list of race modes, passes a pressed entry to RaceModeSelected subscribers
 * and fires inspector-configured UnityEvents when an entry is previewed. Initialize must run
 * before the panel is used, because it hooks the panel's press and preview callbacks that
 * OnDestroy later removes. When the menu opens over an active race mode, Show sets the three race
 * volume types to zero, pauses car vibrations and turns on the blur panel. Hide restores the saved
 * audio option values and resumes vibrations under the same condition, and OnDestroy restores the
 * saved values again whenever a save strategy instance exists.
 */
using DG.Tweening;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.GCU3.Audio;
using Drasario.Core.FileSystem;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.GameModes;
using Drasario.GCU3.GameModes.Common;
using Drasario.GCU3.GameModes.Modules.RaceSelectionData;
using Drasario.GCU3.GameModes.Modules.ScrollableItemsData;
using Drasario.GCU3.Save;
using JetBrains.Annotations;
using MoreMountains.Feedbacks;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Timeline;
using UnityEngine.UI;
using I2.Loc;
using Drasario.Core.Graphics;
using FMODUnity;
using MoreMountains.Tools;
using Drasario.GCU3.Game;
using Drasario.GCU3.Game.Save;

namespace Drasario.GCU3.UI
{
    public sealed class RaceModeSelectionMenu : IEdgeBarsMenu<RaceModeSelectionMenuContext>, IFullScreenMenu,IMultiplayerMenu
    {

        #region Serialized Fields

        /// <summary>
        /// Must be assigned in the inspector, since Initialize and Show use it without a null
        /// check; only OnDestroy and GetFirstSelectable tolerate it being null.
        /// </summary>
        [SerializeField] private ScrollableItemsPanelsContainer _raceModeItemsPanel;
        /// <summary>
        /// Maps a race mode to the UnityEvent raised when that mode is previewed; an entry whose
        /// mode is None acts as the default, and the first matching entry wins.
        /// </summary>
        [SerializeField] private List<GameModeSelectionEvent> _gameModeSelectionEvents;
        /// <summary>
        /// Turned on only when the menu opens over an active race mode and turned off for any other
        /// active mode; left as it was when Show returns early.
        /// </summary>
        [SerializeField] private GameObject _blurPanel;

        #endregion

        #region Private Fields

        /// <summary>
        /// Backing delegate for RaceModeSelected, invoked by OnButtonPressed with the pressed
        /// entry's data.
        /// </summary>
        private Action<RaceModeSelectionDataElement> _raceModeSelectedEvent;

        #endregion

        #region Public Properties

        /// <summary>
        /// Fixed values: this menu is single-player and answers to player 0.
        /// </summary>
        public bool IsMultiplayer => false;
        public int ResponsiblePlayerId => 0;

        #endregion

        #region Public Methods

        /// <summary>
        /// Adding first removes the same delegate, so subscribing a handler twice still leaves one
        /// subscription; two adds of H followed by one press call H once, and a single remove
        /// detaches it fully.
        /// </summary>
        public event Action<RaceModeSelectionDataElement> RaceModeSelected
        {
            add
            {
                _raceModeSelectedEvent -= value;
                _raceModeSelectedEvent += value;
            }

            remove { _raceModeSelectedEvent -= value; }
        }

        #endregion

        #region Base Class Implementation

        protected override void OnDestroy()
        {
            // Clears every subscriber so this menu invokes none of them after teardown.
            _raceModeSelectedEvent = null;

            // The serialized panel may be unassigned, so unsubscribing is guarded.
            if (_raceModeItemsPanel != null)
            {
                _raceModeItemsPanel.ButtonPressed -= OnButtonPressed;
                _raceModeItemsPanel.ButtonPreviewed -= OnButtonPreviewed;
             }

            // Puts the three race volume types back to the values stored in the audio options, so
            // the zeros set by Show do not persist if the menu is destroyed while shown; skipped
            // when no save strategy instance exists.
            if (GCU3SaveStrategy.HasInstance)
            {
                GCU3AudioSaveData audioSaveData = GCU3SaveStrategy.Instance.GetModule<GCU3OptionsSaveModule>().OptionsSaveData.AudioSaveData;

                GCU3AudioDefines.VolumeType volumeType = GCU3AudioDefines.VolumeType.RaceMusic;
                float value = audioSaveData.RaceMusicVolume;
                GCU3AudioDefines.TryApplyVolume(volumeType, value);

                volumeType = GCU3AudioDefines.VolumeType.RaceSound3D;
                value = audioSaveData.RaceSoundVolume3D;
                GCU3AudioDefines.TryApplyVolume(volumeType, value);

                volumeType = GCU3AudioDefines.VolumeType.RaceSoundUI;
                value = audioSaveData.RaceSoundVolumeUI;
                GCU3AudioDefines.TryApplyVolume(volumeType, value);
            }

            base.OnDestroy();
        }

        /// <summary>
        /// Meant to run once per instance: each call adds the panel handlers again with +=, and a
        /// second call would make every press and preview fire twice.
        /// </summary>
        public void Initialize(in ScrollableItemsData data)
        {
            _raceModeItemsPanel.ButtonPressed += OnButtonPressed;
            _raceModeItemsPanel.ButtonPreviewed += OnButtonPreviewed;

            _raceModeItemsPanel.InitializeFromData(in data);
        }

        public override void Show()
        {
            base.Show();

            //We want to show without changing game state.
            if(GameModeManager.HasInstance == false)
            {
                return;
            }

            IGameMode currentGameMode = GameModeManager.Instance.CurrentGameMode;

            //If GameMode does not exist or has not yet been started
            //This is useful when this menu needed to be initialized before the game mode has started to initialize some element right away.
            if (currentGameMode == null || currentGameMode.CurrentState != IGameMode.State.Active)
            {
                return;
            }

            // Only race modes get the zero volumes, paused vibrations and blur; any other active
            // mode just hides the blur panel.
            if (currentGameMode is IGCU3RaceMode)
            {
                // Each of the three race volume types is set to 0.0 while the saved option values
                // stay unchanged, which is what Hide and OnDestroy read to restore them.
                GCU3AudioDefines.VolumeType volumeType = GCU3AudioDefines.VolumeType.RaceMusic;
                float value = 0.0f;
                GCU3AudioDefines.TryApplyVolume(volumeType, value);

                volumeType = GCU3AudioDefines.VolumeType.RaceSound3D;
                value = 0.0f;
                GCU3AudioDefines.TryApplyVolume(volumeType, value);

                volumeType = GCU3AudioDefines.VolumeType.RaceSoundUI;
                value = 0.0f;
                GCU3AudioDefines.TryApplyVolume(volumeType, value);
                
                //Stop vibration
                if(currentGameMode.TryGetFirstModuleOfType(out GCU3CarVibrationGameModeModule gCU3CarVibrationGameModeModule))
                {
                    gCU3CarVibrationGameModeModule.PauseVibrationsForAllPlayers();
                }
                
                _blurPanel.SetActive(true);
            }
            else
            {
                _blurPanel.SetActive(false);
            }

            // Reached only when a game mode is active, so the early returns above skip resetting
            // the first selectable.
            _raceModeItemsPanel.SetFirstSelectable();
        }

        public override void Hide()
        {
            if (GameModeManager.HasInstance) //Instance might not exist if disabled manually by game mode.
            {
                IGameMode currentGameMode = GameModeManager.Instance.CurrentGameMode;

                if (currentGameMode != null) //Can be null while destroying because GameModeManager might be destroyed before.
                {
                    // Mirrors the condition under which Show applied zero volumes: a race mode
                    // that is still in the Active state.
                    if (currentGameMode is IGCU3RaceMode gCU3RaceGameMode && currentGameMode.CurrentState == IGameMode.State.Active)
                    {
                        //Enable SFX bus to prevent silence when going back to main menu from race mode
                        GCU3AudioSaveData audioSaveData = GCU3SaveStrategy.Instance.GetModule<GCU3OptionsSaveModule>().OptionsSaveData.AudioSaveData;

                        GCU3AudioDefines.VolumeType volumeType = GCU3AudioDefines.VolumeType.RaceMusic;
                        float value = audioSaveData.RaceMusicVolume;
                        GCU3AudioDefines.TryApplyVolume(volumeType, value);

                        volumeType = GCU3AudioDefines.VolumeType.RaceSound3D;
                        value = audioSaveData.RaceSoundVolume3D;
                        GCU3AudioDefines.TryApplyVolume(volumeType, value);

                        volumeType = GCU3AudioDefines.VolumeType.RaceSoundUI;
                        value = audioSaveData.RaceSoundVolumeUI;
                        GCU3AudioDefines.TryApplyVolume(volumeType, value);

                        //Resume vibration
                        if (currentGameMode.TryGetFirstModuleOfType(out GCU3CarVibrationGameModeModule gCU3CarVibrationGameModeModule))
                        {
                            gCU3CarVibrationGameModeModule.ResumeVibrationsForAllPlayers();
                        }
                    }
                } 
            }

            base.Hide();
        }
        
        /// <summary>
        /// Prefers the panel's first selectable button and falls back to the base result when the
        /// panel is missing or has none.
        /// </summary>
        public override GameObject GetFirstSelectable()
        {
            if (_raceModeItemsPanel != null)
            {
                Selectable firstSelectable = _raceModeItemsPanel.GetFirstSelectable();

                if (firstSelectable != null)
                {
                    return firstSelectable.gameObject;
                }
            }

            return base.GetFirstSelectable();
        }
        
        #endregion

        #region Private Methods

        /// <summary>
        /// Ignores buttons whose data is not a race mode entry; otherwise forwards that entry to
        /// any RaceModeSelected subscribers.
        /// </summary>
        private void OnButtonPressed(ItemButton itemButton)
        {
            if(itemButton.ItemButtonData is not RaceModeSelectionDataElement selectionDataElement)
            {
                return;
            }

            _raceModeSelectedEvent?.Invoke(selectionDataElement);
        }

        private void OnButtonPreviewed(ItemButton itemButton)
        {
            if(itemButton.ItemButtonData is not RaceModeSelectionDataElement selectionDataElement)
            {
                return;
            }

            UnityEngine.Events.UnityEvent defaultSelectionEvent = null;

            // Scans in list order: a match on the previewed mode invokes its event and stops,
            // while each None entry overwrites the default, so the last None entry is the one
            // kept. With entries [A, None, B], previewing B records None, then invokes B;
            // previewing an unlisted mode invokes the None event.
            foreach (GameModeSelectionEvent gameModeSelectionEvent in _gameModeSelectionEvents)
            {
                if (selectionDataElement.RaceMode == gameModeSelectionEvent.SpecificGameMode)
                {
                    gameModeSelectionEvent.GamemodeSelectedEvent.Invoke();
                    return;
                }
                else if(gameModeSelectionEvent.SpecificGameMode == ProjectSpecificGameMode.None)
                {
                    defaultSelectionEvent = gameModeSelectionEvent.GamemodeSelectedEvent;
                }
            }

            // Runs only when no entry matched; if the list has no None entry, nothing is invoked.
            defaultSelectionEvent?.Invoke();
        }

        #endregion

        #region Nested Types

        /// <summary>
        /// Inspector-editable pair of a race mode and the UnityEvent raised when that mode is
        /// previewed.
        /// </summary>
        [Serializable]
        private struct GameModeSelectionEvent
        {
            [SerializeField] public ProjectSpecificGameMode SpecificGameMode;
            [SerializeField] public UnityEngine.Events.UnityEvent GamemodeSelectedEvent;
        }

        #endregion
    }
}
