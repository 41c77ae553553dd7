/*
 * Builds legacy AnimationClips at runtime from a serialized list of GeneratedAnimation
 * descriptions and plays them on this UI object through the required legacy Animation component.
 * Each clip's start values come from the object's RectTransform, Graphic or TextMeshProUGUI
 * colour, or CanvasGroup alpha as they are when the clip is generated. Start validates triggers,
 * caches components and generates one clip per entry, named by its Id, then plays the first
 * OnEnable-triggered entry; later re-enables replay it. Public Play, Resume and Force methods
 * resolve an entry by Id, or else take the first ScriptCalled entry. They stop the current
 * animation if it allows stopping, then run the new one through two chained coroutines that set
 * speed and time, wait for the end and raise the entry's events. Three fields,
 * _currentPlayingAnimation, _lastPlayedAnimation and _lastFinishedTime, carry state between calls
 * so that a resume can continue from where an animation stopped or finished.
 */
using System.Collections;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.CoreUI.Animation.Internals;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Logger = Drasario.Common.Logger;

namespace Drasario.CoreUI.Animation
{
    /// <summary>
    /// Drives UI animations with the legacy Animation component, which RequireComponent adds if
    /// missing; the component holds every generated clip under its GeneratedAnimation Id.
    /// </summary>
    [RequireComponent(typeof(UnityEngine.Animation))]
    [DisallowMultipleComponent]
    public class AnimationGenerator : MonoBehaviour
    {
        /// <summary>
        /// (Can be used by editor => list defined in class) Animations collection to execute.
        /// </summary>
        [SerializeField]
        private List<GeneratedAnimation> _generatedAnimations = new List<GeneratedAnimation>();

        /// <summary>
        /// Shared four-corner buffer reused by ComputeRectWidth and ComputeRectHeight so that
        /// measuring a rect does not allocate; each call overwrites it before reading.
        /// </summary>
        private readonly static Vector3[] _localCorners = new Vector3[4];

        private RectTransform _rectTransform;
        /// <summary>
        /// Receives the generated clips through AddClip, and is indexed by animation Id to get the
        /// AnimationState used for speed, time and sampling.
        /// </summary>
        private UnityEngine.Animation _animation;
        private Graphic _graphic;
        private TextMeshProUGUI _textMeshProUGUI;
        private CanvasGroup _canvasGroup;
        /// <summary>
        /// Entry whose clip is running now; null when nothing is running, and it stays set while a
        /// Loop or PingPong entry plays.
        /// </summary>
        private GeneratedAnimation _currentPlayingAnimation;
        /// <summary>
        /// Last entry played, stopped or forced; together with _lastFinishedTime it lets Play
        /// resume that entry when nothing is currently running.
        /// </summary>
        private GeneratedAnimation _lastPlayedAnimation;
        /// <summary>
        /// Clip time, in seconds, to restart from on resume: the time at Stop, the length after a
        /// forward finish, zero after a backward finish, or the forced position.
        /// </summary>
        private float _lastFinishedTime;
        private bool _initialized;
        /// <summary>
        /// Handle of the running DelayedExecutionCoroutine, kept so that Stop and a new play can
        /// cancel exactly that coroutine.
        /// </summary>
        private Coroutine _animationCoroutine;
        /// <summary>
        /// Set in Start. Unity calls OnEnable before the first Start, so this keeps OnEnable from
        /// playing before Initialize has generated the clips.
        /// </summary>
        private bool _startDone;

        /// <summary>
        /// Runs once. It generates the clips if no earlier Play or Force call already did so
        /// through CheckInitialization, and then plays the OnEnable entry forward.
        /// </summary>
        private void Start()
        {
            if (!_startDone)
            {
                _startDone = true;

                if (!_initialized)
                {
                    Initialize();
                }

                // Only the first entry with the OnEnable trigger in list order is played; nothing
                // happens if there is none.
                ExecuteFirstAnimationOfType(GeneratedAnimation.TriggerType.OnEnable, false);
            }
        }

        /// <summary>
        /// Replays the OnEnable entry on every re-enable after Start. The first enable is handled
        /// by Start instead.
        /// </summary>
        private void OnEnable()
        {
            if (_initialized && _startDone)
            {
                ExecuteFirstAnimationOfType(GeneratedAnimation.TriggerType.OnEnable, false);
            }
        }

        /// <summary>
        /// Caches the sibling components and builds one clip per list entry. When the duplicate
        /// check fails, the component disables itself and generates no clips.
        /// </summary>
        private void Initialize()
        {
            // Clears the play history so that a resume cannot refer to an entry from before
            // initialization.
            _currentPlayingAnimation = null;
            _lastPlayedAnimation = null;

            // The else branch runs when the component is already initialized or when
            // CheckForDuplicateTriggers reports a repeated non-ScriptCalled trigger.
            if (!_initialized && !CheckForDuplicateTriggers())
            {
                _rectTransform = GetComponent<RectTransform>();
                _animation = GetComponent<UnityEngine.Animation>();
                _graphic = GetComponent<Graphic>();
                _textMeshProUGUI = GetComponent<TextMeshProUGUI>();
                _canvasGroup = GetComponent<CanvasGroup>();

                _initialized = true;

                // Generates a clip for every entry, named by its Id, so that the later GetClip and
                // indexer lookups by Id can find it.
                for (int i = 0; i < _generatedAnimations.Count; i++)
                {
                    var generatedAnimation = _generatedAnimations[i];
                    GenerateAnimation(ref generatedAnimation);
                }
            }
            else
            {
                // A disabled component still accepts direct method calls, but Unity stops sending
                // it OnEnable.
                enabled = false;
            }
        }

        /// <summary>
        /// StopAllCoroutines also ends a DelayedExecutionCoroutine that is waiting for a clip to
        /// end, so no completed events are sent for an animation interrupted by disabling.
        /// </summary>
        private void OnDisable()
        {
            // Disable is triggered when leaving the scene
            StopAllCoroutines();
            _currentPlayingAnimation = null; // avoid null reference in the End animation coroutine
            _lastPlayedAnimation = null;
        }

        /// <summary>
        /// Cancels the tracked coroutine, deletes every generated entry and drops the cached
        /// component references.
        /// </summary>
        private void OnDestroy()
        {
            if (_animationCoroutine != null)
            {
                StopCoroutine(_animationCoroutine);
                _animationCoroutine = null;
            }

            if (_generatedAnimations != null)
            {
                for (int i = 0; i < _generatedAnimations.Count; i++)
                {
                    var generatedAnimation = _generatedAnimations[i];

                    if (generatedAnimation != null)
                    {
                        // Each non-null entry is deleted and its list slot is set to null. Both
                        // null checks in this loop let it run on a list that is already partly
                        // cleared.
                        generatedAnimation.Delete();
                        _generatedAnimations[i] = null;
                    }
                }
            }

            _rectTransform = null;
            _animation = null;
            _graphic = null;
            _textMeshProUGUI = null;
            _canvasGroup = null;
        }

        /// <summary>
        /// Used in editor to make sur Start or Custom are not added several time in the list of animations
        /// </summary>
        public bool CheckForDuplicateTriggers(bool mute = false)
        {
            // True means a duplicate was found, which is how Initialize
            // reads it.
            bool hasDuplicateTrigger = false;

            // Counts entries per trigger in an array indexed by the enum's integer value. Trigger
            // values equal to or above the number of enum names are not counted.
            var triggerTypeEnum = typeof(GeneratedAnimation.TriggerType);
            var traggerTypeNamesLength = System.Enum.GetNames(triggerTypeEnum).Length;

            var triggerCount = new int[traggerTypeNamesLength];
            int maxTriggerValue = triggerCount.Length;

            foreach (var animation in _generatedAnimations)
            {
                // For example, three entries with triggers OnEnable, ScriptCalled and ScriptCalled
                // give a count of 1 and 2; this returns false, because ScriptCalled is exempt.
                var triggerValue = (int)animation.Trigger;

                if (triggerValue < maxTriggerValue)
                {
                    triggerCount[triggerValue]++;
                }
            }

            for (int i = 0; i < triggerCount.Length; i++)
            {
                if (triggerCount[i] > 1)
                {
                    // ScriptCalled entries may repeat, because they are told apart by Id in
                    // FindAnimationByID; every other trigger may appear only once.
                    if (((GeneratedAnimation.TriggerType)i != GeneratedAnimation.TriggerType.ScriptCalled))
                    {
                        // mute suppresses the error log only; the method still returns true for a
                        // duplicate.
                        if (!mute)
                        {
                            Logger.LogError(GetType().Name, "Trigger \"" + ((GeneratedAnimation.TriggerType)i).ToString() + "\" was found multiple times : not allowed !");
                        }

                        hasDuplicateTrigger = true;
                    }
                }
            }

            return hasDuplicateTrigger;
        }

        /// <summary>
        /// Plays forward (or not) an animation with the specified ID
        /// </summary>
        /// <param name="animationID">null or empty string for "Script Called" trigger type animation, not null or not empty for specific animation</param>
        /// <param name="resume">resume played animation, no effect if no animation was played before</param>
        /// <param name="playBackwards">false = forward, true = backwards</param>
        public void Play(string animationID, bool resume, bool playBackwards)
        {
            // Plays and resumes may come before Start, so the clips are generated on demand here.
            CheckInitialization();

            // An empty or null ID selects the first ScriptCalled entry; any other ID must match a
            // ScriptCalled entry's Id.
            GeneratedAnimation generatedAnimation = TryGetGeneratedAnimation(animationID);

            if (generatedAnimation == null)
            {
                Logger.LogError(GetType().Name, "Can't find animation with trigger ScriptCalled and ID " + animationID);
                return;
            }

            // A resume only differs from a fresh play in the two cases below; in every other case
            // it falls through and restarts the clip from its start or end.
            if (resume)
            {
                // The same entry is already running, so only the direction changes. For example,
                // ResumeBackwards halfway through sets speed to -1 and the clip runs back from its
                // current time, with no restart and no new started event.
                if (_currentPlayingAnimation != null &&
                    generatedAnimation == _currentPlayingAnimation)
                {
                    var animationState = _animation[_currentPlayingAnimation.Id];

                    if (animationState != null)
                    {
                        animationState.speed = playBackwards ? -1 : 1;
                    }

                    return;
                }

                else if (_currentPlayingAnimation == null &&
                         _lastPlayedAnimation == generatedAnimation)
                {
                    // Nothing is running and this entry ran last, so it restarts from the stored
                    // time. For example, after Stop at 0.4 seconds, ResumeForward plays from 0.4
                    // instead of 0.
                    TryStopCurrentAndExecuteNewAnimation(generatedAnimation, playBackwards, _lastFinishedTime);
                    return;
                }
            }

            // Fresh play: with the default starting time of -1, DelayedExecutionCoroutine starts
            // at 0 when going forward or at the clip length when going backwards.
            TryStopCurrentAndExecuteNewAnimation(generatedAnimation, playBackwards);
        }

        /// <summary>
        /// The eight wrappers below pass an empty string to target the first ScriptCalled entry, or
        /// pass an ID, with each combination of the resume and backwards flags.
        /// </summary>
        public void PlayForward()
        {
            Play(string.Empty, false, false);
        }

        public void PlayBackwards()
        {
            Play(string.Empty, false, true);
        }

        public void ResumeForward()
        {
            Play(string.Empty, true, false);
        }

        public void ResumeBackwards()
        {
            Play(string.Empty, true, true);
        }

        public void PlayForwardByID(string animationID)
        {
            Play(animationID, false, false);
        }

        public void PlayBackwardsByID(string animationID)
        {
            Play(animationID, false, true);
        }

        public void ResumeForwardByID(string animationID)
        {
            Play(animationID, true, false);
        }

        public void ResumeBackwardsByID(string animationID)
        {
            Play(animationID, true, true);
        }

        /// <summary>
        /// These four wrappers jump an entry to its first or last frame without playing it, using
        /// the same ID rules as Play.
        /// </summary>
        public void ForceToBegin()
        {
            ForceAnimationPosition(string.Empty, AnimationPosition.Begin);
        }

        public void ForceToEnd()
        {
            ForceAnimationPosition(string.Empty, AnimationPosition.End);
        }

        public void ForceToBeginByID(string animationID)
        {
            ForceAnimationPosition(animationID, AnimationPosition.Begin);
        }

        public void ForceToEndByID(string animationID)
        {
            ForceAnimationPosition(animationID, AnimationPosition.End);
        }

        /// <summary>
        /// Skips CheckInitialization and the lookup by ID. The given entry needs a clip added under
        /// its Id, from Initialize or GenerateAnimation, or the coroutine only sends the started
        /// event.
        /// </summary>
        public void PlayGeneratedAnimation(GeneratedAnimation generatedAnimation, bool playBackwards)
        {
            TryStopCurrentAndExecuteNewAnimation(generatedAnimation, playBackwards);
        }

        /// <summary>
        /// Interrupts the running entry and keeps its position for a later resume. Entries whose
        /// CanBeStopped is false are left running.
        /// </summary>
        public void Stop()
        {
            if (_animation == null || _currentPlayingAnimation == null || !_currentPlayingAnimation.CanBeStopped)
            {
                return;
            }

            var animationState = _animation[_currentPlayingAnimation.Id];
            // With a valid state, the time reached is recorded. For example, stopping at 0.7
            // seconds of a 1-second clip stores 0.7 for ResumeForwardByID.
            if (animationState != null)
            {
                _lastFinishedTime = animationState.time;
                _lastPlayedAnimation = _currentPlayingAnimation;
            }
            else
            {
                _lastPlayedAnimation = null;
                _lastFinishedTime = 0;
            }

            // Cancels the waiting coroutine so that it sends no completed events for the
            // interrupted clip.
            StopAnimationCoroutine();

            // The field is cleared before Stop and the stopped event, so a handler that calls Play
            // sees that nothing is running.
            var currentPlayingAnimation = _currentPlayingAnimation;
            _currentPlayingAnimation = null;
            // Stops every clip on the Animation component, not only the clip of the entry being
            // stopped.
            _animation.Stop();

            currentPlayingAnimation.SendStoppedEvent();

        }

        /// <summary>
        /// Public so that callers can build a clip before or without Initialize; each missing
        /// component reference is fetched here on first need.
        /// </summary>
        public void GenerateAnimation(ref GeneratedAnimation animationToGenerate)
        {
            if (_rectTransform == null)
            {
                _rectTransform = GetComponent<RectTransform>();
            }

            if (_animation == null)
            {
                _animation = GetComponent<UnityEngine.Animation>();
            }

            if (_graphic == null)
            {
                _graphic = GetComponent<Graphic>();
            }

            if (_canvasGroup == null)
            {
                _canvasGroup = GetComponent<CanvasGroup>();
            }

            if (_textMeshProUGUI == null)
            {
                _textMeshProUGUI = GetComponent<TextMeshProUGUI>();
            }

            // The clip must be marked legacy because the legacy Animation component can only play
            // legacy clips.
            AnimationClip clip = new AnimationClip();
            clip.legacy = true;

            List<AnimatedProperty> animatedPropertyCollection = animationToGenerate.AnimatedProperties;

            for (int i = 0, length = animatedPropertyCollection.Count; i < length; i++)
            {
                AnimatedProperty animatedProperty = animatedPropertyCollection[i];

                // Null entries and properties whose IsEnabled is false add no curves, so the
                // channels they would drive are left out of the clip.
                if (animatedProperty != null && animatedProperty.IsEnabled)
                {
                    ApplyCurves(ref animationToGenerate, animatedProperty, clip);
                }
            }

            clip.wrapMode = animationToGenerate.WrapMode;

            // The clip is stored under the entry's Id, which the play, resume and force paths
            // later use for GetClip and the state lookup.
            _animation.AddClip(clip, animationToGenerate.Id);
        }

        private void CheckInitialization()
        {
            if (!_initialized)
            {
                Initialize();
            }
        }

        /// <summary>
        /// Resolves the target entry: by Id among ScriptCalled entries when an ID is given, or else
        /// the first ScriptCalled entry in list order. Returns null when nothing matches.
        /// </summary>
        private GeneratedAnimation TryGetGeneratedAnimation(string animationID)
        {
            if (!string.IsNullOrEmpty(animationID))
            {
                return FindAnimationByID(animationID);
            }
            else
            {
                return FindAnimationOfType(GeneratedAnimation.TriggerType.ScriptCalled);
            }
        }

        /// <summary>
        /// Adds one property's curves to the clip. Start values are read from the object now, so
        /// generating a clip fixes its starting pose. Duration and delay come from the property
        /// when it overrides them, and otherwise from the entry's global values.
        /// </summary>
        private void ApplyCurves(ref GeneratedAnimation anim, AnimatedProperty prop, UnityEngine.AnimationClip animationClip)
        {
            AnimatedPropertyType propertyType = prop.Type;

            var duration = prop.OverrideDuration ? prop.OverriddenDuration : anim.GlobalDuration;
            var delay = prop.OverrideDelay ? prop.OverriddenDelay : anim.GlobalDelay;

            switch (propertyType)
            {
                case AnimatedPropertyType.Position2D:

                    Vector2 pos;
                    System.Type type;
                    string fieldName1;
                    string fieldName2;

                    // The anchored position is animated through RectTransform's serialized
                    // m_AnchoredPosition fields; otherwise the Transform localPosition channels
                    // are used.
                    if (prop.UseAnchoredPosition)
                    {
                        pos = _rectTransform.anchoredPosition;
                        type = typeof(RectTransform);
                        fieldName1 = ("m_AnchoredPosition.x");
                        fieldName2 = ("m_AnchoredPosition.y");
                    }
                    else
                    {
                        pos = _rectTransform.localPosition;
                        type = typeof(Transform);
                        fieldName1 = ("localPosition.x");
                        fieldName2 = ("localPosition.y");
                    }

                    // The X and Y deltas are first converted from the property's unit into pixels,
                    // but only on affected axes; an unaffected axis is pinned by ApplyCurve
                    // anyway.
                    var deltaX = prop.DeltaVector.x;

                    if (prop.AffectX)
                    {
                        deltaX = ApplyValueTypeRatioX(deltaX, prop);
                    }

                    AnimationGeneratorHelpers.ComputeStartEnd(anim.KinematicsMode, prop.IsRelative, pos.x, deltaX, out var currentValueX, out var endValueX);

                    // If AffectX is false, ApplyCurve holds X at its computed start value for the
                    // whole delay plus duration instead of animating it.
                    ApplyCurve(currentValueX, endValueX, type, fieldName1, prop, animationClip, prop.AffectX, delay, duration);

                    var deltaY = prop.DeltaVector.y;

                    if (prop.AffectY)
                    {
                        deltaY = ApplyValueTypeRatioY(deltaY, prop);
                    }

                    AnimationGeneratorHelpers.ComputeStartEnd(anim.KinematicsMode, prop.IsRelative, pos.y, deltaY, out var currentValueY, out var endValueY);

                    ApplyCurve(currentValueY, endValueY, type, fieldName2, prop, animationClip, prop.AffectY, delay, duration);

                    break;

                case AnimatedPropertyType.PositionZ:

                    // Depth always uses localPosition.z and is always treated as affected; the
                    // unit conversion is not applied to DeltaValue.
                    Vector3 pos3 = _rectTransform.localPosition;

                    AnimationGeneratorHelpers.ComputeStartEnd(anim.KinematicsMode, prop.IsRelative, pos3.z, prop.DeltaValue, out var currentValueZ, out var endValueZ);

                    ApplyCurve(currentValueZ, endValueZ, typeof(Transform), "localPosition.z", prop, animationClip, true, delay, duration);

                    var position2DProperty = anim.GetAnimatedProperty(AnimatedPropertyType.Position2D);

                    // Unless an enabled Position2D property on this entry already writes
                    // localPosition, X and Y get flat curves holding their current values, so the
                    // clip holds the localPosition x and y channels at those values.
                    if (position2DProperty == null || !position2DProperty.IsEnabled || position2DProperty.UseAnchoredPosition)
                    {
                        animationClip.SetCurve("", typeof(Transform), "localPosition.x", ComputeLinearCurve(pos3.x, delay + duration));
                        animationClip.SetCurve("", typeof(Transform), "localPosition.y", ComputeLinearCurve(pos3.y, delay + duration));
                    }

                    break;

                case AnimatedPropertyType.Size:

                    // Size works on sizeDelta, with each affected axis converted from its unit
                    // first. For example, with the ObjectSize unit, an X delta of 0.5 on a
                    // 200-pixel-wide rect becomes 100.
                    Vector2 size = _rectTransform.sizeDelta;
                    var deltaSizeX = prop.DeltaVector.x;

                    if (prop.AffectX)
                    {
                        deltaSizeX = ApplyValueTypeRatioX(deltaSizeX, prop);
                    }

                    var deltaSizeY = prop.DeltaVector.y;

                    if (prop.AffectY)
                    {
                        deltaSizeY = ApplyValueTypeRatioY(deltaSizeY, prop);
                    }

                    Vector2 deltaSize = new Vector2(deltaSizeX, deltaSizeY);

                    AnimationGeneratorHelpers.ComputeStartEnd(anim.KinematicsMode, prop.IsRelative, size, deltaSize, out var startSize, out var endSize);

                    float currentSizeValueX = startSize.x;
                    float endSizeValueX = endSize.x;
                    float currentSizeValueY = startSize.y;
                    float endSizeValueY = endSize.y;

                    ApplyCurveToRectTransform(currentSizeValueX, endSizeValueX, "m_SizeDelta.x", prop, animationClip, prop.AffectX, delay, duration);
                    ApplyCurveToRectTransform(currentSizeValueY, endSizeValueY, "m_SizeDelta.y", prop, animationClip, prop.AffectY, delay, duration);

                    break;

                case AnimatedPropertyType.Rotation:

                    Vector3 rot = _rectTransform.localEulerAngles;
                    // The rotation delta is used as is, with no unit conversion, in degrees on
                    // localEulerAngles.
                    AnimationGeneratorHelpers.ComputeStartEnd(anim.KinematicsMode, prop.IsRelative, rot, prop.DeltaVector, out var rot0, out var rot1);

                    // An axis is animated only when it is affected and its delta is non-zero;
                    // otherwise it is held at its current angle for the whole clip.
                    if (prop.AffectX && prop.DeltaVector.x != 0)
                    {
                        var animationCurve = ComputeAnimatedCurve(rot0.x, rot1.x, prop, duration, delay);
                        animationClip.SetCurve("", typeof(Transform), "localEulerAngles.x", animationCurve);
                    }
                    else
                    {
                        animationClip.SetCurve("", typeof(Transform), "localEulerAngles.x", ComputeLinearCurve(rot.x, delay + duration));
                    }

                    if (prop.AffectY && prop.DeltaVector.y != 0)
                    {
                        var animationCurve = ComputeAnimatedCurve(rot0.y, rot1.y, prop, duration, delay);
                        animationClip.SetCurve("", typeof(Transform), "localEulerAngles.y", animationCurve);
                    }
                    else
                    {
                        animationClip.SetCurve("", typeof(Transform), "localEulerAngles.y", ComputeLinearCurve(rot.y, delay + duration));
                    }

                    if (prop.AffectZ && prop.DeltaVector.z != 0)
                    {
                        var animationCurve = ComputeAnimatedCurve(rot0.z, rot1.z, prop, duration, delay);
                        animationClip.SetCurve("", typeof(Transform), "localEulerAngles.z", animationCurve);
                    }
                    else
                    {
                        animationClip.SetCurve("", typeof(Transform), "localEulerAngles.z", ComputeLinearCurve(rot.z, delay + duration));
                    }

                    break;

                case AnimatedPropertyType.Scale:

                    // Scale deltas get no unit conversion. Each axis goes through
                    // ApplyCurveToRectTransform, which animates the axis if it is affected or else
                    // holds it still.
                    AnimationGeneratorHelpers.ComputeStartEnd(anim.KinematicsMode, prop.IsRelative, _rectTransform.localScale, prop.DeltaVector, out var scale0, out var scale1);

                    ApplyCurveToRectTransform(scale0.x, scale1.x, "localScale.x", prop, animationClip, prop.AffectX, delay, duration);
                    ApplyCurveToRectTransform(scale0.y, scale1.y, "localScale.y", prop, animationClip, prop.AffectY, delay, duration);
                    ApplyCurveToRectTransform(scale0.z, scale1.z, "localScale.z", prop, animationClip, prop.AffectZ, delay, duration);

                    break;

                case AnimatedPropertyType.Color:

                    // Magenta is the start colour when the object has no Graphic component.
                    Color color = Color.magenta;

                    if (_graphic != null)
                    {
                        color = _graphic.color;
                    }

                    // All four channels are always animated, including those whose delta is zero,
                    // and the property's axis flags are not consulted here.
                    AnimationGeneratorHelpers.ComputeStartEnd(anim.KinematicsMode, color, prop.DeltaColor, out var color0, out var color1);

                    AnimationCurve colorCurve;

                    colorCurve = ComputeAnimatedCurve(color0.r, color1.r, prop, duration, delay);
                    // With TextMeshProUGUI present, the curves target its m_fontColor field;
                    // otherwise they target the Graphic's m_Color.
                    animationClip.SetCurve("", typeof(Graphic), _textMeshProUGUI != null ? "m_fontColor.r" : "m_Color.r", colorCurve);

                    colorCurve = ComputeAnimatedCurve(color0.g, color1.g, prop, duration, delay);
                    animationClip.SetCurve("", typeof(Graphic), _textMeshProUGUI != null ? "m_fontColor.g" : "m_Color.g", colorCurve);

                    colorCurve = ComputeAnimatedCurve(color0.b, color1.b, prop, duration, delay);
                    animationClip.SetCurve("", typeof(Graphic), _textMeshProUGUI != null ? "m_fontColor.b" : "m_Color.b", colorCurve);

                    colorCurve = ComputeAnimatedCurve(color0.a, color1.a, prop, duration, delay);
                    animationClip.SetCurve("", typeof(Graphic), _textMeshProUGUI != null ? "m_fontColor.a" : "m_Color.a", colorCurve);

                    break;

                case AnimatedPropertyType.CanvasGroupFade:

                    float value = _canvasGroup.alpha;

                    // False is passed as the relative flag here, whatever prop.IsRelative holds.
                    AnimationGeneratorHelpers.ComputeStartEnd(anim.KinematicsMode, false, value, prop.DeltaValue, out var value0, out var value1);

                    AnimationCurve faderCurve = ComputeAnimatedCurve(value0, value1, prop, duration, delay);
                    animationClip.SetCurve("", typeof(CanvasGroup), "m_Alpha", faderCurve);

                    break;
            }
        }

        /// <summary>
        /// Returns the parent only when it is a RectTransform; it returns null for a root object or
        /// a parent that is only a plain Transform.
        /// </summary>
        private RectTransform GetParentRectTransform(RectTransform rectTransform)
        {
            var rect = rectTransform;

            if (rect.parent == null)
            {
                return null;
            }
            else
            {
                return rect.parent as RectTransform;
            }
        }

        /// <summary>
        /// GetLocalCorners fills bottom-left, top-left, top-right, bottom-right, so top-right x
        /// minus top-left x gives the width in local units.
        /// </summary>
        private static float ComputeRectWidth(RectTransform rect)
        {
            rect.GetLocalCorners(_localCorners);
            return _localCorners[2].x - _localCorners[1].x;
        }

        /// <summary>
        /// Top-left y minus bottom-left y gives the height, read from the same shared corner
        /// buffer.
        /// </summary>
        private static float ComputeRectHeight(RectTransform rect)
        {
            rect.GetLocalCorners(_localCorners);
            return _localCorners[1].y - _localCorners[0].y;
        }

        /// <summary>
        /// Converts an X delta into pixels according to the property's unit. Pixel returns the
        /// value unchanged, and the other units multiply it by a width or a position.
        /// </summary>
        private float ApplyValueTypeRatioX(float currentValue, AnimatedProperty animatedProperty)
        {
            var unit = animatedProperty.Unit;

            switch (unit)
            {
                case AnimatedPropertyUnit.Pixel:
                    return currentValue;

                // For example, a delta of 0.25 on a 400-unit-wide rect returns 100.
                case AnimatedPropertyUnit.ObjectSize:

                    var rect = _rectTransform;
                    var rectWidth = ComputeRectWidth(rect);

                    return currentValue * rectWidth;

                // Scales by the parent's width, or returns the delta unchanged when there is no
                // parent RectTransform.
                case AnimatedPropertyUnit.ParentObjectSize:

                    var parentRect = GetParentRectTransform(_rectTransform);

                    if (parentRect != null)
                    {
                        var parentRectWidth = ComputeRectWidth(parentRect);

                        return currentValue * parentRectWidth;
                    }
                    else
                    {
                        return currentValue;
                    }

                // A missing reference object leaves the delta unchanged. For Position2D the delta
                // is multiplied by the reference's position, anchored or local to match the
                // property. For example, 0.5 times an x of 300 gives 150.
                case AnimatedPropertyUnit.ReferenceObject:

                    if (animatedProperty.ReferenceObject == null)
                    {
                        return currentValue;
                    }

                    if (animatedProperty.Type == AnimatedPropertyType.Position2D)
                    {
                        float refObjectPos = currentValue;

                        if (animatedProperty.UseAnchoredPosition)
                        {
                            refObjectPos *= animatedProperty.ReferenceObject.anchoredPosition.x;
                        }
                        else
                        {
                            refObjectPos *= animatedProperty.ReferenceObject.localPosition.x;
                        }

                        return refObjectPos;
                    }
                    else if (animatedProperty.Type == AnimatedPropertyType.Size)
                    {
                        var refObjSize = animatedProperty.ReferenceObject;
                        var refObjWidth = ComputeRectWidth(refObjSize);

                        return currentValue * refObjWidth;
                    }

                    // Any other property type with a reference object returns the delta unchanged.
                    return currentValue;

                default:
                    // Any unit value not handled above throws, so adding a unit requires a case
                    // here and in ApplyValueTypeRatioY.
                    throw new System.ArgumentOutOfRangeException(nameof(animatedProperty));
            }

        }

        /// <summary>
        /// Same as ApplyValueTypeRatioX but for the Y axis, using heights and the y components of
        /// the reference positions.
        /// </summary>
        private float ApplyValueTypeRatioY(float currentValue, AnimatedProperty animatedProperty)
        {
            var unit = animatedProperty.Unit;

            switch (unit)
            {
                case AnimatedPropertyUnit.Pixel:
                    return currentValue;

                case AnimatedPropertyUnit.ObjectSize:

                    var rect = _rectTransform;
                    var rectHeight = ComputeRectHeight(rect);

                    return currentValue * rectHeight;

                case AnimatedPropertyUnit.ParentObjectSize:

                    var parentRect = GetParentRectTransform(_rectTransform);

                    if (parentRect != null)
                    {
                        var parentRectHeight = ComputeRectHeight(parentRect);

                        return currentValue * parentRectHeight;
                    }
                    else
                    {
                        return currentValue;
                    }

                case AnimatedPropertyUnit.ReferenceObject:

                    if (animatedProperty.ReferenceObject == null)
                    {
                        return currentValue;
                    }

                    if (animatedProperty.Type == AnimatedPropertyType.Position2D)
                    {
                        float refObjectPos = currentValue;

                        if (animatedProperty.UseAnchoredPosition)
                        {
                            refObjectPos *= animatedProperty.ReferenceObject.anchoredPosition.y;
                        }
                        else
                        {
                            refObjectPos *= animatedProperty.ReferenceObject.localPosition.y;
                        }

                        return refObjectPos;
                    }
                    else if (animatedProperty.Type == AnimatedPropertyType.Size)
                    {
                        var refObjSize = animatedProperty.ReferenceObject;
                        var refObjHeight = ComputeRectHeight(refObjSize);

                        return currentValue * refObjHeight;
                    }

                    return currentValue;

                default:
                    throw new System.ArgumentOutOfRangeException(nameof(animatedProperty));
            }

        }

        /// <summary>
        /// Shortcut to ApplyCurve for channels that live on the RectTransform, such as m_SizeDelta
        /// and localScale.
        /// </summary>
        private void ApplyCurveToRectTransform(float currentValue, float endValue, string fieldName, AnimatedProperty animatedProperty, AnimationClip animationClip, bool affectAxis, float animationDelay, float animationDuration)
        {
            ApplyCurve(currentValue, endValue, typeof(RectTransform), fieldName, animatedProperty, animationClip, affectAxis, animationDelay, animationDuration);
        }

        /// <summary>
        /// Affected axes get the property's eased curve; unaffected axes get a flat curve at the
        /// start value lasting delay plus duration, so that channel holds still for the whole clip.
        /// </summary>
        private static void ApplyCurve(float currentValue, float endValue, System.Type typeToAnimate, string fieldName, AnimatedProperty animatedProperty, AnimationClip animationClip, bool affectAxis, float animationDelay = -1, float animationDuration = 1)
        {
            if (affectAxis)
            {
                var animationCurve = ComputeAnimatedCurve(currentValue, endValue, animatedProperty, animationDuration, animationDelay);
                animationClip.SetCurve("", typeToAnimate, fieldName, animationCurve);
            }
            else
            {
                var notAffectedAnimationCurve = ComputeLinearCurve(currentValue, animationDelay + animationDuration);
                animationClip.SetCurve("", typeToAnimate, fieldName, notAffectedAnimationCurve);
            }
        }

        /// <summary>
        /// Animate only one value between a start value and an end value using the specified animation curve
        /// </summary>
        private static AnimationCurve ComputeAnimatedCurve(float start, float end, AnimatedProperty prop, float animationDuration, float animationDelay)
        {
            // Takes the property's normalized curve, where time and value run from 0 to 1, and
            // stretches it to the real duration and value range.
            Keyframe[] animationCurveKeys;

            if (prop.Curve.keys.Length > 0)
            {
                animationCurveKeys = prop.Curve.keys;
            }
            else // in case curve has no keys
            {
                // With an empty curve, a two-key ramp from (0,0) to (1,1) with flat outer tangents
                // is used instead.
                animationCurveKeys = new Keyframe[]
                {
                    new Keyframe(0, 0, 0, 1),
                    new Keyframe(1, 1, 1, 0)
                };
            }

            // Tangents are slopes. After stretching time by the duration and value by delta, each
            // slope must be multiplied by delta divided by duration to keep the same shape.
            float delta = end - start;

            // Unity compute speed = 1 / totalTime
            // but as we define our own duration, we have to modifu the speed of keys
            float animationSpeed = delta / animationDuration;

            AnimationCurve animationCurve = new AnimationCurve();

            for (int i = 0; i < animationCurveKeys.Length; i++)
            {
                Keyframe key = animationCurveKeys[i];

                // For example, with start 10, end 30 and duration 2, the key (1, 1, in-tangent 1)
                // becomes time 2, value 30 and in-tangent 10. The key's weights and weighted mode
                // are kept.
                Keyframe newKeyframe = new Keyframe(key.time * animationDuration, start + (delta * key.value), key.inTangent * animationSpeed, key.outTangent * animationSpeed, key.inWeight, key.outWeight);
                newKeyframe.weightedMode = key.weightedMode;

                animationCurve.AddKey(newKeyframe);
            }

            // The delay is added after scaling, so the eased part runs from the delay to the delay
            // plus duration.
            return AddStartDelay(animationCurve, animationDelay);
        }

        /// <summary>
        /// Two keys with the same value, lasting totalDuration, hold a channel constant.
        /// </summary>
        private static AnimationCurve ComputeLinearCurve(float value, float totalDuration)
        {
            return new AnimationCurve(new Keyframe[]
            {
                new Keyframe(0, value),
                new Keyframe(totalDuration, value)
            });
        }

        /// <summary>
        /// Shifts every key later by timeOffset and adds a key at time 0 with the first value, so
        /// the channel holds its start value during the delay. For example, keys at 0 and 2 with an
        /// offset of 0.5 become keys at 0, 0.5 and 2.5.
        /// </summary>
        private static AnimationCurve AddStartDelay(AnimationCurve animationCurve, float timeOffset)
        {
            // A zero or negative delay, including the -1 default of ApplyCurve, or an empty curve,
            // returns the curve unchanged.
            if (timeOffset <= 0 || animationCurve.keys.Length == 0)
            {
                return animationCurve;
            }

            Keyframe[] oldKeys = animationCurve.keys;

            int count = oldKeys.Length;

            AnimationCurve newAnimationCurve = new AnimationCurve();

            newAnimationCurve.AddKey(new Keyframe(0, oldKeys[0].value, 0, 0));

            for (int i = 0; i < count; i++)
            {
                // The shifted first key gets a zero in-tangent so it joins the flat hold smoothly;
                // the new keys take only the time, value and two tangents of the old keys.
                Keyframe newKey = new Keyframe(oldKeys[i].time + timeOffset, oldKeys[i].value, i == 0 ? 0 : oldKeys[i].inTangent, oldKeys[i].outTangent);
                newAnimationCurve.AddKey(newKey);
            }

            return newAnimationCurve;
        }

        /// <summary>
        /// Outer coroutine: waits one frame if the component is not initialized yet, then replaces
        /// any running playback coroutine with a new one whose handle is kept.
        /// </summary>
        private IEnumerator ExecuteGeneratedAnimation(GeneratedAnimation generatedAnimation, bool playBackwards, float overrideStartingTime)
        {
            if (!_initialized)
            {
                yield return null;
            }

            // Stopping the previous handle first means that only one DelayedExecutionCoroutine can
            // wait on the clip and send completed events.
            StopAnimationCoroutine();
            _animationCoroutine = StartCoroutine(DelayedExecutionCoroutine(generatedAnimation, playBackwards, overrideStartingTime));
        }

        /// <summary>
        /// Common entry for every play path. A default starting time of -1 means start at the
        /// clip's beginning or end, depending on the direction.
        /// </summary>
        private void TryStopCurrentAndExecuteNewAnimation(GeneratedAnimation generatedAnimation, bool playBackwards, float overrideStartingTime = -1)
        {
            // A running entry whose CanBeStopped is false is not stopped; the new entry's
            // coroutine is still started and takes over the current-playing fields.
            if (_currentPlayingAnimation != null && _currentPlayingAnimation.CanBeStopped)
            {
                Stop();
            }

            if (generatedAnimation != null)
            {
                // This wrapper coroutine is started without keeping its handle; only the inner
                // coroutine it starts is tracked.
                StartCoroutine(ExecuteGeneratedAnimation(generatedAnimation, playBackwards, overrideStartingTime));
            }
        }

        /// <summary>
        /// Returns the first entry with the given trigger in list order, or null.
        /// </summary>
        private GeneratedAnimation FindAnimationOfType(GeneratedAnimation.TriggerType trigger)
        {
            int count = _generatedAnimations.Count;

            for (int i = 0; i < count; i++)
            {
                GeneratedAnimation animation = _generatedAnimations[i];

                if (animation.Trigger == trigger)
                {
                    return animation;
                }
            }

            return null;
        }

        /// <summary>
        /// Matches only ScriptCalled entries, so an Id on an entry with another trigger is not
        /// found here.
        /// </summary>
        private GeneratedAnimation FindAnimationByID(string animationID)
        {
            int count = _generatedAnimations.Count;

            for (int i = 0; i < count; i++)
            {
                GeneratedAnimation animation = _generatedAnimations[i];

                if (animation.Trigger == GeneratedAnimation.TriggerType.ScriptCalled && animation.Id == animationID)
                {
                    return animation;
                }
            }

            return null;
        }

        /// <summary>
        /// Used for the OnEnable trigger. It does nothing when no entry has that trigger.
        /// </summary>
        private void ExecuteFirstAnimationOfType(GeneratedAnimation.TriggerType trigger, bool playBackwards)
        {
            var animation = FindAnimationOfType(trigger);

            if (animation != null)
            {
                TryStopCurrentAndExecuteNewAnimation(animation, playBackwards);
            }
        }

        /// <summary>
        /// Marks the entry as both current and last, plays its clip in the chosen direction, and
        /// for one-shot clips waits for the end to record the finishing time and send completed
        /// events.
        /// </summary>
        private IEnumerator DelayedExecutionCoroutine(GeneratedAnimation generatedAnimation, bool playBackwards, float overrideStartingTime)
        {
            _currentPlayingAnimation = generatedAnimation;
            _lastPlayedAnimation = generatedAnimation;

            // The started event is sent before the clip check, so it fires even when the entry has
            // no clip, and in that case no completed event follows.
            generatedAnimation.SendStartedEvent();

            if (_animation.GetClip(generatedAnimation.Id) == null)
            {
                yield break;
            }

            AnimationState animationState = _animation[generatedAnimation.Id];

            // Speed -1 runs the clip backwards. Without an override, a backward play starts at the
            // clip length and a forward play at 0.
            float speed = playBackwards ? -1 : 1;
            float time;

            // Zero is a valid override, so only negative values such as the -1 default fall back
            // to the directional start.
            if (overrideStartingTime >= 0)
            {
                time = overrideStartingTime;
            }
            else
            {
                time = playBackwards ? animationState.length : 0;
            }

            animationState.speed = speed;
            animationState.time = time;
            // Speed and time are set on the state before Play so the clip starts at the intended
            // position and direction.
            _animation.Play(generatedAnimation.Id);


            // Wait for the animation to stop.
            if (generatedAnimation.WrapMode != WrapMode.Loop && generatedAnimation.WrapMode != WrapMode.PingPong)
            {
                // Polls once per frame until the Animation component reports that nothing is
                // playing, so another clip playing on the same component also prolongs the wait.
                while (_animation.isPlaying)
                {
                    yield return null;
                }
            }
            else
            {

                // Looping and ping-pong clips never finish by themselves, so the coroutine ends
                // here. No completed events are sent and the entry stays marked as current until
                // Stop or a new play.
                yield break;
            }

            // Reads the speed at the end, which a resume may have flipped. A forward finish stores
            // the clip length and anything else stores 0, so a later resume in the other direction
            // starts from the right end.
            if (animationState.speed == 1)
            {
                _lastFinishedTime = animationState.length;
            }
            else
            {
                _lastFinishedTime = 0;
            }

            // The generic completed event comes first, followed by the event for the direction,
            // again read from the final speed.
            generatedAnimation.SendCompletedEvent();

            if (animationState.speed < 0)
            {
                generatedAnimation.SendCompletedBackwardsEvent();
            }
            else
            {
                generatedAnimation.SendCompletedForwardEvent();
            }

            // Cleared last so that handlers of the completed events still see this entry as the
            // one playing.
            _currentPlayingAnimation = null;
        }

        /// <summary>
        /// Target frame for ForceAnimationPosition: the clip's start or its end.
        /// </summary>
        private enum AnimationPosition { Begin, End }

        /// <summary>
        /// Puts an entry's pose at its first or last frame immediately, without playing it, and
        /// records that position as the point for a later resume.
        /// </summary>
        private void ForceAnimationPosition(string animationID, AnimationPosition animationPosition)
        {
            CheckInitialization();

            // A running entry that cannot be stopped blocks the force; the method returns without
            // sampling or sending events.
            if (_currentPlayingAnimation != null)
            {
                if (_currentPlayingAnimation.CanBeStopped)
                {
                    Stop();
                }
                else
                {
                    return;
                }
            }

            GeneratedAnimation generatedAnimation = TryGetGeneratedAnimation(animationID);

            if (generatedAnimation == null)
            {
                Logger.LogError(GetType().Name, "Can't find animation with trigger ScriptCalled and ID " + animationID);
                return;
            }

            // No clip will be running after this, so nothing is marked as current.
            _currentPlayingAnimation = null;

            if (_animation.GetClip(generatedAnimation.Id) == null)
            {
                return;
            }

            AnimationState animationState = _animation[generatedAnimation.Id];

            // Begin means time 0 and End means the clip length; this pose is the one applied by
            // Sample below.
            float time = animationPosition == AnimationPosition.Begin ? 0 : animationState.length;

            // The clip is not played; the state is enabled just long enough to sample the pose
            // at the forced time.
            animationState.enabled = true;
            animationState.weight = 1;
            animationState.time = time;
            _animation.Sample();
            animationState.enabled = false;

            // Recording the forced time lets a later resume continue from it. For example, after
            // ForceToEnd, ResumeBackwards plays back from the clip length.
            _lastPlayedAnimation = generatedAnimation;
            _lastFinishedTime = time;

            generatedAnimation.SendCompletedEvent();

            // Reaching the start is reported as a backward completion and reaching the end as a
            // forward completion, the same way a finished play is reported.
            if (animationPosition == AnimationPosition.Begin)
            {
                generatedAnimation.SendCompletedBackwardsEvent();
            }
            else
            {
                generatedAnimation.SendCompletedForwardEvent();
            }
        }

        /// <summary>
        /// Cancels the tracked playback coroutine, if any, and clears its handle so that it is not
        /// stopped twice.
        /// </summary>
        private void StopAnimationCoroutine()
        {
            if (_animationCoroutine != null)
            {
                StopCoroutine(_animationCoroutine);
                _animationCoroutine = null;
            }
        }
    }
}
