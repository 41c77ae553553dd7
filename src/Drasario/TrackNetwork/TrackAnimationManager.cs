/*
 * Manages the animated parts of a deformed track at play time: a static hook on track pre-deform
 * creates or resets a manager on the track outside editor mode, which then records installed
 * blocks, instantiates animated block models, and collects round-about sign animators and distance
 * triggers. Each frame, once the track is deformed, Update follows the plugin's race mode status,
 * drives the spline agent manager from the main vehicle's position and polls every registered
 * trigger while starting or running. Entering Running, or a restart event, rewinds triggers,
 * Animation components and particle systems. Pause and resume events freeze and restore animators,
 * animation speeds and particle systems, with Pause storing state that Resume reads back.
 */
using Drasario.Common;
using Drasario.RoadGraph;
using Drasario.Serialization;
using Drasario.TrackCommon;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.TrackNetwork
{
    [StaticConstructorAttribute]
    public class TrackAnimationManager : TrackPartComponent
    {
        #region Animations
        /// <summary>
        /// Animators of the round-about sign on block 1 and on the second-to-last block, filled by
        /// AddAnimation and switched by the two Enable...RoundAboutSignAnimations properties and by
        /// Resume.
        /// </summary>
        List<Animator> _firstRoundAboutSignAnimations;
        List<Animator> _lastRoundAboutSignAnimations;
        #endregion

        #region Triggers
        /// <summary>
        /// Triggers registered by AddTrigger; each one's agent is also added to _agentManager, and
        /// all of them are polled by Update and reset by Restart.
        /// </summary>
        List<TrackAnimationTrigger> _triggers;
        #endregion

        /// <summary>
        /// Indices of blocks installed outside editor mode, recorded by BlockPostInstallEvent;
        /// AddAnimation returns null for any block listed here, so this manager instantiates no
        /// models for a block once it has installed.
        /// </summary>
        List<int> _installedBlocks;

        List<Renderer> _renderersCache;
        /// <summary>
        /// Scratch lists reused to collect components without allocating; each method that fills
        /// one clears it after its loop so the next call starts empty.
        /// </summary>
        List<Animator> _animatorsCache;
        List<Animation> _animationsCache;
        /// <summary>
        /// Speeds of each AnimationState, in enumeration order, for every Animation that was
        /// enabled when Pause ran; Resume writes them back in the same order and then empties the
        /// dictionary.
        /// </summary>
        Dictionary<Animation, float[]> _animationDataCache;
        List<ParticleSystem> _particleSystemsCache;
        MaterialPropertyBlock _materialPropertiesCache;
        /// <summary>
        /// Tracks TriggerAgent instances along the track's road graph; Update feeds it the main
        /// vehicle's position each frame.
        /// </summary>
        SplineAgentManager<RoadNode, RoadArc> _agentManager;

        #region Debug
        bool _showDebug;
        #endregion

        #region Race
        /// <summary>
        /// Starts as Editing so that the first differing status seen by Update subscribes
        /// RestartRaceEvent; it also gates EnableAnimators and EnableAnimations.
        /// </summary>
        TrackRaceModeStatus _raceModeStatus = TrackRaceModeStatus.Editing;
        #endregion

        #region EnableFirstRoundAboutSignAnimations
        bool _enableFirstRoundAboutSignAnimations = true;

        public bool ShowDebug
        {
            get { return _showDebug; }
            set { _showDebug = value; }
        }
        #endregion

        #region EnableLastRoundAboutSignAnimations
        bool _enableLastRoundAboutSignAnimations = true;
        #endregion

        /// <summary>
        /// Runs once for the type and attaches PreDeformTrack to the static pre-deform event, so
        /// every track deformed outside editor mode gets a manager before it deforms.
        /// </summary>
        static TrackAnimationManager()
        {
            TrackDeformer.StaticPreDeformEvent += PreDeformTrack;
        }

        /// <summary>
        /// Block.PostInstallEvent is static, so this handler hears installs of every block, and it
        /// records the index only outside editor mode.
        /// </summary>
        void BlockPostInstallEvent(Block block, DeformContext context)
        {
            if (!TrackTools.EditorMode)
            {
                _installedBlocks.Add(block.Index);
            }
        }

        /// <summary>
        /// GetOrAddComponent reuses an existing manager, so Create can run again on the same one;
        /// it removes its event handlers before adding them again.
        /// </summary>
        static void PreDeformTrack(Track track, DeformContext context)
        {
            if (!TrackTools.EditorMode)
            {
                track.GetOrAddComponent<TrackAnimationManager>().Create(track);
            }
        }

        /// <summary>
        /// Reallocates every list and the agent manager, so signs, triggers and installed block
        /// indices gathered before a call are lost.
        /// </summary>
        void Create(Track track)
        {
            Block.PostInstallEvent -= BlockPostInstallEvent;
            Block.PostInstallEvent += BlockPostInstallEvent;
            _installedBlocks = new List<int>(track.Blocks.Count);

            _firstRoundAboutSignAnimations = new List<Animator>(16);
            _lastRoundAboutSignAnimations = new List<Animator>(16);
            _triggers = new List<TrackAnimationTrigger>(64);
            _renderersCache = new List<Renderer>(64);
            _animatorsCache = new List<Animator>(64);
            _animationsCache = new List<Animation>(64);
            _animationDataCache = new Dictionary<Animation, float[]>(64);
            _particleSystemsCache = new List<ParticleSystem>(64);
            _materialPropertiesCache = new MaterialPropertyBlock();
            _agentManager = new SplineAgentManager<RoadNode, RoadArc>((Graph<RoadNode, RoadArc>) track.RoadGraph);
            //Track envelope + return to pits
            _agentManager.MaxDistance = 300f;

            TrackPlugin.Proxy.PauseRaceEvent -= PauseRaceEvent;
            TrackPlugin.Proxy.PauseRaceEvent += PauseRaceEvent;
        }

        /// <summary>
        /// Removes the static block handler and both plugin handlers so a destroyed manager is no
        /// longer called; removing RestartRaceEvent when Update never added it does nothing.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();

            Block.PostInstallEvent -= BlockPostInstallEvent;
            _installedBlocks = null;

            _firstRoundAboutSignAnimations = null;
            _lastRoundAboutSignAnimations = null;
            _triggers = null;
            _renderersCache = null;
            _animatorsCache = null;
            _animationsCache = null;
            _materialPropertiesCache = null;
            _agentManager = null;

            Drasario.TrackCommon.TrackPlugin.Proxy.PauseRaceEvent -= PauseRaceEvent;
            Drasario.TrackCommon.TrackPlugin.Proxy.RestartRaceEvent -= RestartRaceEvent;
        }

        /// <summary>
        /// The setter stores the flag and sends On or Off to the last sign's animators; while the
        /// status is Finishing, Running or Editing it sends Off even for true. Resume also reads
        /// the flag to keep these animators disabled.
        /// </summary>
        public bool EnableLastRoundAboutSignAnimations
        {
            get
            {
                return _enableLastRoundAboutSignAnimations;
            }
            set
            {
                _enableLastRoundAboutSignAnimations = value;
                EnableAnimators(_lastRoundAboutSignAnimations, value, true);
            }
        }

        /// <summary>
        /// Same as EnableLastRoundAboutSignAnimations, for the sign on block 1.
        /// </summary>
        public bool EnableFirstRoundAboutSignAnimations
        {
            get
            {
                return _enableFirstRoundAboutSignAnimations;
            }
            set
            {
                _enableFirstRoundAboutSignAnimations = value;
                EnableAnimators(_firstRoundAboutSignAnimations, value, true);
            }
        }

        /// <summary>
        /// Ignored until Create has allocated the lists; otherwise the trigger and its agent are
        /// registered together, so trigger.Agent must already be set.
        /// </summary>
        public void AddTrigger(TrackAnimationTrigger trigger)
        {
            if(_triggers != null)
            {
                _triggers.Add(trigger);
                _agentManager.AddAgent(trigger.Agent);
            }
        }

        /// <summary>
        /// Instantiates a compiled copy of the model under a new root named after the model, placed
        /// at the block position plus the given offset, and returns the instance rather than the
        /// root.
        /// </summary>
        public GameObject AddAnimation(BlockModel model, Block block, Vector3 position, Quaternion rotation, Vector3 scale)
        {
            // Blocks already installed in play mode are skipped and the caller gets null.
            if(_installedBlocks.Contains(block.Index))
            {
                return null;
            }

            var prefab = TrackTools.GetCompiledObject(model.GameObject);
            var modelRoot = new GameObject();
            var modelInstance = GameObject.Instantiate(prefab);
            modelInstance.transform.parent = modelRoot.transform;

            modelRoot.name = model.Name;

            modelRoot.transform.SetLocalMatrix(Matrix4x4.TRS(block.Transform.position + position, rotation, scale));

            // Only the instance gets the static flag; the new root object does not.
            if (prefab.isStatic)
            {
                modelRoot.transform.parent = block.RootMesh.transform;
                modelInstance.isStatic = true;
            }
            else
            {
                modelRoot.transform.parent = block.Track.Transform;
            }

            var signage = TrackRoadSignage.GetSignage(block.Track);
            var isFirstRoundAboutSign = false;
            var isLastRoundAboutSign = false;

            // A round-about model counts as the first sign on block 1 and as the last sign on the
            // block before the final one; with 12 blocks that is index 10. On a three-block track
            // Count - 2 is also 1, so that sign is marked only as first because the else-if is
            // skipped.
            if((model.GameObject == signage.RoundAboutLeftModel) || (model.GameObject == signage.RoundAboutRightModel))
            {
                if(block.Index == 1)
                {
                    isFirstRoundAboutSign = true;
                }
                else if(block.Index == (block.Track.Blocks.Count - 2))
                {
                    isLastRoundAboutSign = true;
                }
            }

            // Collects the animators of the whole new hierarchy, inactive ones included, into the
            // scratch list, which is cleared after the loop.
            modelRoot.GetComponentsInChildren(true, _animatorsCache);

            for(var i = 0; i < _animatorsCache.Count; ++i)
            {
                var animator = _animatorsCache[i];

                // Each sign animator starts enabled or disabled according to the current flag.
                if (isFirstRoundAboutSign)
                {
                    _firstRoundAboutSignAnimations.Add(animator);

                    animator.enabled = _enableFirstRoundAboutSignAnimations;
                }

                if (isLastRoundAboutSign)
                {
                    _lastRoundAboutSignAnimations.Add(animator);

                    animator.enabled = _enableLastRoundAboutSignAnimations;
                }
            }

            _animatorsCache.Clear();

            return modelInstance;
        }

        /// <summary>
        /// Resets every state to its first frame: each state is enabled at full weight just long
        /// enough for Sample to apply time 0 and then disabled, so the pose shows without the clip
        /// playing.
        /// </summary>
        public static void RewindAnimation(Animation animation)
        {
            foreach (AnimationState state in animation)
            {
                state.time = 0;
                state.enabled = true;
                state.weight = 1f;
                animation.Sample();
                state.enabled = false;
            }
        }

        /// <summary>
        /// Sends the On or Off trigger to each animator; enable becomes false whenever the status
        /// is Finishing, Running or Editing, so On is sent only in other statuses such as Starting.
        /// </summary>
        void EnableAnimators(List<Animator> animators, bool enable, bool rewindIfDisabled)
        {
            enable = enable && (_raceModeStatus != TrackRaceModeStatus.Finishing);
            enable = enable && (_raceModeStatus != TrackRaceModeStatus.Running);
            enable = enable && (_raceModeStatus != TrackRaceModeStatus.Editing);

            for (var i = 0; i < animators.Count; ++i)
            {
                var animator = animators[i];

                if (enable)
                {
                    animator.SetTrigger("On");
                }
                else
                {
                    animator.SetTrigger("Off");
                }
            }
        }

        /// <summary>
        /// Uses the same status gating as EnableAnimators; when disabling with rewindIfDisabled,
        /// the component is enabled first so that RewindAnimation can sample the first frame, and
        /// is then set to the final enable value.
        /// </summary>
        void EnableAnimations(List<Animation> animations, bool enable, bool rewindIfDisabled)
        {
            enable = enable && (_raceModeStatus != TrackRaceModeStatus.Finishing);
            enable = enable && (_raceModeStatus != TrackRaceModeStatus.Running);
            enable = enable && (_raceModeStatus != TrackRaceModeStatus.Editing);

            for (var i = 0; i < animations.Count; ++i)
            {
                var animation = animations[i];

                if(!enable && rewindIfDisabled)
                {
                    animation.enabled = true;

                    RewindAnimation(animation);
                }

                animation.enabled = enable;
            }
        }

        /// <summary>
        /// Does nothing until the track is deformed. A status change is handled before the early
        /// return so that transitions into Editing and Finished still run ChangeRaceModeStatus.
        /// </summary>
        protected override void Update()
        {
            base.Update();

            if(!_track.Deformer.Deformed)
            {
                return;
            }

            var raceModeStatus = TrackPlugin.Proxy.RaceModeStatus;
            if (raceModeStatus != _raceModeStatus)
            {
                // Leaving Editing subscribes the restart handler; remove-then-add keeps a single
                // subscription if the status returns to Editing and leaves it again.
                if (_raceModeStatus == TrackRaceModeStatus.Editing)
                {
                    TrackPlugin.Proxy.RestartRaceEvent -= RestartRaceEvent;
                    TrackPlugin.Proxy.RestartRaceEvent += RestartRaceEvent;
                }

                _raceModeStatus = raceModeStatus;
                ChangeRaceModeStatus(raceModeStatus);
            }
            
            if ((raceModeStatus == TrackRaceModeStatus.Editing) || (raceModeStatus == TrackRaceModeStatus.Finished))
            {
                //No trigger to update
                return;
            }

            // Agents and triggers update only in Starting and Running; any other status that gets
            // past the return above does nothing more. With no main vehicle the agent manager is
            // not updated, but triggers are still polled.
            if ((raceModeStatus == TrackRaceModeStatus.Starting) || (raceModeStatus == TrackRaceModeStatus.Running))
            {
                var mainVehicle = TrackPlugin.Proxy.MainVehicle;

                if(mainVehicle != null)
                {
                    _agentManager.MainAgentPosition = mainVehicle.transform.position;
                    _agentManager.Update();
                }

                for (var i = 0; i < _triggers.Count; ++i)
                {
                    _triggers[i].UpdateTrigger();
                }
            }
        }

        /// <summary>
        /// Only the switch to Running resets triggers and effects; every other change only updates
        /// _raceModeStatus in Update.
        /// </summary>
        void ChangeRaceModeStatus(TrackRaceModeStatus raceModeStatus)
        {
            if (raceModeStatus == TrackRaceModeStatus.Running)
            {
                Restart();
            }
        }

        /// <summary>
        /// Resets every trigger, rewinds every Animation under the track transform, inactive ones
        /// included, and stops and clears every loaded ParticleSystem, not only this track's,
        /// because Resources.FindObjectsOfTypeAll returns all of them.
        /// </summary>
        void Restart()
        {
            //Restart triggers
            for (var i = 0; i < _triggers.Count; ++i)
            {
                _triggers[i].Restart();
            }

            //Restart animations
            _track.Transform.GetComponentsInChildren(true, _animationsCache);
            for (var i = 0; i < _animationsCache.Count; ++i)
            {
                var animation = _animationsCache[i];

                animation.Rewind();
            }
            _animationsCache.Clear();

            //Restart particle systems
            var particleSystems = Resources.FindObjectsOfTypeAll(typeof(ParticleSystem)) as ParticleSystem[];
            _particleSystemsCache.AddRange(particleSystems);
            for (var i = 0; i < _particleSystemsCache.Count; ++i)
            {
                var particleSystem = _particleSystemsCache[i];

                particleSystem.Stop();
                particleSystem.Clear();
            }
            _particleSystemsCache.Clear();
        }

        void RestartRaceEvent()
        {
            Restart();
        }

        /// <summary>
        /// Handler for the plugin's pause event; true pauses and false resumes.
        /// </summary>
        void PauseRaceEvent(bool isPaused)
        {
            if(isPaused)
            {
                Pause();
            }
            else
            {
                Resume();
            }
        }

        /// <summary>
        /// Works from the track's root transform, so every component under that root is affected.
        /// It disables all animators, saves and then zeroes the speed of each state of enabled
        /// Animation components, and pauses playing particle systems. Each Pause must be followed
        /// by Resume before the next, because Dictionary.Add throws for an Animation that is still
        /// stored.
        /// </summary>
        void Pause()
        {
            if(Track == null)
            {
                return;
            }

            var trackRoot = this.Track.GameObject.transform.root;

            //Pause animators
            trackRoot.GetComponentsInChildren<Animator>(true, _animatorsCache);
            for (var i = 0; i < _animatorsCache.Count; ++i)
            {
                var animator = _animatorsCache[i];

                animator.enabled = false;
            }
            _animatorsCache.Clear();

            //Pause animations
            trackRoot.GetComponentsInChildren<Animation>(true, _animationsCache);
            for (var i = 0; i < _animationsCache.Count; ++i)
            {
                var animation = _animationsCache[i];

                // Disabled components are not stored, so Resume leaves their speeds as they are.
                if (animation.enabled)
                {
                    var speedList = new List<float>();
                    foreach (AnimationState state in animation)
                    {
                        speedList.Add(state.speed);
                        state.speed = 0;
                    }

                    _animationDataCache.Add(animation, speedList.ToArray());
                }
            }
            _animationsCache.Clear();

            //Pause particle systems
            var particleSystems = Resources.FindObjectsOfTypeAll(typeof(ParticleSystem)) as ParticleSystem[];
            _particleSystemsCache.AddRange(particleSystems);
            for (var i = 0; i < _particleSystemsCache.Count; ++i)
            {
                var particleSystem = _particleSystemsCache[i];

                // Only playing systems are paused; Resume plays every paused system, these and any
                // paused elsewhere.
                if (particleSystem.isPlaying)
                {
                    particleSystem.Pause();
                }
            }
            _particleSystemsCache.Clear();
        }

        /// <summary>
        /// Re-enables every animator under the root, including any that were disabled before Pause,
        /// except sign animators whose Enable flag is false.
        /// </summary>
        void Resume()
        {
            if (this.Track == null)
            {
                return;
            }

            //Resume animators
            this.Track.GameObject.transform.root.GetComponentsInChildren<Animator>(true, _animatorsCache);
            for (var i = 0; i < _animatorsCache.Count; ++i)
            {
                var resumeAnimator = true;
                var animator = _animatorsCache[i];
                if(!_enableFirstRoundAboutSignAnimations && _firstRoundAboutSignAnimations.Contains(animator))
                {
                    resumeAnimator = false;
                }
                if (!_enableLastRoundAboutSignAnimations && _lastRoundAboutSignAnimations.Contains(animator))
                {
                    resumeAnimator = false;
                }

                animator.enabled = resumeAnimator;
            }
            _animatorsCache.Clear();

            //Resume animations
            foreach (var m in _animationDataCache)
            {
                var animation = m.Key;
                var animationData = m.Value;

                var index = 0;
                foreach (AnimationState state in animation)
                {
                    state.speed = animationData[index];
                    ++index;
                }
            }
            _animationDataCache.Clear();

            //Resume particle systems
            var particleSystems = Resources.FindObjectsOfTypeAll(typeof(ParticleSystem)) as ParticleSystem[];
            _particleSystemsCache.AddRange(particleSystems);
            for (var i = 0; i < _particleSystemsCache.Count; ++i)
            {
                var particleSystem = _particleSystemsCache[i];

                if (particleSystem.isPaused)
                {
                    particleSystem.Play();
                }
            }
            _particleSystemsCache.Clear();
        }
    }
}
