/*
 * Drives animator parameters on a traffic car's parts from values that subclasses supply each
 * frame. After the TrafficActor finishes initializing, RefreshPartAnimators gathers the part
 * animations. RegisterAnimator then links each configured parameter to every animator that
 * actually defines it, grouped by PartAnimatorParameter. The protected property setters mark a
 * parameter fresh in a bit array only when its value changes. Update first calls UpdateParameters
 * so subclasses can set those properties, then pushes each fresh value to its animators and clears
 * the bit. If no parameter gets linked, the component destroys itself.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Racing.Actor;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Catalogs;
using UnityEngine;

namespace Drasario.GCU3.Actor
{
    /// <summary>
    /// Get the part of the vehivale so we can use it to animate stuff
    /// </summary>
    [RequireComponent(typeof(TrafficActor))]
    public class TrafficActorPartAnimator : MonoBehaviour
    {
        #region Utils

        /// <summary>
        /// Pairs an animator with the hash of one of its parameters; Delete drops the animator
        /// reference.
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
            
            public void Delete()
            {
                _animator = null;
            }
        }

        /// <summary>
        /// Static cache shared by all instances, so each parameter name is hashed only once.
        /// </summary>
        private static Dictionary<string, int> AnimatorHashs = new Dictionary<string, int>();

        private static int StringToHash(string parameterName)
        {
            if (!AnimatorHashs.TryGetValue(parameterName, out int hash))
            {
                hash = Animator.StringToHash(parameterName);
                AnimatorHashs[parameterName] = hash;
            }

            return hash;
        }
        #endregion
        
        private TrafficActor _trafficActor;
        public IDynamicsAccessor DynamicsAccessor => _trafficActor;

        private bool _raceModeEnabled = false;
        [HideInInspector]
        public bool RaceModeEnabled
        {
            get => _raceModeEnabled;
            protected set
            {
                // The setters use exact comparison, including for floats, so setting an equal
                // value causes no animator write; only a change sets the fresh bit.
                if (_raceModeEnabled == value)
                {
                    return;
                }
                _raceModeEnabled = value;
                SetFresh(PartAnimatorParameter.RaceMode, true);
            }
        }
        
        private float _brakePedal = 0;
        [HideInInspector]
        public float BrakePedal
        {
            get => _brakePedal;
            protected set
            {
                if (_brakePedal == value)
                {
                    return;
                }
                _brakePedal = value;
                SetFresh(PartAnimatorParameter.BrakePedal, true);
            }
        }

        private float _vehicleSpeed = 0;
        [HideInInspector]
        public float VehicleSpeed
        {
            get => _vehicleSpeed;
            protected set
            {
                if (_vehicleSpeed == value)
                {
                    return; 
                }

                _vehicleSpeed = value;
                SetFresh(PartAnimatorParameter.Speed, true);
            } 
        }

        private float _direction = 0;
        [HideInInspector]
        public float Direction
        {
            get => _direction;
            protected set
            {
                if (_direction == value)
                {
                    return; 
                }

                _direction = value;
                SetFresh(PartAnimatorParameter.Direction, true);
            } 
        }

        /// <summary>
        /// For each parameter, every animator and hash pair that should receive its value.
        /// </summary>
        private Dictionary<PartAnimatorParameter, List<RuntimeParameter>> _partAnimatorsParameters = new Dictionary<PartAnimatorParameter, List<RuntimeParameter>>();
        /// <summary>
        /// One bit per PartAnimatorParameter, indexed by its enum value. Starting full means every
        /// value is sent on the first push after registration.
        /// </summary>
        private BitArray _freshParameters = BitArray.Full;
        
        protected virtual void Start()
        {
            _trafficActor = GetComponent<TrafficActor>();
            // Registration waits for initialization because the handler reads the actor's parts.
            _trafficActor.InitializationCompleted += OnActorCreationComplete;
        }

        protected virtual void OnDestroy()
        {
            if (_trafficActor != null)
            {
                _trafficActor.InitializationCompleted -= OnActorCreationComplete;
                _trafficActor = null;
            }
            
            ClearPartAnimatorsParameters();
            _partAnimatorsParameters = null;
        }
        
        private void Update()
        {
            // Subclasses set the properties here, so their changes go out in this same frame.
            UpdateParameters();

            if (ShouldUpdate(PartAnimatorParameter.RaceMode, out var parameters))
            {
                foreach (var parameter in parameters)
                {
                    parameter.Animator.SetBool(parameter.Hash, _raceModeEnabled);
                }

                // The bit is cleared after the push, so a value is sent once and again only after
                // it changes.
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
        }
        
        /// <summary>
        /// Empty hook; overrides assign RaceModeEnabled, BrakePedal, VehicleSpeed and Direction
        /// each frame.
        /// </summary>
        protected virtual void UpdateParameters()
        {
        }
        
        /// <summary>
        /// Hook called once for each animation that got at least one parameter linked.
        /// </summary>
        protected virtual void OnPartAnimatorRegistered(VehicleActorPartAnimation animation)
        {
        }

        private void SetFresh(PartAnimatorParameter parameter, bool isFresh)
        {
            _freshParameters.SetBit((int) parameter, isFresh);
        }

        private bool IsFresh(PartAnimatorParameter parameter)
        {
            return _freshParameters.GetBit((int) parameter);
        }

        /// <summary>
        /// True only when the parameter is fresh and at least one animator is linked to it. A fresh
        /// parameter with no animators keeps its bit set.
        /// </summary>
        private bool ShouldUpdate(PartAnimatorParameter parameter, out List<RuntimeParameter> runtimeParameters)
        {
            if (IsFresh(parameter))
            {
                return _partAnimatorsParameters.TryGetValue(parameter, out runtimeParameters);
            }

            runtimeParameters = null;
            return false;
        }

        private void RefreshPartAnimators()
        {
            if (_trafficActor == null)
            {
                return;
            }
            // Earlier registrations are dropped first, so a repeated refresh does not duplicate
            // entries.
            ClearPartAnimatorsParameters();

            // The parts are copied into a list, then each part appends its animations into one
            // shared list.
            var parts = new List<VehicleActorPart>(_trafficActor.GetVehicleActorPartsModule().PartsByType.Values);
            var animations = new List<VehicleActorPartAnimation>();
            foreach (var part in parts)
            {
                part.RetrievePartAnimations(ref animations);
            }

            foreach (var animation in animations)
            {
                RegisterAnimator(animation);
            }
            // Marks every parameter fresh so the next Update sends current values to the newly
            // linked animators.
            _freshParameters.Fill();
        }
        
        private void RegisterAnimator(VehicleActorPartAnimation animation)
        {
            // Animators without parameters, and animations without a parameter list, cannot
            // receive anything and are skipped.
            if (animation.Animator == null || animation.Animator.parameterCount == 0)
            {
                return;
            }

            VehiclePartTypeAnimation partTypeAnimation = animation.PartTypeAnimation;
            if (partTypeAnimation.Parameters == null)
            {
                return;
            }

            // Holds the hashes the animator actually defines, so configured names the animator
            // lacks are ignored instead of written.
            HashSet<int> animationParameters = new HashSet<int>();
            foreach (var animatorParameter in animation.Animator.parameters)
            {
                animationParameters.Add(animatorParameter.nameHash);
            }

            var isAttached = false;
            foreach (var partAnimatorParameter in partTypeAnimation.Parameters)
            {
                
                // For example, if the config lists Speed and BrakePedal but the animator defines
                // only the Speed name, only a Speed entry is added and isAttached becomes true.
                int hash = StringToHash(partAnimatorParameter.ParameterName);
                if (!animationParameters.Contains(hash))
                {
                    continue;
                }
                if (!_partAnimatorsParameters.TryGetValue(partAnimatorParameter.Parameter, out var runtimeParameters))
                {
                    runtimeParameters = new List<RuntimeParameter>();
                    _partAnimatorsParameters[partAnimatorParameter.Parameter] = runtimeParameters;
                }
                // One animator can appear under several parameters, with one entry per matching
                // name.
                runtimeParameters.Add(new RuntimeParameter(animation.Animator, hash));
                isAttached = true;
            }
            
            if (isAttached)
            {
                OnPartAnimatorRegistered(animation);
            }
        }
        
        private void ClearPartAnimatorsParameters()
        {
            foreach (var parameterList in _partAnimatorsParameters.Values)
            {
                foreach (var parameter in parameterList)
                {
                    parameter.Delete();
                }
                parameterList.Clear();
            }
            _partAnimatorsParameters.Clear();
        }

        private void OnActorCreationComplete()
        {
            RefreshPartAnimators();
            
            // With nothing linked, Update would never write anything, so the component destroys
            // itself.
            if (_partAnimatorsParameters.Count == 0)
            {
                Destroy(this);
                return;
            }
        }
    }
}
