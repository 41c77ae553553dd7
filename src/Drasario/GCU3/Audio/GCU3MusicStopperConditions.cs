/*
 * Conditions checked by GCU3MusicDelayedStopper when its delay ends. Each returns whether the stop
 * may go ahead, and a single false cancels it.
 */
using System;
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.GCU3.UI;
using UnityEngine;

namespace Drasario.GCU3.Audio
{
    [Serializable]
    public sealed class SameMusicCondition : IMusicStopperCondition
    {
        bool IMusicStopperCondition.IsValid(GCU3MusicDelayedStopper.StoppingMusicData musicData)
        { 
            // True only if the layer still plays the GUID recorded when the delay began, so a
            // track swapped in during the delay is not stopped.
            return GCU3MusicManager.Instance.GetLayerMusicGUID(musicData.LayerToStop) == musicData.MusicGUID;
        }
    }

    [Serializable]
    public sealed class LoadingScreenCondition : IMusicStopperCondition
    {
        [field: SerializeField]
        private bool _isLoading = true;

        bool IMusicStopperCondition.IsValid(GCU3MusicDelayedStopper.StoppingMusicData musicData)
        { 
            // A missing GameModeManager counts as not loading. _isLoading chooses whether the stop
            // requires loading to be in progress or not.
            bool gameModeManagerLoading = GameModeManager.TryGetInstance?.CurrentlyLoadingGameModeRuntimeData != null;
            return gameModeManagerLoading == _isLoading;
        }
    }

    [Serializable]
    public sealed class IsNotTopLayerCondition : IMusicStopperCondition
    {
        [Tooltip("Condition is valid only when top layer is NOT this one")]
        [SerializeField, Range(byte.MinValue, byte.MaxValue)] 
        private byte _topLayer;
        
        bool IMusicStopperCondition.IsValid(GCU3MusicDelayedStopper.StoppingMusicData musicData)
        {
            // Compares against the manager's current top layer; the music data is not used.
            return GCU3MusicManager.Instance.TopLayer != _topLayer;
        }
    }

    [Serializable]
    public sealed class FullscreenDialogCondition : IMusicStopperCondition
    {
        [field: SerializeField]
        private bool _isFullScreenDialog = true;

        bool IMusicStopperCondition.IsValid(GCU3MusicDelayedStopper.StoppingMusicData musicData)
        { 
            // _isFullScreenDialog chooses whether the last menu context must or must not be a
            // FullscreenDialogueMenuContext.
            bool isFullscreenDialog = MenuContextManager.Instance.GetLastContext() is FullscreenDialogueMenuContext;
            return isFullscreenDialog == _isFullScreenDialog;
        }
    } 
}
