/*
 * Animates the drive-rating tiers display. Indices 0 to 2 are whole-display states changed by
 * transition timelines, and index 3 and above map to _tiers[index - 3], whose fill is animated
 * frame by frame. Initialize records a scoring type and starting points. Show compares the tier
 * computed from those points with the rating module's current tier, sets the display to the start,
 * plays the enter timeline, fills toward the target, and loops the shine timeline while at the
 * final tier. Every timeline goes through one PlayableDirector and one shared completion source,
 * and Hide cancels whatever is awaiting and clears the recorded state, so another Initialize is
 * needed before the next Show.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;
using FMODUnity;
using Drasario.Common;
using Drasario.GCU3.Game.DriveRating;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Race.UI;
using Drasario.Racing.Racer;

namespace Drasario.GCU3.UI.DriveRating
{
    /// <summary>
    /// UI component that displays drive rating tiers and their animations.
    /// Handles the visualization of performance tiers and transitions between them.
    /// </summary>
    public sealed class DriveRatingTiersUI : MonoBehaviour, IRacerViewComponent, IPausable
    {
        /// <summary>
        /// Maximum number of Play attempts in PlayAnimation when the awaited completion resumes in
        /// the same frame the timeline was started.
        /// </summary>
        private const int TIMELINE_PLAY_SAFETY_COUNTER = 5;
        
        [SerializeField]
        private List<DriveRatingTierUI> _tiers;

        [SerializeField] [Header("Components")]
        private CanvasGroup _canvasGroup;
        [SerializeField]
        private StudioEventEmitter _shineSoundEmitter;
        
        [SerializeField] [Header("Animations")]
        private PlayableDirector _director;
        [SerializeField]
        private TimelineAsset _enterTimeline;
        [SerializeField]
        private TimelineAsset _bumpTimeline;
        [SerializeField]
        private TimelineAsset _shineTimeline;
        [SerializeField]
        private TimelineAsset _exitTimeline;
        [SerializeField]
        private TimelineAsset _lowestInitializationTimeline;
        [SerializeField]
        private TimelineAsset _lowerInitializationTimeline;
        [SerializeField]
        private TimelineAsset _neutralInitializationTimeline;
        [SerializeField]
        private TimelineAsset _negativeToNeutralTimeline;
        [SerializeField]
        private TimelineAsset _neutralToPositiveTimeline;
        [SerializeField]
        private TimelineAsset _positiveToNeutralTimeline;
        [SerializeField]
        private TimelineAsset _neutralToNegativeTimeline;
        [SerializeField]
        private TimelineAsset _lowerToLowestTimeline;
        [SerializeField]
        private TimelineAsset _lowestToLowerTimeline;

        [SerializeField] [Header("Parameters")]
        private float _fillSpeed = 0.75f;
        /// <summary>
        /// Pause used before lower-to-lowest transitions and when the tier index does not change.
        /// </summary>
        [SerializeField]
        private float _lowTierNoChangeDelay = 0.5f;
        /// <summary>
        /// When true, Show skips displaying if the tier index is unchanged and is not the final
        /// tier.
        /// </summary>
        [SerializeField]
        private bool _displayOnlyOnTierChange = true;

        private DriveRatingActorModule _ratingModule;
        private bool _isShown;
        private bool _isInitialized;
        /// <summary>
        /// Scoring type recorded since the last Hide; both Initialize overloads overwrite it only
        /// with a higher value, relying on the enum's order.
        /// </summary>
        private TriggerScoringType _scoringType;
        /// <summary>
        /// Points captured at Initialize; Show derives the starting tier from them and the target
        /// tier from the module's parameterless ComputeTier.
        /// </summary>
        private float _startingPoints;
        /// <summary>
        /// Shared by every PlayAnimation call; OnDirectorStopped completes it and Hide cancels it.
        /// </summary>
        private TaskCompletionSource<TimelineAsset> _completionSource;
        private bool _isFinalTier;
        /// <summary>
        /// Set while a shine loop runs; it survives the Hide done on pause so that OnGameResumed
        /// can restart the shine.
        /// </summary>
        private bool _wasShining;

        public bool IsShown { get => _isShown; }
        public bool IsShining { get => IsShown && _isFinalTier; }

        private void OnDestroy()
        {
            _ratingModule = null;

            _completionSource = null;
        }

        // interface: IRacerViewComponent
        public void Initialize(RacerView racerView)
        {
            racerView.Racer.VehicleActor.TryGetFirstModule(out _ratingModule);

            Hide(animate: false);
        }

        /// <summary>
        /// Records the module's current points as the start the first time after a Hide, or again
        /// when a higher scoring type arrives; the trigger argument is not read.
        /// </summary>
        public void Initialize(IDriveRatingTrigger trigger, TriggerScoringType scoringType)
        {
            if (_isInitialized && scoringType <= _scoringType)
            {
                return;
            }

            _scoringType = scoringType;
            _startingPoints = _ratingModule.DriveRatingPoints;
            _isInitialized = true;
        }

        /// <summary>
        /// Unlike the other overload, this takes the starting points from the caller and refuses to
        /// record while shown. The module lookup runs first, so _ratingModule is replaced even when
        /// the call then returns early.
        /// </summary>
        public void Initialize(IVehicleActor vehicleActor, TriggerScoringType scoringType, float points)
        {
            if (!vehicleActor.TryGetFirstModule(out _ratingModule))
            {
                return;
            }

            if (_isInitialized && scoringType <= _scoringType)
            {
                return;
            }

            if (_isShown)
            {
                return;
            }

            _scoringType = scoringType;
            _startingPoints = points;
            _isInitialized = true;
        }

        /// <summary>
        /// True when initialized and not currently shown; Hide clears both flags, and a Show that
        /// returns early leaves this true.
        /// </summary>
        public bool CanShow(IDriveRatingTrigger trigger)
        {
            return !_isShown && _isInitialized;
        }

        /// <summary>
        /// shineOnce ends the shine loop after one pass, and forceShow bypasses the unchanged-tier
        /// check.
        /// </summary>
        public async Task Show(bool bumpLastCompletedTierOnly = true, bool shineOnce = false, bool forceShow = false)
        {
            if (!_isInitialized)
            {
                return;
            }

            // The final-tier flag of the starting tier is discarded; only the target's flag, kept
            // in _isFinalTier, drives the shine.
            _ratingModule.ComputeTier(_startingPoints, out int startingTierIndex, out float startingTierCompletion, out bool _);
            _ratingModule.ComputeTier(out int targetTierIndex, out float targetTierCompletion, out _isFinalTier);

            // Ignore if the starting and target tiers are the same, and we're not reaching the final tier
            if (!forceShow && startingTierIndex == targetTierIndex && targetTierIndex != _ratingModule.FinalTierIndex && _displayOnlyOnTierChange)
            {
                // For example, with start 4, target 4, final tier 6 and _displayOnlyOnTierChange
                // set, nothing is shown and _isShown stays false.
                return;
            }

            gameObject.SetActive(true);

            _isShown = true;

            // A Hide during any of these steps cancels the awaited completion; PlayAnimation
            // catches that and returns normally, so Show moves on to its next step.
            await InitializePosition(startingTierIndex, startingTierCompletion);

            await PlayAnimation(_enterTimeline);

            await Fill(startingTierIndex, targetTierIndex, targetTierCompletion, bumpLastCompletedTierOnly);
            
            if (_isFinalTier)
            {
                _shineSoundEmitter.Play();
                
                // Repeats until Hide clears _isFinalTier; each pass waits for the shine timeline
                // to stop.
                while (_isFinalTier == true)
                {
                    _wasShining = true;
                    
                    await PlayAnimation(_shineTimeline);
                    
                    if (shineOnce)
                    {
                        break;
                    }
                }
            }

            _wasShining = false;
        }

        /// <summary>
        /// async void: with animate, the state reset runs only after the exit timeline stops or is
        /// cancelled; without it, everything resets before returning.
        /// </summary>
        public async void Hide(bool animate, bool resetShine = false)
        {
            if (_shineSoundEmitter.IsPlaying())
            {
                _shineSoundEmitter.Stop();
            }
            
            // Captured before the exit timeline replaces the shared field, so the source a running
            // Show awaits is still cancelled below.
            TaskCompletionSource<TimelineAsset> pendingSource = _completionSource;

            if (animate)
            {
                await PlayAnimation(_exitTimeline);
            }

            if (_completionSource != null)
            {
                _director.stopped -= OnDirectorStopped;
                _completionSource.SetCanceled();
                _completionSource = null;
            }

            _isInitialized = false;
            _isShown = false;
            _startingPoints = 0;
            // Resetting to Default, together with _isInitialized false, makes the next Initialize
            // call always record.
            _scoringType = TriggerScoringType.Default;
            _isFinalTier = false;

            // TrySetCanceled does nothing if this source already completed or was cancelled just
            // above.
            pendingSource?.TrySetCanceled();

            _canvasGroup.alpha = 0;

            if (resetShine)
            {
                _wasShining = false;
            }

            gameObject.SetActive(false);
        }

        public void OnGamePaused()
        {
            // Hides instantly with resetShine false, leaving _wasShining for OnGameResumed to
            // read.
            Hide(false);
        }

        public void OnGameResumed()
        {
            if (_wasShining)
            {
                Shine();
                _wasShining = false;
            }
        }

        /// <summary>
        /// Yields once, then restores the shown final-tier state directly and loops the shine
        /// timeline without refilling any tier, until a Hide clears _isFinalTier.
        /// </summary>
        private async void Shine()
        {
            await Task.Yield();
            
            _isInitialized = true;
            _isShown = true;
            _isFinalTier = true;

            _canvasGroup.alpha = 0f;
            gameObject.SetActive(true);
                
            await PlayAnimation(_enterTimeline);

            while (_isFinalTier == true)
            {
                await PlayAnimation(_shineTimeline);
            }
        }

        /// <summary>
        /// A null timeline clears the shared source and returns at once, so optional timelines may
        /// stay unassigned.
        /// </summary>
        private async Task PlayAnimation(TimelineAsset timeline)
        {
            if (timeline == null)
            {
                _completionSource = null;
                _director.stopped -= OnDirectorStopped;

                return;
            }

            try
            {
                // The loop replays while the completion resumes in the same frame as Play, for up
                // to five attempts. A stop seen in frame 100 after a start in frame 100 repeats,
                // while a stop seen in frame 103 ends the loop.
                int startFrame = 0;
                int endFrame = 0;

                // Verify the play again did not fail
                for (int safety = TIMELINE_PLAY_SAFETY_COUNTER; startFrame == endFrame && safety > 0; endFrame = Time.frameCount)
                {
                    // Wait till the completion callback is invoked
                    _completionSource = new TaskCompletionSource<TimelineAsset>();

                    startFrame = Time.frameCount;

                    // Removing before adding keeps a single subscription across repeated passes.
                    _director.stopped -= OnDirectorStopped;
                    _director.stopped += OnDirectorStopped;
                    _director.Play(timeline);

                    // A cancellation from Hide surfaces here as TaskCanceledException and is
                    // caught below.
                    await _completionSource.Task;

                    --safety;
                }
            }
            catch (TaskCanceledException)
            {
                // Task was canceled — safe to ignore
                return;
            }     
            catch (Exception ex)
            {
                IDrasarioLogger.LogError<GCU3Tags>(GetType().Name, ex.Message);
            }
            finally
            {
                // Every exit path detaches the handler and clears the shared source.
                _director.stopped -= OnDirectorStopped;
                _completionSource = null;
            }
        }

        /// <summary>
        /// Increasing and decreasing moves between the low states 0 to 2 play transition timelines
        /// in order. Within the segmented range, tiers between start and target are filled to 1 or
        /// emptied to 0, and then the target tier is set to its completion.
        /// </summary>
        private async Task Fill(int startingTierIndex, int targetTierIndex, float targetTierCompletion, bool bumpLastCompletedTierOnly)
        {
            // Both the starting tier and target tier are in the segmented range
            if (startingTierIndex > 2 && targetTierIndex > 2)
            {
                // Fill the range between the start and the target, included, with the correct amount
                if (targetTierIndex > startingTierIndex)
                {
                    for (int i = startingTierIndex; i < targetTierIndex; ++i)
                    {
                        // With bumpLastCompletedTierOnly, only the tier just below a partially
                        // filled target bumps, or the last configured tier when the target is one
                        // past it. For example, start 3 and target 6 at 0.4 bumps only tier 5.
                        bool isLastCompletedTier = (i == targetTierIndex - 1 && targetTierCompletion < 1f);
                        bool isReachingSegmentedTiers = i == _tiers.Count + 2 && targetTierIndex == _tiers.Count + 3;
                        bool bump = isLastCompletedTier || isReachingSegmentedTiers || !bumpLastCompletedTierOnly;
                        await FillTier(i, 1, bump);
                    }
                }
                if (targetTierIndex < startingTierIndex)
                {
                    for (int i = startingTierIndex; i > targetTierIndex; --i)
                    {
                        // Empties from the start down to just above the target; for example, start
                        // 6 and target 4 empties 6 and 5, then the target fill below lowers 4 to
                        // its completion.
                        await FillTier(i, 0, false);
                    }
                }
                
                // Fill the target tier
                bool bumpOnCompletion = targetTierCompletion >= 1;
                // The target tier bumps only when it is completely filled.
                await FillTier(targetTierIndex, targetTierCompletion, bumpOnCompletion);

                return;
            }

            // Increasing tier count
            if (targetTierIndex > startingTierIndex)
            {
                // Starts above 2 never reach this switch when increasing, because the target is
                // then above 2 as well and the first block already returned.
                switch (startingTierIndex)
                {
                    // X
                    case 0:
                        // For example, start 0 and target 4 plays lowest-to-lower,
                        // negative-to-neutral and neutral-to-positive, fills tier 3 completely,
                        // and fills tier 4 to its completion.
                        if (targetTierIndex >= 1)
                        {
                            await PlayAnimation(_lowestToLowerTimeline);
                        }

                        if (targetTierIndex >= 2)
                        {
                            await PlayAnimation(_negativeToNeutralTimeline);
                        }

                        if (targetTierIndex > 2)
                        {
                            await PlayAnimation(_neutralToPositiveTimeline);
                            
                            // Fill the tiers between the starting point and the target
                            for (int i = 3; i < targetTierIndex; ++i)
                            {
                                bool isLastCompletedTier = (i == targetTierIndex - 1 && targetTierCompletion < 1f);
                                bool isReachingSegmentedTiers = i == _tiers.Count + 2 && targetTierIndex == _tiers.Count + 3;
                                bool bump = isLastCompletedTier || isReachingSegmentedTiers || !bumpLastCompletedTierOnly;
                                await FillTier(i, 1, bump);
                            }
                            // Fill the target tier
                            bool bumpOnCompletion = targetTierCompletion >= 1;
                            await FillTier(targetTierIndex, targetTierCompletion, bumpOnCompletion);
                        }

                        return;
                    // -
                    case 1:    
                        if (targetTierIndex >= 2)
                        {
                            await PlayAnimation(_negativeToNeutralTimeline);
                        }

                        if (targetTierIndex > 2) 
                        {
                            await PlayAnimation(_neutralToPositiveTimeline);
                            
                            // Fill the tiers between the starting point and the target
                            for (int i = 3; i < targetTierIndex; ++i)
                            {
                                bool isLastCompletedTier = (i == targetTierIndex - 1 && targetTierCompletion < 1f);
                                bool isReachingSegmentedTiers = i == _tiers.Count + 2 && targetTierIndex == _tiers.Count + 3;
                                bool bump = isLastCompletedTier || isReachingSegmentedTiers || !bumpLastCompletedTierOnly;
                                await FillTier(i, 1, bump);
                            }
                            // Fill the target tier
                            bool bumpOnCompletion = targetTierCompletion >= 1;
                            await FillTier(targetTierIndex, targetTierCompletion, bumpOnCompletion);
                        }

                        return;
                    // N
                    case 2:
                        if (targetTierIndex > 2)
                        {
                            await PlayAnimation(_neutralToPositiveTimeline);

                            // Fill the tiers between the starting point and the target
                            for (int i = 3; i < targetTierIndex; ++i)
                            {
                                bool isLastCompletedTier = (i == targetTierIndex - 1 && targetTierCompletion < 1f);
                                bool isReachingSegmentedTiers = i == _tiers.Count + 2 && targetTierIndex == _tiers.Count + 3;
                                bool bump = isLastCompletedTier || isReachingSegmentedTiers || !bumpLastCompletedTierOnly;
                                await FillTier(i, 1, bump);
                            }
                            // Fill the target tier
                            bool bumpOnCompletion = targetTierCompletion >= 1;
                            await FillTier(targetTierIndex, targetTierCompletion, bumpOnCompletion);
                        }

                        return;
                }
            }

            // Decreasing tier count
            if (targetTierIndex < startingTierIndex)
            {
                // Start 0 cannot decrease. The default case covers starts of 3 or more with a
                // target of 2 or less, since both-segmented cases returned earlier.
                switch (startingTierIndex)
                {
                    // -
                    case 1:
                        // From 1 the only lower index is 0.
                        await PlayAnimation(_lowerToLowestTimeline);
                        return;
                    // N
                    case 2:
                        await PlayAnimation(_neutralToNegativeTimeline);

                        // If updated before the going to the main tiers
                        if (targetTierIndex < 1)
                        {
                            // Delay the next animation slightly
                            await Task.Delay(Mathf.RoundToInt(_lowTierNoChangeDelay * Constants.SToMS));

                            await PlayAnimation(_lowerToLowestTimeline);
                        }

                        return;
                    // > 3
                    default:
                        // Hide all displayed tiers
                        for (int i = startingTierIndex; i >= 3; --i)
                        {
                            // Empties every segmented tier from the start down to index 3, which
                            // is _tiers[0].
                            await FillTier(i, 0f, false);
                        }

                        // Animate towards neutral
                        await PlayAnimation(_positiveToNeutralTimeline);
                        // A target of 2 stops after the positive-to-neutral transition.
                        if (targetTierIndex == 1)
                        {
                            await PlayAnimation(_neutralToNegativeTimeline);
                        }

                        // If updated before the going to the main tiers
                        if (targetTierIndex == 0)
                        {
                            // Animate towards negative
                            await PlayAnimation(_neutralToNegativeTimeline);
                            
                            // Delay the next animation slightly
                            await Task.Delay(Mathf.RoundToInt(_lowTierNoChangeDelay * Constants.SToMS));

                            await PlayAnimation(_lowerToLowestTimeline);
                        }

                        return;
                }
            }

            // Same tier count
            if (targetTierIndex == startingTierIndex)
            {
                // Only low-range indices arrive here, because equal segmented indices returned in
                // the first block; the delay is converted to milliseconds through Constants.SToMS.
                await Task.Delay(Mathf.RoundToInt(_lowTierNoChangeDelay * Constants.SToMS));
            }
        }
    
        /// <summary>
        /// Hides the canvas, empties every tier, then plays the timeline for the starting state;
        /// segmented starts use the neutral timeline and set fills directly. For example, start 5
        /// at 0.3 leaves _tiers[0] and [1] full, [2] at 0.3 and the rest empty.
        /// </summary>
        private async Task InitializePosition(int startingTierIndex, float startingTierCompletion)
        {
            _canvasGroup.alpha = 0;

            int tierCount = _tiers.Count;
            for (int i = 0; i < tierCount; ++i)
            {
                _tiers[i].Fill(0f);
            }

            switch (startingTierIndex)
            {
                // X
                case 0:
                    await PlayAnimation(_lowestInitializationTimeline);
                    return;
                // -
                case 1:
                    await PlayAnimation(_lowerInitializationTimeline);
                    return;
                // N
                case 2:
                    await PlayAnimation(_neutralInitializationTimeline);
                    return;
                // > 3
                default:
                    // Play the neutral initialization, then set the partial fills of the tiers
                    await PlayAnimation(_neutralInitializationTimeline);

                    {
                        int partialFilledTierIndex = startingTierIndex - 3;

                        for (int i = 0; i < tierCount; ++i)
                        {
                            DriveRatingTierUI tier = _tiers[i];

                            if (i < partialFilledTierIndex)
                            {
                                tier.Fill(1f);
                            }
                            if (i == partialFilledTierIndex)
                            {
                                tier.Fill(startingTierCompletion);
                            }
                            if (i > partialFilledTierIndex)
                            {
                                tier.Fill(0f);
                            }
                        }
                    }

                    return;
            }
        }

        private async Task FillTier(int tierIndex, float targetCompletion, bool bump)
        {
            // Indices past the configured tiers are ignored; with 4 tiers, index 7 maps to 4 and
            // is skipped.
            if (tierIndex - 3 >= _tiers.Count)
            {
                return;
            }

            await FillLetter(tierIndex - 3, targetCompletion, bump);            
        }

        /// <summary>
        /// Moves the fill toward the target once per frame by _fillSpeed times multiplier times the
        /// frame time. The loop also stops if the image is missing or inactive, for example after
        /// Hide deactivates the object. Only increases can bump.
        /// </summary>
        private async Task FillLetter(int letterIndex, float targetCompletion, bool bump, float multiplier = 1f)
        {
            DriveRatingTierUI letter = _tiers[letterIndex];
            float startingCompletion = letter.FillAmount;

            // Increasing points
            if (startingCompletion < targetCompletion)
            {
                while (letter != null && letter.Image != null && letter.Image.isActiveAndEnabled && letter.FillAmount < targetCompletion)
                {
                    letter.FillAmount += _fillSpeed * multiplier * Time.deltaTime;
                    // Clamping stops overshoot; with start 0.2 and target 0.5, a step to 0.52
                    // becomes 0.5, which ends the loop.
                    letter.FillAmount = Mathf.Clamp(letter.FillAmount, startingCompletion, targetCompletion);
                    await Task.Yield();
                }

                if (bump)
                {
                    await letter.Bump();
                }
            }

            // Decreasing points
            if (startingCompletion > targetCompletion)
            {
                while (letter != null && letter.Image != null && letter.Image.isActiveAndEnabled && letter.FillAmount > targetCompletion)
                {
                    letter.FillAmount -= _fillSpeed * multiplier * Time.deltaTime;
                    letter.FillAmount = Mathf.Clamp(letter.FillAmount, targetCompletion, startingCompletion);
                    await Task.Yield();
                }
            }
        }

        /// <summary>
        /// Completes whichever source PlayAnimation currently awaits; nothing happens when the
        /// field is null.
        /// </summary>
        private void OnDirectorStopped(PlayableDirector director)
        {
            _completionSource?.SetResult(null);
        }
    }
}
