/*
 * Loads the race's scenaric behaviour prefabs during pre-start, using one addressable loader and
 * one queued coroutine per reference. Each loaded prefab is instantiated at the origin, and the
 * IRaceScenaricBehaviour found on it is kept. Race events (start, restart, finish) and game mode
 * lifecycle calls (start, pause, resume, stop) are then passed on to every kept behaviour. The
 * race event subscriptions are made only when at least one reference exists. Delete removes the
 * behaviours and their objects, then the loaders, then the subscriptions.
 */
using System.Collections;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core.AddressablesHelpers;
using Drasario.Core.Catalogs;
using Drasario.Core.Game;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game.ScenaricBehaviours;
using Drasario.GCU3.Racing;
using Drasario.Racing.Game;
using UnityEngine;

namespace Drasario.GCU3.RaceMode
{
    using RaceMode = Drasario.Racing.Game.RaceMode;
    public sealed class ScenaricBehaviourRaceModeModule : IRaceModeModule
    {
        /// <summary>
        /// This is null when the game mode data is not a GCU3RaceModeData, and pre-start then finds
        /// nothing to load.
        /// </summary>
        private GCU3RaceModeData _raceModeData;
        /// <summary>
        /// Kept so that each loader can be disposed in Delete.
        /// </summary>
        private List<AddressableLoader<GameObject>> _loaders;
        /// <summary>
        /// Filled only by HandleScenaricLoadAsync, and only for prefabs that load and carry the
        /// component, so it may hold fewer entries than there are references.
        /// </summary>
        private List<IRaceScenaricBehaviour> _raceBehaviours;

        public ScenaricBehaviourRaceModeModule(IGameMode gameMode) : base(gameMode)
        {
            _raceModeData = gameMode.Data as GCU3RaceModeData;
        }

        public override void Delete()
        {
            if (_raceBehaviours != null)
            {
                foreach (IRaceScenaricBehaviour raceBehaviour in _raceBehaviours)
                {
                    raceBehaviour.Delete();
                    // The behaviour's own Delete runs first, then the instantiated prefab object
                    // is destroyed.
                    Object.Destroy(raceBehaviour.gameObject);
                }

                _raceBehaviours.Clear();
                _raceBehaviours = null;
            }

            if (_loaders != null)
            {
                foreach (AddressableLoader<GameObject> loader in _loaders)
                {
                    loader.Dispose();
                }

                _loaders.Clear();
                _loaders = null;
            }

            if (GameMode)
            {
                // Only a RaceMode had handlers attached. If no references existed, nothing was
                // attached, and removing a handler that is not attached does nothing.
                if (GameMode is RaceMode raceMode)
                {
                    raceMode.RaceStarted -= OnRaceStarted;
                    raceMode.RaceFinished -= OnRaceFinished;
                    raceMode.RestartRace -= OnRaceRestarted;
                }
            }

            base.Delete();
        }

        public override void OnGameModePreStart(ref QueuedAsyncOperations gameModeRequiredOperations)
        {
            base.OnGameModePreStart(ref gameModeRequiredOperations);

            // A null data object, a race that is not IGCU3Race, or a null list all give null, and
            // the method returns before anything is subscribed.
            IReadOnlyList<AddressableReference> scenaricBehaviours = ((_raceModeData?.Race) as IGCU3Race)?.GetScenaricBehaviours();
            if (scenaricBehaviours == null || scenaricBehaviours.Count <= 0)
            {
                return;
            }

            // The lists are created only when there is something to load, which is why every other
            // method checks them for null.
            _loaders = new();
            _raceBehaviours = new();

            if (scenaricBehaviours.Count > 0)
            {
                foreach (AddressableReference scenaricReference in scenaricBehaviours)
                {
                    AddressableLoader<GameObject> loader = new AddressableLoader<GameObject>(scenaricReference.RuntimeKey as string);                   
                    loader.TryLoadAsset();

                    // Calling an iterator method does not run its body. The load is awaited only
                    // when the queued operation drives the coroutine.
                    IAsyncOperation loadingOperation = new IAsyncOperation(HandleScenaricLoadAsync(loader), "Scenaric Behaviour");
                    _loaders.Add(loader);                    
                    gameModeRequiredOperations.AddOperation(loadingOperation);
                }
            }

            // The cast is not checked, so whenever references exist, the game mode must be a
            // RaceMode.
            RaceMode raceMode = GameMode as RaceMode;
            raceMode.RaceStarted += OnRaceStarted;
            raceMode.RaceFinished += OnRaceFinished;
            raceMode.RestartRace += OnRaceRestarted;
        }

        private void OnRaceStarted()
        {
            if (_raceBehaviours != null)
            {
                foreach (var raceBehaviour in _raceBehaviours)
                {
                    raceBehaviour.OnRaceStarted();
                }
            }
        }

        private void OnRaceRestarted()
        {
            if (_raceBehaviours != null)
            {
                foreach (var raceBehaviour in _raceBehaviours)
                {
                    raceBehaviour.OnRaceRestarted();
                }
            }
        }

        /// <summary>
        /// Both arguments are dropped, and the behaviours are notified without them.
        /// </summary>
        private void OnRaceFinished(bool skiped, float time)
        {
            if (_raceBehaviours != null)
            {
                foreach (var raceBehaviour in _raceBehaviours)
                {
                    raceBehaviour.OnRaceFinished();
                }
            }
        }

        private IEnumerator HandleScenaricLoadAsync(AddressableLoader<GameObject> loader)
        {
            // Waits for the load task to complete, whether it succeeds or fails, before reading
            // its status.
            yield return loader.LoadingHandle.Task.AsCoroutine();

            // A failed load is logged and adds nothing, so that reference simply has no behaviour.
            if (loader.LoadingHandle.Status == UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded)
            {
                // This may throw if the task is not fully ready.
                // However this is called once the task is completed so it should be safe
                GameObject result = loader.LoadingHandle.Result;

                if (result == null)
                {
                    IDrasarioLogger.LogError<GCU3Tags.RaceModes>("[HandleScenaricLoadAsync] Loaded prefab is null.", null);
                    yield break;
                }

                // Created at the origin with no parent, apart from the scene hierarchy of the
                // level.
                GameObject instance = Object.Instantiate(result, Vector3.zero, Quaternion.identity);
                IRaceScenaricBehaviour raceScenaricBehaviour = instance.GetComponent<IRaceScenaricBehaviour>();

                // If the component is missing, the object is destroyed so that no stray instance
                // remains outside the list that Delete cleans up.
                if (raceScenaricBehaviour != null)
                {
                    _raceBehaviours.Add(raceScenaricBehaviour);
                }
                else
                {
                    IDrasarioLogger.LogError<GCU3Tags.RaceModes>($"[HandleScenaricLoadAsync] Instantiated prefab does not have IRaceScenaricBehaviour. Prefab: {result.name}", null);
                    Object.Destroy(instance);
                }
            }
            else
            {
                IDrasarioLogger.LogError<GCU3Tags.RaceModes>($"[HandleScenaricLoadAsync] Failed to load scenaric behaviour prefab.", null);
            }
        }

        /// <summary>
        /// Only behaviours already in the list receive the call.
        /// </summary>
        public override void OnGameModeStart()
        {
            base.OnGameModeStart();

            if (_raceBehaviours != null)
            {
                foreach (IRaceScenaricBehaviour raceScenaricBehaviour in _raceBehaviours)
                {
                    raceScenaricBehaviour.OnGameModeStarted();
                }
            }
        }

        public override void OnGameModePaused()
        {
            base.OnGameModePaused();

            if (_raceBehaviours != null)
            {
                foreach (IRaceScenaricBehaviour raceScenaricBehaviour in _raceBehaviours)
                {
                    raceScenaricBehaviour.OnGameModePaused();
                }
            }
        }

        public override void OnGameModeResumed()
        {
            base.OnGameModeResumed();

            if (_raceBehaviours != null)
            {
                foreach (IRaceScenaricBehaviour raceScenaricBehaviour in _raceBehaviours)
                {
                    raceScenaricBehaviour.OnGameModeResumed();
                }
            }
        }

        public override void OnGameModeStop()
        {
            base.OnGameModeStop();

            if (_raceBehaviours != null)
            {
                foreach (IRaceScenaricBehaviour raceScenaricBehaviour in _raceBehaviours)
                {
                    raceScenaricBehaviour.OnGameModeStopped();
                }
            }
        }
    }
}
