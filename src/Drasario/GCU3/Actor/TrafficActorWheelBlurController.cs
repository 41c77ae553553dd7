/*
 * Swaps a traffic car's wheels between sharp and motion-blurred versions depending on how fast
 * each wheel spins. After the actor finishes creation, and again whenever its rendering module
 * reports new graphics, OnGraphicsUpdated collects the rim and tire renderers by material name and
 * finds the four sharp and blurred rotor transforms. It then resets everything to the sharp look.
 * Each LateUpdate reads every wheel's angular velocity from Dynamics and shows one rotor of each
 * pair by scaling the other to zero. It also toggles the two rim renderer groups, and turns the
 * tire blur keyword on only when all four wheels are fast.
 */
using System.Collections.Generic;
using System.Linq;
using Drasario.Common;
using Drasario.Graphics;
using Drasario.Racing.Actor;
using Drasario.Vehicle;
using UnityEngine;

namespace Drasario.GCU3.Actor
{
    using Dynamics = Drasario.Vehicle.Dynamics;
    [RequireComponent(typeof(TrafficActor))]
    public class TrafficActorWheelBlurController : MonoBehaviour
    {
        /// <summary>
        /// These tags are case-insensitive substrings of material names. A material containing both
        /// the wheel and rim tags marks a rim renderer, which is blurred if the name also has the
        /// blur tag; the tire tag marks a tire renderer.
        /// </summary>
        [SerializeField]
        private string _wheelsMaterialNameTag = "vwhl";
        [SerializeField]
        private string _rimsMaterialNameTag = "rims";
        [SerializeField]
        private string _blurMaterialNameTag = "blur";
        [SerializeField]
        private string _tiresMaterialNameTag = "vtir";
        /// <summary>
        /// Absolute wheel angular velocity at or above which that wheel shows its blurred rotor.
        /// </summary>
        [SerializeField]
        private float _angularVelocityThreshold = 15f;

        [HideInInspector]
        private TrafficActor _trafficActor;
        [HideInInspector]
        private Dynamics _dynamics;
        [HideInInspector]
        private Transform[] _rotors;
        [HideInInspector]
        private Transform[] _blurredRotors;
        [HideInInspector]
        private Renderer[] _wheelRenderers;
        [HideInInspector]
        private Renderer[] _blurredWheelRenderers;
        [HideInInspector]
        private Renderer[] _tiresRenderers;
        [HideInInspector]
        private Material[] _tiresMaterials;

        /// <summary>
        /// Index i in this array is also the wheel index passed to GetNativeWheel in LateUpdate.
        /// Each name gets a suffix, for example "RotorFL" plus "NoBlur".
        /// </summary>
        private static readonly string[] _rotorNames = { "RotorFL" , "RotorFR", "RotorRL", "RotorRR" };
        private static readonly string _blurSuffix = "Blur";
        private static readonly string _noBlurSuffix = "NoBlur";
        private static readonly string _tiresBlurKeyword = "BLUR_MODE";

        private void Start()
        {
            _trafficActor = GetComponent<TrafficActor>();
            if (_trafficActor != null)
            {
                _trafficActor.CreationCompletedEvent += OnCreationCompleted;
            }
        }

        private void OnDestroy()
        {
            if(_trafficActor != null)
            {
                _trafficActor.CreationCompletedEvent -= OnCreationCompleted;
                _trafficActor = null;
            }
            
            Clear();
        }

        /// <summary>
        /// Only drops cached references; nothing is destroyed.
        /// </summary>
        private void Clear()
        {
            _dynamics = null;
            _rotors = null;
            _blurredRotors = null;
            _wheelRenderers = null;
            _blurredWheelRenderers = null;
            _tiresRenderers = null;
            _tiresMaterials = null;
        }
        
        private void OnCreationCompleted(IBuilderAccessor obj)
        {
            // Later graphics changes rebuild the lookups through the event, and the direct call
            // covers the graphics already in place.
            _trafficActor.GetActorRenderingModule().GraphicsUpdatedEvent += OnGraphicsUpdated;
            
            OnGraphicsUpdated();
        }

        private void OnGraphicsUpdated()
        {
            // Resets the caches so renderers from replaced graphics are not kept.
            Clear();
            
            if (_dynamics == null)
            {
                _dynamics = GetComponent<Dynamics>();
            }

            FindRenderersAndMaterials();

            _rotors = new Transform[4];
            _blurredRotors = new Transform[4];
            for(int i = 0; i < 4; i++)
            {
                // Each rotor needs both a NoBlur and a Blur child. The sharp one starts at scale
                // one and the blurred one at scale zero, which hides it.
                _rotors[i] = transform.FindChildRecursively(_rotorNames[i] + _noBlurSuffix);
                _rotors[i].localScale = Vector3.one;
                _blurredRotors[i] = transform.FindChildRecursively(_rotorNames[i] + _blurSuffix);
                _blurredRotors[i].localScale = Vector3.zero;
            }
            EnableWheelRenderers(true);
            EnableBlurredWheelRenderers(false);

            // Tires and blurred rims are set to generate no motion vectors.
            int numTires = _tiresRenderers.Length;
            for (int i = 0; i < numTires; i++)
            {
                _tiresRenderers[i].motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            }
            int numWheels = _blurredWheelRenderers.Length;
            for (int i = 0; i < numWheels; i++)
            {
                _blurredWheelRenderers[i].motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            }
        }

        private void FindRenderersAndMaterials()
        {
            var renderers = GetComponentsInChildren<Renderer>(true);

            var wheelRenderers = new List<Renderer>();
            var blurredWheelRenderers = new List<Renderer>();
            var tiresRenderers = new List<Renderer>();
            var tiresMaterials = new List<Material>();

            for (int i = 0, count = renderers.Length; i < count; i++)
            {
                if (renderers[i] == null)
                {
                    continue;
                }

                // Materials are checked in order, and the first one that matches a rim or tire
                // rule decides the renderer's group, so each renderer joins at most one list.
                var materials = renderers[i].GetInstantiatedMaterials();
                for (int m = 0, materialCount = materials.Length; m < materialCount; m++)
                {
                    var material = materials[m];
                    if (material == null)
                    {
                        continue;
                    }

                    string materialName = material.name;
                    // For example, "VWHL_Rims_Blur" matches all three tags and goes to the blurred
                    // list, while "vwhl_rims" goes to the sharp list.
                    if (materialName.Contains(_wheelsMaterialNameTag, System.StringComparison.OrdinalIgnoreCase) && materialName.Contains(_rimsMaterialNameTag, System.StringComparison.OrdinalIgnoreCase))
                    {
                        if (materialName.Contains(_blurMaterialNameTag, System.StringComparison.OrdinalIgnoreCase))
                        {
                            blurredWheelRenderers.Add(renderers[i]);
                        }
                        else
                        {
                            wheelRenderers.Add(renderers[i]);
                        }
                        break;
                    }

                    if (materialName.Contains(_tiresMaterialNameTag, System.StringComparison.OrdinalIgnoreCase))
                    {
                        tiresRenderers.Add(renderers[i]);
                        // Only the matching tire material is kept, for the keyword toggle.
                        tiresMaterials.Add(materials[m]);
                        break;
                    }
                }
            }

            _wheelRenderers = wheelRenderers.ToArray();
            _blurredWheelRenderers = blurredWheelRenderers.ToArray();
            _tiresRenderers = tiresRenderers.ToArray();
            _tiresMaterials = tiresMaterials.ToArray();
        }

        private void LateUpdate()
        {
            if (_dynamics != null && _dynamics.IsInitialized)
            {
                var hasNotBlurredWheels = false;
                var hasBlurredWheels = false;
                int blurredWheelsCount = 0;
                // For example, with velocities 20, -16, 10 and 30 and a threshold of 15, wheels 0,
                // 1 and 3 blur and wheel 2 stays sharp. Both rim groups stay enabled, and the tire
                // keyword is off because only three wheels blur.
                for (int i = 0; i < 4; i++)
                {
                    if (Mathf.Abs(_dynamics.GetNativeWheel(i).AngularVelocity) >= _angularVelocityThreshold)
                    {
                        _rotors[i].localScale = Vector3.zero;
                        _blurredRotors[i].localScale = Vector3.one;
                        hasBlurredWheels = true;
                        blurredWheelsCount++;
                    }
                    else
                    {
                        _rotors[i].localScale = Vector3.one;
                        _blurredRotors[i].localScale = Vector3.zero;
                        hasNotBlurredWheels = true;
                    }
                }

                EnableWheelRenderers(hasNotBlurredWheels);
                EnableBlurredWheelRenderers(hasBlurredWheels);
                // Tires blur only when all four wheels are at or over the threshold.
                UpdateTiresMaterials(blurredWheelsCount == 4);
            }
            else
            {
                // Without initialized dynamics, blurred rims and tire blur are turned off, while
                // sharp rim renderers and rotor scales keep their last state.
                EnableBlurredWheelRenderers(false);
                UpdateTiresMaterials(false);
            }
        }

        private void EnableWheelRenderers(bool enabled)
        {
            if (_wheelRenderers != null)
            {
                for (int i = 0, count = _wheelRenderers.Length; i < count; i++)
                {
                    if (_wheelRenderers[i] != null)
                    {
                        _wheelRenderers[i].enabled = enabled;
                    }
                }
            }
        }

        private void EnableBlurredWheelRenderers(bool enabled)
        {
            if (_blurredWheelRenderers != null)
            {
                for (int i = 0, count = _blurredWheelRenderers.Length; i < count; i++)
                {
                    if (_blurredWheelRenderers[i] != null)
                    {
                        _blurredWheelRenderers[i].enabled = enabled;
                    }
                }
            }
        }

        private void UpdateTiresMaterials(bool blurred)
        {
            if (_tiresMaterials != null)
            {
                for (int i = 0, count = _tiresMaterials.Length; i < count; i++)
                {
                    GraphicsHelper.SetKeyword(_tiresBlurKeyword, blurred, _tiresMaterials[i]);
                }
            }
        }
    }
}
