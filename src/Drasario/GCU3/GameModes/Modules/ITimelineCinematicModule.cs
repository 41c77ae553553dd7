/*
 * Lets a game-mode module react to a timeline cinematic carried by a spawned prefab. Once the
 * prefab is loaded, the instance's started, paused and stopped events are routed to three abstract
 * handlers that each subclass implements. Those subscriptions are removed again when the module is
 * deleted.
 */
using Drasario.Core.Game;
using Drasario.GCU3.Cinematics;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Drasario.GCU3.GameModes.Modules
{
    public abstract class ITimelineCinematicModule<t_cinematicBehaviour> : IGameModePrefabSpawnerModule<t_cinematicBehaviour> where t_cinematicBehaviour : ITimelineCinematicBehaviour
    {
        protected abstract void OnCinematicStarted();

        protected abstract void OnCinematicPaused();

        protected abstract void OnCinematicStopped();

        protected ITimelineCinematicModule(IGameMode gameMode, AssetReference assetRef, bool preload) : base(gameMode, assetRef, preload)
        {
        }

        public override void Delete()
        {
            // Handlers are detached before base.Delete runs, and the null check skips this step
            // when no instance is held.
            if (PrefabInstance != null)
            {
                PrefabInstance.OnCinematicStarted -= OnCinematicStarted;
                PrefabInstance.OnCinematicStopped -= OnCinematicStopped;
                PrefabInstance.OnCinematicPaused -= OnCinematicPaused;
            }

            base.Delete();
        }

        protected override void OnPrefabLoaded(AsyncOperationHandle<GameObject> loadingOperationHandle, bool autoInstantiate)
        {
            base.OnPrefabLoaded(loadingOperationHandle, autoInstantiate);

            // Subscribing after the base call means PrefabInstance is read only once the base load
            // handling has finished.
            PrefabInstance.OnCinematicStarted += OnCinematicStarted;
            PrefabInstance.OnCinematicPaused += OnCinematicPaused;
            PrefabInstance.OnCinematicStopped += OnCinematicStopped;
        }
    }
}
