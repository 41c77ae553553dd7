/*
 * Plays an addressable cinematics menu as an onboarding step under the priority manager. The first
 * action starts loading the prefab and requests priority. Once authorized,
 * PlaySequence1_WhenAuthorized stores a fresh completion source and advances, and its task stays
 * pending until Sequence3_End completes it. Off SteamOS, the middle steps cover the screen, await
 * the load, then show and play the menu, whose Finished event leads to the end step; on SteamOS
 * the end step follows authorization directly. Delete undoes whatever was set up: the completion
 * source, the fade request, the menu instance and the load handle.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Core.Catalogs;
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.CoreUI;
using Drasario.Game.OnBoarding;
using Drasario.GCU3.Game.PriorityManagement;
using Drasario.GCU3.Platforms;
using Drasario.GCU3.UI;
using UnityEngine;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.AddressableAssets;

namespace Drasario.GCU3.Game.OnBoarding
{
    public class PlayableCinematicsRuntimeSequence : IGenericRuntimeSequence<PlayableCinematicsSequence>
    {
        #region private members

        /// <summary>
        /// Set only when priority is granted; its task is what the priority callback returns.
        /// </summary>
        private TaskCompletionSource<bool> _priorityManagerTCS = null;
        /// <summary>
        /// Starts as a default handle; IsValid tells Delete whether a load was started and needs
        /// releasing.
        /// </summary>
        private AsyncOperationHandle<GameObject> _cinematicsMenuAsyncHandle;
        private CinematicsMenu _cinematicsMenuInstance = null;

        #endregion

        #region constructor

        public PlayableCinematicsRuntimeSequence(PlayableCinematicsSequence playableDirectorSequence)
            : base(playableDirectorSequence)
        {
            ;
        }

        #endregion

        #region IRuntimeSequence

        public override void Start()
        {
            base.Start();
            StartSequence();
        }

        public override void Delete()
        {
            // Completed first, so the priority task ends even if teardown comes before
            // Sequence3_End.
            _priorityManagerTCS?.TrySetResult(true);
            _priorityManagerTCS = null;
            // Checked so that Delete makes no fade call when no fade manager exists.
            if (GCU3FadeManager.HasInstance)
            {
                GCU3FadeManager.Instance.UnregisterFaderRequest(this, 0.5f);
            }
            if (_cinematicsMenuInstance != null)
            {
                GameObject.Destroy(_cinematicsMenuInstance.gameObject);
                _cinematicsMenuInstance = null;
            }
            if (_cinematicsMenuAsyncHandle.IsValid() == true)
            {
                _cinematicsMenuAsyncHandle.Release();
            }
            base.Delete();
        }

        #endregion

        #region protected methods

        protected override List<Action> ConstructSequence()
        {
            List<Action> retVal = new List<Action>();

            retVal.Add(Sequence0_WaitPermission);
            // For example, on SteamOS the list has two actions, WaitPermission then End; elsewhere
            // it has four, with the load and play steps in between.
            if (SteamOSHelper.IsAppRunningOnSteamOS() == false)
            {
                retVal.Add(Sequence1_WaitLoadCinematics);
                retVal.Add(Sequence2_PlayCinematics);
            }
            retVal.Add(Sequence3_End);
            return retVal;
        }

        private void Sequence0_WaitPermission()
        {
            PriorityRequest priorityRequest;

            // The load starts before permission is requested, so it can progress while the step
            // waits.
            _cinematicsMenuAsyncHandle = Addressables.LoadAssetAsync<GameObject>(this.Sequence.CinematicsMenuReference.RuntimeKey);
            // Fail-fast
            if (_cinematicsMenuAsyncHandle.IsValid() == false)
            {
                IDrasarioLogger.LogError<GCU3Tags.OnBoarding>($"Requested {nameof(PlayableCinematicsRuntimeSequence)} cannot be played, because addressable ({Sequence.CinematicsMenuReference}) is not valid!");
                SendFinishEvent();
                return;
            }

            GCU3PriorityManagerSettings priorityManagerSettings;
            if (BaseSceneSingleton<IGameManager, SingletonNotAutoCreatable>.Instance.GameSettingsContainer.TryGetSettings(out priorityManagerSettings) == false)
            {
                throw new System.Exception("Couldn't find priorityManagerSettings in the gameSettingsContainer.");
            }
            priorityRequest = new PriorityRequest(priorityManagerSettings.OnBoardingPriorityParameters, PlaySequence1_WhenAuthorized);
            PriorityManager.Instance.RequestTaskExecution(priorityRequest);
        }

        private Task PlaySequence1_WhenAuthorized(CancellationToken token)
        {
            // A new source is created per authorization; Sequence3_End reads it back from the
            // field.
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            _priorityManagerTCS = tcs;
            PlayNextAction();
            return tcs.Task;
        }

        /// <summary>
        /// Declared async void because the step list holds plain Actions; the method returns at its
        /// first await and advances later through PlayNextAction.
        /// </summary>
        private async void Sequence1_WaitLoadCinematics()
        {
            // Request MaskTransition cover the screen so they won't notice when PlayableUI spawn in GamePlay
            if (WaiterManager.HasInstance)
            {
                WaiterManager.Instance.RequestWaiter(this, SimpleWaiterDisplayMode.Invisible);
            }

            // The fader request is awaited before the load check, so the menu is never
            // instantiated before that request's task completes.
            await GCU3FadeManager.Instance.RegisterFaderRequest(this, 0.5f);

            // Wait for async load if not yet completed
            if (_cinematicsMenuAsyncHandle.IsDone == false)
            {
                await _cinematicsMenuAsyncHandle.Task;
            }

            PlayNextAction();
        }

        private void Sequence2_PlayCinematics()
        {
            if (WaiterManager.HasInstance)
            {
                WaiterManager.Instance.FreeWaiter(this);
            }

            GameObject cinematicsMenuGo = GameObject.Instantiate(_cinematicsMenuAsyncHandle.Result);
            _cinematicsMenuInstance = cinematicsMenuGo.GetComponentNoAlloc<CinematicsMenu>();
            if (_cinematicsMenuInstance == null)
            {
                throw new NullReferenceException($"{nameof(Sequence2_PlayCinematics)} wasn't able to instantiate a {nameof(CinematicsMenu)} from addressable {Sequence.CinematicsMenuReference}.");
            }

            // Skippable is set before Show and Play, and Finished is subscribed before Play, so
            // even an immediate finish still advances the sequence.
            _cinematicsMenuInstance.Skippable = Sequence.CanBeSkipped;
            _cinematicsMenuInstance.Show();
            _cinematicsMenuInstance.Finished += OnCinematicsMenuFinished;
            _cinematicsMenuInstance.Play();
        }

        private void Sequence3_End()
        {
            // Copied to a local before SendFinishEvent, so completing it below does not depend on
            // the field still being set afterwards.
            TaskCompletionSource<bool> tcs = _priorityManagerTCS;
            SendFinishEvent();
            tcs.TrySetResult(true);
            GCU3FadeManager.Instance.UnregisterFaderRequest(this, 0.5f);
        }

        /// <summary>
        /// Unsubscribes before advancing, so the end step runs only once per play.
        /// </summary>
        private void OnCinematicsMenuFinished()
        {
            _cinematicsMenuInstance.Finished -= OnCinematicsMenuFinished;
            PlayNextAction();
        }

        #endregion
    }
}
