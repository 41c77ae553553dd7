/*
 * Plays a dialogue script scene by scene and sentence by sentence. Display resets the indices,
 * creates an assets loader and a cancellation source, then runs DisplayWithTransitions for the
 * first screen. Each later screen comes from TryAdvance, which moves the indices through
 * ComputeNextScreen and runs the same sequence. Skip, a new Display call or OnDestroy cancels the
 * shared token so any running sequence stops at its next checkpoint. EndDialogue clears the stage
 * and displayers, drops the token and loader, and raises the finished event. The help bar shows
 * the skip element only while the current script can be skipped.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Drasario.Core;
using Drasario.Core.Audio;
using Drasario.Core.Audio.FMOD;
using Drasario.Core.AddressablesHelpers;
using Drasario.Core.UI;
using Drasario.GCU3.UI.FullscreenDialogue;
using Drasario.Serialization;
using Drasario.GCU3.Catalogs;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Assertions;
using Drasario.CoreUI;
using UnityEngine.Events;
using Drasario.Common;
using UnityEngine.EventSystems;

namespace Drasario.GCU3.UI
{
    public sealed class FullscreenDialogueMenu : IRefreshableEdgeBarsMenu<FullscreenDialogueMenuContext>
    {
        /// <summary>
        /// Outcome of TryAdvance; CannotAdvance means input arrived before the current screen
        /// finished, and SkipAsked means the display was cancelled while running.
        /// </summary>
        public enum ScreenTransition
        {
            Next_Sentence,
            Next_Scene,
            Finished,
            CannotAdvance,
            SkipAsked
        }

        /// <summary>
        /// Help bar entry that GetHelpBarElementUniqueIds adds or removes to match CanBeSkipped.
        /// </summary>
        [SerializeField, UniqueIdLinker(typeof(HelpBarElement))]
        private UniqueId _skipHelpBarElement = UniqueId.Invalid;

        [SerializeField]
        private FullScreenDialogueTransitionsHandler _transitionsHandler = new();
        [SerializeField]
        private ScriptSceneDisplayer _sceneDisplayer = default!;
        [SerializeField]
        private ScriptSentenceDisplayer _sentenceDisplayer = default!;
        [SerializeField]
        private UnityEvent _onNextDialogueEvent = default!;
        [SerializeField]
        private UnityEvent _dialogueFinishedEvent = default!;


        private IReadOnlyList<FullScreenDialogueScriptScene>? _displayedScriptScenes = null;
        private FullScreenDialogueAssetsLoader? _displayedAssetsLoader = null;

        private int _currentSceneIndex = 0;
        private int _currentSentenceIndex = 0;
        private bool _canAdvanceDialogue = false;
        private bool _canBeSkipped = false;

        /// <summary>
        /// One source per played script; it is non-null from Display until EndDialogue, so it also
        /// marks a script as playing.
        /// </summary>
        private CancellationTokenSource? _currentDisplayCTS = null;

        public bool IsScriptBeingPlayed => _currentDisplayCTS is not null;
        public bool CanAdvanceDialogue => _canAdvanceDialogue; //Used to prevent several advancing with one pressing
        public bool CanBeSkipped
        {
            get => _canBeSkipped;
            // The help bar is refreshed only when the value actually changes, so setting the same
            // value twice causes no refresh.
            private set
            {
                if (_canBeSkipped != value)
                {
                    _canBeSkipped = value;
                    RequestHelpBarRefresh();
                }
            }
        }

        /// <summary>
        /// Returns the base list untouched when it already agrees with the skip state; otherwise a
        /// copy is made so the base list is never changed. For example, skippable with the skip
        /// element absent gives the base list plus that element.
        /// </summary>
        public override IReadOnlyList<UniqueId> GetHelpBarElementUniqueIds()
        {
            IReadOnlyList<UniqueId> baseHelpBarElements = base.GetHelpBarElementUniqueIds();
            bool baseContainSkipHelpBarElement = baseHelpBarElements.Contains(_skipHelpBarElement);

            if (_canBeSkipped == baseContainSkipHelpBarElement)
                return baseHelpBarElements;

            List<UniqueId> newList = new(baseHelpBarElements);

            if (_canBeSkipped)
                newList.Add(_skipHelpBarElement);
            else
                newList.Remove(_skipHelpBarElement);

            return newList;
        }

        public async Task Display(FullScreenDialogueScript script)
        {
            _canAdvanceDialogue = false;
            CanBeSkipped = script.CanBeSkipped;

            // Cancelling the previous source makes a sequence still running for an earlier script
            // stop at its next cancellation check.
            _currentDisplayCTS?.Cancel();
            _currentDisplayCTS = new();

            // The previous loader is disposed before being replaced by one built for the new
            // script.
            _displayedAssetsLoader?.Dispose();
            _displayedScriptScenes = script.Scenes;
            _displayedAssetsLoader = new(script);

            _currentSceneIndex = 0;
            _currentSentenceIndex = 0;
            _displayedAssetsLoader.LoadAllAssetsSequentially();

            FullScreenDialogueScriptScene scene = _displayedScriptScenes[_currentSceneIndex];
            // A first scene without sentences is shown with no sentence, which
            // DisplayWithTransitions turns into an invalid speaker.
            FullScreenDialogueScriptSentence? sentence = scene.Sentences.Count > 0 ? scene.Sentences[_currentSentenceIndex] : null;

            try
            {
                await DisplayWithTransitions(scene, sentence, _currentDisplayCTS.Token);
            }
            catch (OperationCanceledException)
            {
                // Cancellation here means a skip or a newer Display call took over, so it ends
                // quietly.
                return;
            }
        }

        public async Task<ScreenTransition> TryAdvance()
        {
            if (!_canAdvanceDialogue)
                return ScreenTransition.CannotAdvance;

            // Cleared before any await so repeated input while the next screen is shown returns
            // CannotAdvance; DisplayWithTransitions sets it back only once that screen is fully
            // shown.
            _canAdvanceDialogue = false;
            // The fields are passed by ref, so the indices move even when the result is Finished.
            ScreenTransition nextScreen = ComputeNextScreen(ref _currentSceneIndex, ref _currentSentenceIndex);

            if (nextScreen == ScreenTransition.Finished)
            {
                await EndDialogue();
                return nextScreen;
            }

            _onNextDialogueEvent?.Invoke();

            FullScreenDialogueScriptScene scene = _displayedScriptScenes![_currentSceneIndex];
            FullScreenDialogueScriptSentence sentence = scene.Sentences[_currentSentenceIndex];

            try
            {
                // DisplayWithTransitions returns null unless it auto-advanced to the end, so the
                // computed transition is reported in the usual case.
                return await DisplayWithTransitions(scene, sentence, _currentDisplayCTS!.Token) ?? nextScreen;
            }
            catch (OperationCanceledException)
            {
                return ScreenTransition.SkipAsked;
            }
        }

        public async Task Skip()
        {
            // Callers are expected to check CanBeSkipped first; calling anyway is treated as
            // misuse and throws.
            if (!_canBeSkipped)
                throw new MethodAccessException($"{nameof(Skip)} is being called even though currently displayed Dialogue cannot be skipped. Check {nameof(CanBeSkipped)} before calling this method.");

            // A second skip finds the source already cancelled, or already released by
            // EndDialogue, and does nothing.
            if (_currentDisplayCTS is null || _currentDisplayCTS.IsCancellationRequested)
                return; //Avoid double skip

            UISoundManagerFMOD.Instance.PlayUIAction(UISoundAction.Back);

            _canAdvanceDialogue = false;
            // Cancellation makes the running DisplayWithTransitions throw at its next check; the
            // loop then waits frame by frame until the transitions handler leaves its transition
            // before the dialogue is ended.
            _currentDisplayCTS.Cancel();

            while (_transitionsHandler.IsInTransition)
                await Task.Yield();

            await EndDialogue();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            _currentDisplayCTS?.Cancel();
            _currentDisplayCTS = null;

            _displayedAssetsLoader?.Dispose();
            _displayedAssetsLoader = null;

            _displayedScriptScenes = null;
        }

        /// <summary>
        /// Runs one screen in a fixed order: the stage transition toward the scene's stage and
        /// speaker, the content display, the optional transition-in, then the scene displayer's
        /// post-transition play. The token is checked after each await so a skip stops the sequence
        /// between steps. Returns Finished only when an auto-advance reached the end of the script;
        /// otherwise null.
        /// </summary>
        private async Task<ScreenTransition?> DisplayWithTransitions(FullScreenDialogueScriptScene scene, FullScreenDialogueScriptSentence? sentence, CancellationToken cancellationToken)
        {
            Func<Task>? transitionInTask = await _transitionsHandler.TransitionTo(scene.Stage, sentence?.Speaker ?? UniqueId.Invalid);
            cancellationToken.ThrowIfCancellationRequested();

            //Display sentence
            await DisplayScreen(scene, sentence);
            cancellationToken.ThrowIfCancellationRequested();

            //Animate character in
            if (transitionInTask is not null)
                await transitionInTask();
            cancellationToken.ThrowIfCancellationRequested();

            //End of current transition
            StageContinuation transitionInResult = StageContinuation.Hold;

            Task<StageContinuation>? playResultTask = _sceneDisplayer.PlayAfterTransition(cancellationToken);
            if (playResultTask is not null)
            {
                transitionInResult = await playResultTask;
                cancellationToken.ThrowIfCancellationRequested();
            }

            // Input may advance only once every step above has completed.
            _canAdvanceDialogue = true;

            //If we need to go next
            if (transitionInResult == StageContinuation.Advance)
            {
                // A scene that asks to advance by itself goes on through TryAdvance, which can
                // chain further screens; on reaching the end the menu hides itself.
                ScreenTransition advancementResult = await TryAdvance();
                if (advancementResult == ScreenTransition.Finished)
                {
                    ((IMenu)this).Hide();
                    return advancementResult;
                }
            }

            return null;
        }

        private async Task DisplayScreen(FullScreenDialogueScriptScene wantedScene, FullScreenDialogueScriptSentence? wantedSentence)
        {
            // Scene and sentence are displayed at the same time and the method waits for both.
            Task? sceneDisplayTask = _sceneDisplayer?.Display(wantedScene, _displayedAssetsLoader);
            Task? sentenceDisplayTask = _sentenceDisplayer?.Display(wantedSentence, _displayedAssetsLoader);

            await Task.WhenAll(sceneDisplayTask, sentenceDisplayTask);
        }

        /// <summary>
        /// Moves to the next sentence, or to the first sentence of the next scene. Example with
        /// scenes of 2 and 1 sentences: at (0,1) the sentence becomes 2, not below 2, so scene 1
        /// sentence 0 gives Next_Scene; at (1,0) the sentence becomes 1, not below 1, and scene 2
        /// is past the end, giving Finished.
        /// </summary>
        private ScreenTransition ComputeNextScreen(ref int currentSceneIndex, ref int currentSentenceIndex)
        {
            currentSentenceIndex++;

            if (currentSentenceIndex < _displayedScriptScenes![currentSceneIndex].Sentences.Count)
            {
                return ScreenTransition.Next_Sentence;
            }

            currentSceneIndex++;
            currentSentenceIndex = 0;

            if (currentSceneIndex < _displayedScriptScenes.Count)
            {
                return ScreenTransition.Next_Scene;
            }

            return ScreenTransition.Finished;
        }

        private async Task EndDialogue()
        {
            // Transitioning to invalid stage and speaker clears the stage before the displayers
            // are emptied.
            await _transitionsHandler.TransitionTo(UniqueId.Invalid, UniqueId.Invalid);
            _sceneDisplayer?.Display(null, _displayedAssetsLoader);
            _sentenceDisplayer?.Display(null, _displayedAssetsLoader);

            if (_currentDisplayCTS is not null)
            {
                // Setting the source to null makes IsScriptBeingPlayed false and turns a later
                // Skip into a no-op.
                _currentDisplayCTS.Dispose();
                _currentDisplayCTS = null;
            }

            if (_displayedAssetsLoader is not null)
            {
                _displayedAssetsLoader.Dispose();
                _displayedAssetsLoader = null;
            }

            _dialogueFinishedEvent?.Invoke();
        }
    }
}
