/*
 * Drives the Animator components found under a building's graphics from the building's phase. Init
 * stores the building and starts a coroutine that collects the animators that have a controller,
 * waits for them to initialize, and for the VehicleDock type sets the docked and pimped parameters
 * and the starting state. When the type is not None, it also listens for new graphics, which
 * restart the collection, and for phase changes, which play warm-up or shut-down and update the
 * parameters. _vehicleDocked and _vehiclePimped hold the last values pushed to the animators, so
 * phase changes only act on transitions. Destroy unsubscribes and drops the animators, and Pause
 * freezes or resumes them.
 */
using System;
using Drasario.Common;
using UnityEngine;

namespace Drasario.GCU3.Game.PerformanceShop
{
    [Serializable]
    public class BuildingAnimation
    {
        /// <summary>
        /// None still collects animators, so Pause works, but it does not react to phase changes.
        /// </summary>
        public enum Type
        {
            None,
            VehicleDock
        }

        public enum AnimationStates
        {
            WarmingUp,
            ShuttingDown,
            Working
        }

        public enum Parameters
        {
            VehicleDocked,
            VehiclePimped
        }

        /// <summary>
        /// Hashed once for all instances. The names must match the state names in the animator
        /// controllers; PlayAnimation skips any layer that lacks the state.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<AnimationStates, int> AnimationStatesHash = new()
        {
            {
                AnimationStates.WarmingUp, Animator.StringToHash("WarmUp")
            },
            {
                AnimationStates.ShuttingDown, Animator.StringToHash("ShutDown")
            },
            {
                AnimationStates.Working, Animator.StringToHash("Work")
            }
        };

        /// <summary>
        /// The names must match the bool parameters of the animator controllers.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<Parameters, int> ParametersHash = new()
        {
            {
                Parameters.VehicleDocked, Animator.StringToHash("VehicleDocked")
            },
            {
                Parameters.VehiclePimped, Animator.StringToHash("VehiclePimped")
            }
        };

        #region Members

        [SerializeField] private Type _type = Type.None;

        private IBuilding            _animatedBuilding;
        private System.Collections.Generic.List<Animator>     _animators;
        /// <summary>
        /// Kept so that a new collection, or Destroy, can stop a collection that is still waiting.
        /// </summary>
        private CoroutineEx          _reInitAnimatorsCoroutine;

        /// <summary>
        /// Cached values compared in OnPhaseChanged, so parameters and animations change only when
        /// the phase actually flips a flag.
        /// </summary>
        private bool                 _vehicleDocked;
        private bool                 _vehiclePimped;

        #endregion

        #region Properties

        public Type AnimationType
        {
            get => _type;
            set => _type = value;
        }

        #endregion

        #region PUBLIC API

        public void Init(IBuilding building)
        {
            _animatedBuilding = building;

            // Collection starts for every type; only the event subscriptions depend on
            // AnimationType.
            ReInitAnimators();

            if (AnimationType != Type.None)
            {
                _animatedBuilding.BuildingUpdated += OnBuildingUpdated;
                _animatedBuilding.PhaseChanged += OnPhaseChanged;
            }
        }

        /// <summary>
        /// Speed 0 freezes the animators and 1 resumes them. This does nothing while _animators is
        /// null, which is the case before the collection coroutine finishes and after Destroy.
        /// </summary>
        public void Pause(bool paused)
        {
            if (_animators == null)
            {
                return;
            }

            foreach (Animator animator in _animators)
            {
                animator.speed = paused ? 0 : 1;
            }
        }

        public void Destroy()
        {
            if (_animatedBuilding != null)
            {
                _animatedBuilding.BuildingUpdated -= OnBuildingUpdated;
                _animatedBuilding.PhaseChanged -= OnPhaseChanged;
            }

            _animatedBuilding = null;
            ClearAnimators();
        }

        #endregion

        #region PRIVATE API

        /// <summary>
        /// Clearing first drops the old list and stops any earlier collection still running, so
        /// only one coroutine at a time fills _animators.
        /// </summary>
        private void ReInitAnimators()
        {
            ClearAnimators();
            _reInitAnimatorsCoroutine = CoroutineManager.Start(InitAnimators());
        }

        private void ClearAnimators()
        {
            if (_animators != null)
            {
                _animators.Clear();
                _animators = null;
            }

            // Only a collection that has not finished is stopped; a finished handle is simply left
            // in place.
            if (_reInitAnimatorsCoroutine != null &&
                !_reInitAnimatorsCoroutine.IsDone)
            {
                CoroutineManager.Stop(_reInitAnimatorsCoroutine);
                _reInitAnimatorsCoroutine = null;
            }
        }

        private System.Collections.IEnumerator InitAnimators()
        {
            System.Collections.Generic.List<Animator> animators = GetAnimators();

            // Wait all animators to be initialized
            while (animators.Exists(animator => animator != null && !animator.isInitialized))
            {
                yield return null;
            }

            // Unity objects destroyed during the wait compare equal to null, so they are dropped
            // before the list is kept.
            animators.RemoveAll(animator => animator == null || animator.Equals(null));

            // With no animators left, _animators stays null, so Pause and phase changes are
            // ignored until a later GraphicsCreated event collects again.
            if (animators.Count == 0)
            {
                yield break;
            }

            _animators = animators;

            // The starting state comes from the current phase. Docked and pimped plays Work from a
            // random point between 0 and 1, so each animator starts at its own place. Docked but
            // not pimped plays WarmUp at normalized time 1, its end. When not docked, no state is
            // played.
            if (AnimationType == Type.VehicleDock)
            {
                _vehicleDocked = IsVehicleDocked(_animatedBuilding.ProfilePhase);
                _vehiclePimped = PerformanceShopExtensions.IsPimpingVehicle(_animatedBuilding.ProfilePhase);

                for (int i = 0; i < _animators.Count; i++)
                {
                    Animator animator = _animators[i];

                    animator.SetBool(ParametersHash[Parameters.VehicleDocked], _vehicleDocked);
                    animator.SetBool(ParametersHash[Parameters.VehiclePimped], _vehiclePimped);

                    if (_vehicleDocked)
                    {
                        if (_vehiclePimped)
                        {
                            PlayAnimation(animator, AnimationStatesHash[AnimationStates.Working], UnityEngine.Random.Range(0f, 1f));
                        }
                        else
                        {
                            PlayAnimation(animator, AnimationStatesHash[AnimationStates.WarmingUp], 1f);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Pimping phases also count as docked, so a pimped vehicle is always a docked one.
        /// </summary>
        private static bool IsVehicleDocked(BuildingPhase buildingPhase)
        {
            return buildingPhase == BuildingPhase.Functionning ||
                   PerformanceShopExtensions.IsPimpingVehicle(buildingPhase);
        }

        /// <summary>
        /// startTime is a normalized time. Every layer that has the state plays it; layers without
        /// it keep their current state.
        /// </summary>
        private void PlayAnimation(Animator animator, int wantedAnimationHash, float startTime)
        {
            for (int i = 0; i < animator.layerCount; i++)
            {
                if (animator.HasState(i, wantedAnimationHash))
                {
                    animator.Play(wantedAnimationHash, i, startTime);
                }
            }
        }

        private System.Collections.Generic.List<Animator> GetAnimators()
        {
            System.Collections.Generic.List<Animator> animators = new System.Collections.Generic.List<Animator>();

            if (_animatedBuilding.Graphics != null)
            {
                // Passing false leaves out animators on inactive objects; animators without a
                // controller are skipped because they have no states or parameters to drive.
                foreach (Animator animator in _animatedBuilding.Graphics.GetComponentsInChildren<Animator>(false))
                {
                    if (animator.runtimeAnimatorController != null)
                    {
                        animators.Add(animator);
                    }
                }
            }

            return animators;
        }

        #endregion

        #region CALLBACKS

        private void OnBuildingUpdated(IBuilding building, BuildingEventType eventType)
        {
            // this is the case when building object is loaded later
            // and needs to inject controllers
            if (eventType == BuildingEventType.GraphicsCreated)
            {
                // New graphics bring new animators, so the list is built again from scratch.
                ReInitAnimators();
            }
        }

        private void OnPhaseChanged(BuildingPhase newPhase, BuildingPhase oldPhase)
        {
            if (_animators == null)
            {
                return;
            }

            // Animators destroyed since the last event are purged before they are used.
            _animators.RemoveAll(animator => animator == null || animator.Equals(null));

            if (_animators.Count == 0)
            {
                return;
            }

            if (AnimationType == Type.VehicleDock)
            {
                // Becoming docked plays WarmUp, and becoming undocked plays ShutDown. Only layer
                // 0's current state decides the start time.
                if (_vehicleDocked != IsVehicleDocked(newPhase))
                {
                    _vehicleDocked = !_vehicleDocked;

                    foreach (Animator animator in _animators)
                    {
                        AnimatorStateInfo stateInfo = animator.GetCurrentAnimatorStateInfo(0);

                        int wantedAnimationHash = _vehicleDocked ? AnimationStatesHash[AnimationStates.WarmingUp] : AnimationStatesHash[AnimationStates.ShuttingDown];
                        int restartAnimationHash = _vehicleDocked ? AnimationStatesHash[AnimationStates.ShuttingDown] : AnimationStatesHash[AnimationStates.WarmingUp];

                        float startTime = 0f;

                        // If the opposite animation is playing, the new one starts at the mirrored
                        // point. For example, a ShutDown at normalized time 0.3 when the vehicle
                        // docks starts WarmUp at 0.7. A time of 1 or more is clamped, which gives
                        // a start of 0.
                        if (stateInfo.shortNameHash == restartAnimationHash)
                        {
                            // inverse normalized time to have warm up to start at normalized time 0
                            startTime = 1f - Mathf.Clamp01(stateInfo.normalizedTime);
                        }

                        PlayAnimation(animator, wantedAnimationHash, startTime);

                        animator.SetBool(ParametersHash[Parameters.VehicleDocked], _vehicleDocked);
                    }
                }

                // Tracked apart from docking. Only the parameter is set here, and no state is
                // played directly.
                if (_vehiclePimped != PerformanceShopExtensions.IsPimpingVehicle(newPhase))
                {
                    _vehiclePimped = !_vehiclePimped;

                    foreach (Animator animator in _animators)
                    {
                        animator.SetBool(ParametersHash[Parameters.VehiclePimped], _vehiclePimped);
                    }
                }
            }
        }

        #endregion
    }
}
