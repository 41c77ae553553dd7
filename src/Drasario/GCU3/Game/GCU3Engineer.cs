/*
 * Drives one engineer character through a finite state machine of seven states: Awake builds and
 * initializes the machine, each enable starts it in Idle, and Update and LateUpdate tick it with a
 * shared time step that drops to zero while frozen. Callers steer the engineer by giving it a work
 * assignment, asking for an idle activity, or sending it wandering. Each of these sets a target on
 * the roaming state, then either goes through LeavingPOI first, when the active state is
 * controlled by a POI, or switches straight to Roaming. The engineer's current POI is occupied and
 * released through a POI provider, and its status events are watched while it is held.
 */
using System;
using Drasario.Common;
using Drasario.Core.FiniteStateMachine;
using Drasario.GCU3.Game.Engineers.States;
using UnityEngine;
using UnityEngine.AI;

namespace Drasario.GCU3.Game
{
    public sealed class GCU3Engineer : MonoBehaviour
    {
        /// <summary>
        /// Started on every enable and stopped on every disable; Freeze toggles its Animator.
        /// </summary>
        [SerializeField]
        private Engineers.GCU3EngineerAnimationHandler _animationHandler = new Engineers.GCU3EngineerAnimationHandler();
        public Engineers.GCU3EngineerAnimationHandler AnimationHandler => _animationHandler;

        /// <summary>
        /// Serialized by reference so the inspector can pick the implementation; ZoningRestriction
        /// prefers the runtime override when one is set.
        /// </summary>
        [SerializeReference]
        [SerializeReferenceDropdown]
        private Engineers.IZoningRestriction _zoningRestriction;


        /// <summary>
        /// Per-state tuning values, each exposed only through a read-only property.
        /// </summary>
        [SerializeField]
        private GCU3EngineerIdleStateParameters _idleParameters = new GCU3EngineerIdleStateParameters();
        public GCU3EngineerIdleStateParameters IdleParameters => _idleParameters;

        [SerializeField]
        private GCU3EngineerRoamingStateParameters _roamingParameters = new GCU3EngineerRoamingStateParameters();
        public GCU3EngineerRoamingStateParameters RoamingParameters => _roamingParameters;

        [SerializeField]
        private GCU3EngineerWorkingStateParameters _workingParameters = new GCU3EngineerWorkingStateParameters();
        public GCU3EngineerWorkingStateParameters WorkingParameters => _workingParameters;

        [SerializeField]
        private GCU3EngineerRecreativeStateParameters _recreativeParameters = new GCU3EngineerRecreativeStateParameters();
        public GCU3EngineerRecreativeStateParameters RecreativeParameters => _recreativeParameters;

        /// <summary>
        /// Set once in Update and reused by LateUpdate, so both ticks of a frame get the same step,
        /// which is zero while frozen.
        /// </summary>
        private float _deltaTime;
        private bool _frozen;
        public bool Frozen => _frozen;

        /// <summary>
        /// The state objects are kept as fields so the engineer can call into them directly and
        /// compare them against the machine's active state.
        /// </summary>
        private FiniteStateMachine _engineerFSM;
        GCU3EngineerIdleState _idleState;
        GCU3EngineerRoamingState _roamingState;
        GCU3EngineerWorkingState _workingState;
        GCU3EngineerRecreativeState _recreativeState;

        GCU3EngineerLeavingPOIState _leavingPOIState;
        GCU3EngineerPOIDestroyedState _POIDestroyedState;
        GCU3EngineerCannotReachPOIState _cannotReachPOIState;

        /// <summary>
        /// Values are the integer ids given to the machine; ordinary activities sit at 0 to 30 and
        /// the interruption states at 100 and up.
        /// </summary>
        public enum States : byte
        {
            Idle = 0,
            Roaming = 10,
            Working = 20,
            Recreative = 30,
            LeavingPOI = 100,
            POIDestroyed = 101,
            CannotReachPOI = 102
        }

        Engineers.IZoningRestriction _overrideZoningRestriction;
        /// <summary>
        /// For example, after OverrideZoningRestriction(x) this returns x, and after
        /// OverrideZoningRestriction(null) it returns the serialized restriction again.
        /// </summary>
        public Engineers.IZoningRestriction ZoningRestriction => _overrideZoningRestriction ?? _zoningRestriction;

        /// <summary>
        /// May be null; then TryChosePOIByUsage returns false and occupancy bookkeeping in
        /// SetCurrentPOI is skipped.
        /// </summary>
        Engineers.IEngineerPOIProvider _engineerPOIProvider;

        Engineers.IEngineerPOI _currentPOI;
        public Engineers.IEngineerPOI CurrentPOI => _currentPOI;
        /// <summary>
        /// Reads the working state, so it is valid only after Awake has built the machine.
        /// </summary>
        public bool IsAssignedForWork => _workingState.WorkPOIProvider != null;

        public GCU3EngineerRoamingState RoamingState => _roamingState;
        public GCU3EngineerLeavingPOIState LeavingPOIState => _leavingPOIState;
        public GCU3EngineerPOIDestroyedState POIDestroyedState => _POIDestroyedState;
        public GCU3EngineerCannotReachPOIState CannotReachPOIState => _cannotReachPOIState;

        /// <summary>
        /// The machine must be built and initialized here, before OnEnable starts it.
        /// </summary>
        private void Awake()
        {
            _engineerFSM = BuildFiniteStateMachine();
            _engineerFSM.Initialize();
        }

        private void OnEnable()
        {
            _animationHandler.Start();

            _engineerFSM.Start((int)States.Idle);
        }

        private void Update()
        {
            _deltaTime = _frozen ? 0 : Time.deltaTime;

            _engineerFSM.OnUpdate(_deltaTime);
        }

        private void LateUpdate()
        {
            _engineerFSM.OnLateUpdate(_deltaTime);
        }

        private void OnDisable()
        {
            _engineerFSM.Stop();
            _animationHandler.Stop();
        }

        /// <summary>
        /// Clears the POI before the provider reference is dropped, so the spot is still released
        /// and the status handler unsubscribed.
        /// </summary>
        private void OnDestroy()
        {
            SetCurrentPOI(null);
            _overrideZoningRestriction = null;

            _idleState = null;
            _roamingState = null;
            _workingState = null;
            _recreativeState = null;

            _leavingPOIState = null;
            _POIDestroyedState = null;
            _cannotReachPOIState = null;

            _engineerFSM?.Delete();
            _engineerFSM = null;
            _engineerPOIProvider = null;
        }

        /// <summary>
        /// Returns early when the flag is unchanged. Freezing only disables the Animator; the
        /// machine keeps ticking, but with zero delta time.
        /// </summary>
        internal void Freeze(bool freeze)
        {
            if (freeze == _frozen)
            {
                return;
            }

            _frozen = freeze;

            AnimationHandler.Animator.enabled = !_frozen;
        }

        /// <summary>
        /// Passing null falls back to the serialized restriction.
        /// </summary>
        public void OverrideZoningRestriction(Engineers.IZoningRestriction zoningRestriction)
        {
            _overrideZoningRestriction = zoningRestriction;
        }

        public void SetPOIProvider(Engineers.IEngineerPOIProvider engineerPOIProvider)
        {
            _engineerPOIProvider = engineerPOIProvider;
        }

        /// <summary>
        /// The provider is stored before anything else so TryResumeOngoingWork sees it through
        /// IsAssignedForWork. The state changes only on a mismatch: working with the assignment
        /// cleared leads to an idle activity, and not working with a new assignment tries to resume
        /// work. Replacing one provider with another while working leaves the current state alone.
        /// </summary>
        public void SetWorkingAssignement(Engineers.IEngineerPOIProvider workingPOIProvider)
        {
            _workingState.SetPOIProvider(workingPOIProvider);

            bool newAssignmentHasWork = workingPOIProvider != null;
            bool wasWorking = _workingState.IsActive;

            // Previous and new assignment doesn't correspond. Adjust current state accordingly
            if (newAssignmentHasWork != wasWorking)
            {
                if(wasWorking)
                {
                    GoToAnyIdleActivity();
                }
                else
                {
                    TryResumeOngoingWork();
                }
            }
        }

        public Engineers.IEngineerPOIProvider GetWorkingAssignement()
        {
            return _workingState.WorkPOIProvider;
        }

        /// <summary>
        /// This is not meant to be used in normal gameplay, which would rather use state functionalities
        /// </summary>
        /// <param name="worldPosition">World space transform position for this engineer</param>
        /// <param name="worldRotation">World space transform rotation for this engineer, somme parts of the code may use it and others may override it, so for best results don't depend to heavily on it being valid over one frame</param>
        public void SetPositionAndRotation(Vector3 worldPosition, Quaternion worldRotation)
        {
            transform.position = worldPosition;
            transform.rotation = worldRotation;
        }

        /// <summary>
        /// Drops the current POI, then roams to a target from the zoning restriction, or to the
        /// current position when there is none, ending in Idle within 1 m.
        /// </summary>
        [ContextMenu("Go Walking Randomly")]
        public void GoWanderRandom()
        {
            SetCurrentPOI(null);
            GotoLocation(ZoningRestriction?.ChoseRoamingTargetLocation() ?? transform.position,
                GCU3Engineer.States.Idle, 1f);
        }

        /// <summary>
        /// With no provider the current POI is kept. Otherwise the lookup result is always
        /// assigned, so a failed lookup also releases the POI the engineer held.
        /// </summary>
        public bool TryChosePOIByUsage(Engineers.EngineerPOIUsageFlags usageFlags)
        {
            if (_engineerPOIProvider == null)
            {
                return false;
            }

            Engineers.IEngineerPOI chosenPOI = _engineerPOIProvider.GetFreePOI(usageFlags);
            SetCurrentPOI(chosenPOI);

            return chosenPOI != null;
        }

        /// <summary>
        /// Returns false and leaves the current POI untouched when there is no assignment or the
        /// working state offers no POI.
        /// </summary>
        public bool TryResumeOngoingWork()
        {
            if(IsAssignedForWork)
            {
                Engineers.IEngineerPOI chosenPOI = _workingState.ChoseWorkPOI();

                if(chosenPOI != null)
                {
                    SetCurrentPOI(chosenPOI);
                    GotoCurrentPOI(GCU3Engineer.States.Working);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A Nothing pick, or a usage with no free POI, falls back to wandering at random.
        /// </summary>
        public void GoToAnyIdleActivity()
        {
            var choseUsage = _idleState.ActivityPicker.WeightedRandom();

            if (choseUsage != Engineers.EngineerPOIUsageFlags.Nothing && TryChosePOIByUsage(choseUsage))
            {
                GotoCurrentPOI(GCU3Engineer.States.Recreative);
            }
            else
            {
                GoWanderRandom();
            }
        }

        FiniteStateMachine BuildFiniteStateMachine()
        {
            FiniteStateMachine fsm = new FiniteStateMachine(int.MinValue, 8);

            // Defining States
            _idleState = new GCU3EngineerIdleState(this, (int)States.Idle);
            _roamingState = new GCU3EngineerRoamingState(this, (int)States.Roaming);
            // Working and recreative states also receive the LeavingPOI id.
            _workingState = new GCU3EngineerWorkingState(this, (int)States.Working, (int)States.LeavingPOI);
            _recreativeState = new GCU3EngineerRecreativeState(this, (int)States.Recreative, (int)States.LeavingPOI);

            _leavingPOIState = new GCU3EngineerLeavingPOIState(this, (int)States.LeavingPOI);
            _POIDestroyedState = new GCU3EngineerPOIDestroyedState(this, (int)States.POIDestroyed);
            _cannotReachPOIState = new GCU3EngineerCannotReachPOIState(this, (int)States.CannotReachPOI);

            fsm.AddState(_idleState);
            fsm.AddState(_roamingState);
            fsm.AddState(_workingState);
            fsm.AddState(_recreativeState);

            fsm.AddState(_leavingPOIState);
            fsm.AddState(_POIDestroyedState);
            fsm.AddState(_cannotReachPOIState);

            // Defines States Per Activity
            fsm.AddTransition(_idleState, _roamingState);               // Pick next location

            fsm.AddTransition(_roamingState, _idleState);               // Go Idle        - No POI in range
            fsm.AddTransition(_roamingState, _workingState);            // Going to Work  - Nearby POI free
            fsm.AddTransition(_roamingState, _recreativeState);         // Rec location reached     - Nearby POI free
            fsm.AddTransition(_roamingState, _POIDestroyedState);       // Rec location destroyed
            fsm.AddTransition(_roamingState, _cannotReachPOIState);     // Target location cannot be reached

            fsm.AddTransition(_leavingPOIState, _idleState);            // Go Idle
            fsm.AddTransition(_leavingPOIState, _roamingState);         // Try Reaching an other POI, mostly used at destination change
            fsm.AddTransition(_leavingPOIState, _POIDestroyedState);   // POI destroyed while engineer is comming back 

            // Interruptions are leaving units
            fsm.AddTransition(_workingState, _leavingPOIState);         // Interruption
            fsm.AddTransition(_recreativeState, _leavingPOIState);      // Interruption

            fsm.AddTransition(_workingState, _POIDestroyedState);       // POI destroyed    - Working State
            fsm.AddTransition(_recreativeState, _POIDestroyedState);    // POI destroyed    - Recreative State

            fsm.AddTransition(_POIDestroyedState, _idleState);          // Try to find any available activity
            fsm.AddTransition(_cannotReachPOIState, _roamingState);     // Try to set a different target location

            return fsm;
        }

        /// <summary>
        /// The target is set before any transition so the next state can read it. From a
        /// POI-controlled state the engineer first goes through LeavingPOI, which has an edge on to
        /// Roaming; if it is already leaving, only the target is replaced.
        /// </summary>
        void GotoLocation(Vector3 position, States targetState, float validPositionMaxDistance = 1f)
        {
            _roamingState.SetTarget(position, validPositionMaxDistance, targetState);

            if (IsUnderPOIControl())
            {
                if (_engineerFSM.ActiveState != _leavingPOIState)
                {
                    _engineerFSM.TryTransitionToState((int)States.LeavingPOI);
                }
            }
            else
            {
                _engineerFSM.TryTransitionToState((int)States.Roaming);
            }
        }

        /// <summary>
        /// Same routing as GotoLocation, but with a POI as the target; calling it with no current
        /// POI throws.
        /// </summary>
        void GotoCurrentPOI(States targetState)
        {
            if (CurrentPOI == null)
            {
                throw new NullReferenceException("GotoCurrentPOI must not be called if CurrentPOI is null !!");
            }

            _roamingState.SetTarget(CurrentPOI, targetState);

            if (IsUnderPOIControl())
            {
                if (_engineerFSM.ActiveState != _leavingPOIState)
                {
                    _engineerFSM.TryTransitionToState((int)States.LeavingPOI);
                }
            }
            else
            {
                _engineerFSM.TryTransitionToState((int)States.Roaming);
            }
        }

        /// <summary>
        /// Assigning the same POI again does nothing, so it is never occupied or subscribed twice.
        /// The old spot is unsubscribed and released before the new one is occupied and subscribed.
        /// With no provider the occupancy calls are skipped, but the status event is still watched.
        /// </summary>
        void SetCurrentPOI(Engineers.IEngineerPOI chosenPOI)
        {
            if (chosenPOI == _currentPOI)
            {
                return;
            }

            if(_currentPOI != null)
            {
                _currentPOI.StatusChanged -= OnCurrentSpotStatusChanged;
                _engineerPOIProvider?.ReleasePOI(_currentPOI, this);
            }

            _currentPOI = chosenPOI;

            if (_currentPOI != null)
            {
                _engineerPOIProvider?.OccupyPOI(_currentPOI, this);
                _currentPOI.StatusChanged += OnCurrentSpotStatusChanged;
            }
        }

        /// <summary>
        /// True when the active state implements the POI-controlled state interface, which decides
        /// whether moves must pass through LeavingPOI.
        /// </summary>
        bool IsUnderPOIControl()
        {
            return _engineerFSM.ActiveState is Engineers.States.IControlledByPOIEngineerFSMState;
        }

        void OnCurrentSpotStatusChanged(Engineers.EngineerPOIStatus status)
        {
            switch(status)
            {
                // Inaccessible keeps the current spot; only destruction drops it, and any other
                // status throws.
                case Engineers.EngineerPOIStatus.Invalid_Inaccessible:
                    break;
                // Clearing through SetCurrentPOI also unsubscribes this handler and releases the
                // spot; no state transition is requested here.
                case Engineers.EngineerPOIStatus.Invalid_Destroyed:
                    SetCurrentPOI(null);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(status), status, null);
            }
        }
    }

}
