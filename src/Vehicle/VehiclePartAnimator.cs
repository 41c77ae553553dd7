namespace Vehicle
{
    using System;
    using System.Collections.Generic;
    using Drasario.Common;
    using Drasario.Racing.Actor;
    using Drasario.Racing.Actor.VehicleActor;
    using Drasario.Racing.Catalogs;
    using UnityEngine;

    /// <summary>
    /// Base class for any animator that works with <see cref="VehicleActorPartAnimation"/>.
    /// </summary>
    [RequireComponent(typeof(VehicleActor))]
    public abstract class VehiclePartAnimator : MonoBehaviour
    {
        /// <summary>
        /// Used to manipulate a given parameter in every related animator of a specific part animator.
        /// </summary>
        public struct RuntimeParameter : IDeletable
        {
            private Animator _animator;
            private int _parameterHash;

            public Animator Animator => _animator;
            public int Hash => _parameterHash;

            public RuntimeParameter(Animator animator, int parameterHash)
            {
                _animator = animator;
                _parameterHash = parameterHash;
            }

            /// <summary>
            /// Only the animator reference is cleared, and because this is a struct, Delete affects
            /// only the copy it is called on.
            /// </summary>
            public void Delete()
            {
                _animator = null;
            }
        }

        private Dictionary<PartAnimatorParameter, List<RuntimeParameter>> _partAnimatorsParameters = new();
        /// <summary>
        /// Starts full so every parameter is pushed on the first Update after registration.
        /// </summary>
        private BitArray _freshParameters = BitArray.Full;

        /// <summary>
        /// Static, so the name-to-hash cache is shared by every part animator instance.
        /// </summary>
        private static Dictionary<string, int> AnimatorHashs = new();

        /// <summary>
        /// The vehicle actor.
        /// </summary>
        public VehicleActor VehicleActor => _vehicleActor;

        private VehicleActor _vehicleActor;

        /// <summary>
        /// Whether race mode is enabled. Race mode is enabled whenever the car starts to move back and forth between two points
        /// (example: countdown and when the race starts).
        /// </summary>
        [HideInInspector]
        public bool RaceModeEnabled
        {
            get => _raceModeEnabled;
            protected set
            {
                // Equal writes are ignored, so the animators are not called again with an
                // unchanged value.
                if (_raceModeEnabled != value)
                {
                    _raceModeEnabled = value;
                    SetFresh(PartAnimatorParameter.RaceMode, true);
                }
            }
        }

        /// <summary>
        /// The braking pedal position. Value between 0 and 1.
        /// </summary>
        [HideInInspector]
        public float BrakePedal
        {
            get => _brakePedal;
            protected set
            {
                if (_brakePedal != value)
                {
                    _brakePedal = value;
                    SetFresh(PartAnimatorParameter.BrakePedal, true);
                }
            }
        }
        
        /// <summary>
        /// The longitudinal speed.
        /// </summary>
        [HideInInspector]
        public float VehicleSpeed
        {
            get => _vehicleSpeed;
            protected set
            {
                if (_vehicleSpeed != value)
                {
                    _vehicleSpeed = value;
                    SetFresh(PartAnimatorParameter.Speed, true);
                }
            }
        }

        /// <summary>
        /// The vehicle direction. Value between -1 and 1 (left is -1 and right is 1).
        /// </summary>       
        [HideInInspector]
        public float Direction
        {
            get => _direction;
            protected set
            {
                if (_direction != value)
                {
                    _direction = value;
                    SetFresh(PartAnimatorParameter.Direction, true);
                }
            }
        }

        /// <summary>
        /// The lights or "Phare" of the vehicle.
        /// </summary>
        [HideInInspector]
        public int Headlights
        {
            get => _headlights;
            protected set
            {
                if (_headlights != value)
                {
                    _headlights = value;
                    SetFresh(PartAnimatorParameter.Headlights, true);
                }
            }
        }
        
        private bool _raceModeEnabled;
        private float _brakePedal;
        private float _vehicleSpeed;
        private float _direction;
        private int _headlights;

        /// <summary>
        /// Returns a hash from a string, unless the string was already transformed to a hash before.
        /// </summary>
        private static int StringToHash(string parameterName)
        {
            if (!AnimatorHashs.TryGetValue(parameterName, out int hash))
            {
                hash = Animator.StringToHash(parameterName);
                AnimatorHashs[parameterName] = hash;
            }

            return hash;
        }

        #region Unity lifecycle

        protected virtual void Start()
        {
            _vehicleActor = GetComponent<VehicleActor>();
            _vehicleActor.InitializationCompleted += OnActorCreationComplete;
        }

        protected virtual void OnDestroy()
        {
            if (_vehicleActor != null)
            {
                _vehicleActor.InitializationCompleted -= OnActorCreationComplete;
                _vehicleActor = null;
            }

            ClearPartAnimatorsParameters();
            _partAnimatorsParameters = null;
        }

        private void Update()
        {
            // Subclasses set the values first so the changes made this frame are applied in the
            // same Update.
            UpdateParameters();

            // Each block pushes a value only when it changed, then clears its fresh bit; a fresh
            // bit with no registered animators stays set.
            if (ShouldUpdate(PartAnimatorParameter.RaceMode, out var parameters))
            {
                foreach (var parameter in parameters)
                {
                    parameter.Animator.SetBool(parameter.Hash, _raceModeEnabled);
                }
                SetFresh(PartAnimatorParameter.RaceMode, false);
            }

            if (ShouldUpdate(PartAnimatorParameter.BrakePedal, out parameters))
            {
                foreach (var parameter in parameters)
                {
                    parameter.Animator.SetFloat(parameter.Hash, _brakePedal);
                }
                SetFresh(PartAnimatorParameter.BrakePedal, false);
            }

            if (ShouldUpdate(PartAnimatorParameter.Speed, out parameters))
            {
                foreach (var parameter in parameters)
                {
                    parameter.Animator.SetFloat(parameter.Hash, _vehicleSpeed);
                }
                SetFresh(PartAnimatorParameter.Speed, false);
            }

            if (ShouldUpdate(PartAnimatorParameter.Direction, out parameters))
            {
                foreach (var parameter in parameters)
                {
                    parameter.Animator.SetFloat(parameter.Hash, _direction);
                }
                SetFresh(PartAnimatorParameter.Direction, false);
            }

            if (ShouldUpdate(PartAnimatorParameter.Headlights, out parameters))
            {
                foreach (var parameter in parameters)
                {
                    parameter.Animator.SetInteger(parameter.Hash, _headlights);
                }
                SetFresh(PartAnimatorParameter.Headlights, false);
            }
        }

        #endregion

        /// <summary>
        /// Updates the internal parameters. This is called at every update with Unity, and happens before parameters are set on animations.
        /// </summary>
        protected virtual void UpdateParameters()
        {

        }

        /// <summary>
        /// Notifies that a given part animation was fully handled by the animator. This is called in one of two scenarios:
        /// * The part was instantiated and this animator was found to match its animations.
        /// * The part was instantiated and this animator first registered, was hijacked by an <see cref="AnimatorOverrideController"/>. 
        /// Then, when the part was updated, the animator was updated to match the new animations.
        /// </summary>
        protected virtual void OnPartAnimatorRegistered(VehicleActorPartAnimation animation)
        {

        }

        #region Internal Mechanics

        /// <summary>
        /// Sets the currentness of a parameter.
        /// </summary>
        private void SetFresh(PartAnimatorParameter parameter, bool isFresh)
        {
            _freshParameters.SetBit((int)parameter, isFresh);
        }

        /// <summary>
        /// Whether a specific parameter is fresh (if not, then the parameter was left untouched for the moment).
        /// </summary>
        private bool IsFresh(PartAnimatorParameter parameter)
        {
            return _freshParameters.GetBit((int)parameter);
        }

        /// <summary>
        /// Whether a specific parameter should be refreshed.
        /// </summary>
        private bool ShouldUpdate(PartAnimatorParameter parameter, out List<RuntimeParameter> runtimeParameters)
        {
            if (IsFresh(parameter))
            {
                // Returns false when no registered animator uses this parameter, even if the value
                // changed.
                return _partAnimatorsParameters.TryGetValue(parameter, out runtimeParameters);
            }

            runtimeParameters = null;

            return false;
        }

        /// <summary>
        /// Refreshes the part animators.
        /// </summary>
        private void RefreshPartAnimators()
        {
            if (_vehicleActor != null)
            {
                // Clears earlier registrations so that a second refresh does not add duplicate
                // entries.
                ClearPartAnimatorsParameters();

                var module = _vehicleActor.GetVehicleActorPartsModule();
                var partsByTypes = new List<VehicleActorPart>(module.PartsByType.Values);
                var animations = new List<VehicleActorPartAnimation>();

                foreach (var part in partsByTypes)
                {
                    part.RetrievePartAnimations(ref animations);
                }

                foreach (var animation in animations)
                {
                    RegisterAnimator(animation);
                }

                // Marks everything fresh so the newly registered animators get the current values,
                // which may not have changed since.
                _freshParameters.Fill();
            }
        }

        /// <summary>
        /// Registers a specific vehicle actor part animation.
        /// </summary>
        private void RegisterAnimator(VehicleActorPartAnimation animation)
        {
            // Animators that have no parameters are skipped because nothing could be bound to
            // them.
            if (animation.Animator != null && animation.Animator.parameterCount > 0)
            {
                var animationType = animation.PartTypeAnimation;

                if (animationType.Parameters == null)
                {
                    return;
                }

                List<RuntimeParameter> parameters;
                var parameterHashes = new HashSet<int>();

                // Collects the hashes the controller really declares, so only names present in
                // this animator get bound.
                foreach (var parameter in animation.Animator.parameters)
                {
                    parameterHashes.Add(parameter.nameHash);
                }

                bool foundAny = false;
                foreach (var parameter in animationType.Parameters)
                {
                    var parameterHash = StringToHash(parameter.ParameterName);

                    if (parameterHashes.Contains(parameterHash))
                    {
                        if (!_partAnimatorsParameters.TryGetValue(parameter.Parameter, out parameters))
                        {
                            parameters = new List<RuntimeParameter>();
                            _partAnimatorsParameters[parameter.Parameter] = parameters;
                        }

                        parameters.Add(new RuntimeParameter(animation.Animator, parameterHash));
                        foundAny = true;
                    }
                }

                // The subclass hook fires only when at least one parameter matched.
                if (foundAny)
                {
                    OnPartAnimatorRegistered(animation);
                }
            }
        }
        
        /// <summary>
        /// Clears part animators parameters.
        /// </summary>
        private void ClearPartAnimatorsParameters()
        {
            foreach (var parameters in _partAnimatorsParameters.Values)
            {
                foreach (var parameter in parameters)
                {
                    parameter.Delete();
                }

                parameters.Clear();
            }

            _partAnimatorsParameters.Clear();
        }

        /// <summary>
        /// Looks for any specific animato controllers.
        /// </summary>
        private void OnActorCreationComplete()
        {
            RefreshPartAnimators();

            // A vehicle whose parts have no matching animator parameters removes this component so
            // Update stops running.
            if (_partAnimatorsParameters.Count == 0)
            {
                Destroy(this);
            }
        }

        #endregion
    }
}
