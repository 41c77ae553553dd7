/*
 * Plays a building-upgrade timeline cinematic on the base class's prefab instance, starting from
 * either an already loaded PlayableAsset or an addressable reference that is loaded first. Both
 * start overloads bail out with a warning while _isPlaying is true. The overridden started and
 * stopped hooks set and clear that flag. On stop, a UI confirmation sound is played when the FMOD
 * UI sound manager exists.
 */
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Playables;
using Drasario.Core;
using Drasario.Core.AddressablesHelpers;
using Drasario.Core.Audio;
using Drasario.Core.Audio.FMOD;
using Drasario.Core.Catalogs;
using Drasario.Core.Game;
using Drasario.GCU3.Game.PerformanceShop;

namespace Drasario.GCU3.GameModes.Modules
{
    public sealed class
        PerformanceShopBuildingUpgradeAnimationModule : ITimelineCinematicModule<BuildingUpgradeAnimation>
    {
        /// <summary>
        /// The only guard against a second start, set by OnCinematicStarted and cleared by
        /// OnCinematicStopped.
        /// </summary>
        private bool _isPlaying = false;

        /// <summary>
        /// The prefab reference from the settings asset is handed to the base constructor along
        /// with the preload flag.
        /// </summary>
        public PerformanceShopBuildingUpgradeAnimationModule(IGameMode gameMode,
            PerformanceShopBuildingUpgradeAnimationModuleSettings settings, bool preload) : base(gameMode,
            settings.CinematicGameObjectPrefab, preload)
        {
        }

        public void StartCinematic(IBuilding building, PlayableAsset playableAsset)
        {
            if (_isPlaying)
            {
                Drasario.Common.IDrasarioLogger.LogWarning<GCU3Tags.Vehicle>(
                    GetType().Name,
                    $"Could not start an already started animation. Building is {building}.");
                return;
            }

            // The instance receives the building and timeline before playback is requested on it.
            PrefabInstance.Initialize(building, playableAsset);
            PrefabInstance.PlayAnimation();
        }

        public async Task StartCinematic(IBuilding building, AddressableReference playableAssetReference)
        {
            if (_isPlaying)
            {
                Drasario.Common.IDrasarioLogger.LogWarning<GCU3Tags.Vehicle>(
                    GetType().Name,
                    $"Could not start an already started animation. Building is {building}.");
                return;
            }

            // The flag was checked before this await and is not checked again after loading
            // finishes.
            PlayableAsset timelinePlayableAsset = await GetPlayableAssetFromAddressableReference(playableAssetReference);

            PrefabInstance.Initialize(building, timelinePlayableAsset);
            PrefabInstance.PlayAnimation();
        }

        private async Task<PlayableAsset> GetPlayableAssetFromAddressableReference(AddressableReference timelineAsset)
        {
            // RuntimeKey is cast with 'as', so a key that is not a string reaches the loader as
            // null.
            var addressableLoader = new AddressableLoader<PlayableAsset>(timelineAsset.RuntimeKey as string);
            addressableLoader.TryLoadAsset();
            return await addressableLoader.LoadingHandle.Task;
        }

        protected override void OnCinematicStarted()
        {
            _isPlaying = true;
        }

        protected override void OnCinematicStopped()
        {
            _isPlaying = false;
            // HasInstance is checked first so that no sound call is made when the manager
            // singleton does not exist.
            if (UISoundManagerFMOD.HasInstance)
                UISoundManagerFMOD.Instance.PlayUIAction(UISoundAction.ActionValid);
        }

        /// <summary>
        /// Pausing leaves _isPlaying true, so a paused cinematic still blocks new starts.
        /// </summary>
        protected override void OnCinematicPaused()
        {
        }
    }
}
