/*
 * Swaps each wheel between its sharp and motion-blurred visuals based on the wheel's angular
 * velocity. Start subscribes to the actor's creation-completed event. From then on, every
 * GraphicsUpdatedEvent rebuilds the cached rotor transforms, rim renderers and tire materials,
 * which are sorted by tags in their material names. LateUpdate shows one rotor per wheel by
 * scaling the other to zero and enables each renderer group that has at least one wheel in its
 * state. It turns on the tires' blur keyword only when all four wheels are blurred.
 */
using Drasario.Common;
using Drasario.Graphics;
using Drasario.Racing.Actor;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Vehicle;
using UnityEngine;

namespace Drasario.Racing.Rendering
{
    [RequireComponent(typeof(VehicleActor))]
    public class VehicleWheelBlurController : MonoBehaviour
    {
        /// <summary>
        /// The order gives the wheel index passed to GetNativeWheel; each name plus the "Blur" or
        /// "NoBlur" suffix is looked up as a child transform.
        /// </summary>
        private static readonly string[] _rotorNames = new string[] { "RotorFL", "RotorFR", "RotorRL", "RotorRR" };
        
        /// <summary>
        /// Tags are matched as case-insensitive substrings: a material counts as a rim only if it
        /// holds both the wheel and rim tags, and as a blurred rim if it also holds the blur tag.
        /// </summary>
        [SerializeField] private string _wheelsMaterialNameTag = "vwhl";
        [SerializeField] private string _rimsMaterialNameTag = "rims";
        [SerializeField] private string _blurMaterialNameTag = "blur";
        [SerializeField] private string _tiresMaterialNameTag = "vtir";
        
        /// <summary>
        /// A wheel whose absolute angular velocity reaches this value shows its blurred rotor.
        /// </summary>
        [SerializeField] private float _angularVelocityThreshold = 15f;
        
        [HideInInspector] private VehicleActor _vehicleActor;
        [HideInInspector] private Dynamics _dynamics;
        [HideInInspector] private Transform[] _rotors;
        [HideInInspector] private Transform[] _blurredRotors;
        [HideInInspector] private Renderer[] _wheelRenderers;
        [HideInInspector] private Renderer[] _blurredWheelRenderers;
        [HideInInspector] private Renderer[] _tiresRenderers;
        [HideInInspector] private Material[] _tiresMaterials;

        [HideInInspector] private static readonly string _blurSuffix = "Blur";
        [HideInInspector] private static readonly string _noBlurSuffix = "NoBlur";
        [HideInInspector] private static readonly string _tiresBlurKeyword = "BLUR_MODE";
        
        private void Start()
        {
            _vehicleActor = GetComponent<VehicleActor>();

            if (_vehicleActor != null)
            {
                _vehicleActor.CreationCompletedEvent += OnCreationCompleted;
            }
        }
        
        private void OnDestroy()
        {
            if (_vehicleActor != null)
            {
                _vehicleActor.CreationCompletedEvent -= OnCreationCompleted;
                _vehicleActor = null;
            }

            Clear();
        }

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

        /// <summary>
        /// Subscribes to later graphics updates only once creation has completed, then builds the
        /// caches immediately.
        /// </summary>
        private void OnCreationCompleted(IBuilderAccessor obj)
        {
            _vehicleActor.GetActorRenderingModule().GraphicsUpdatedEvent += OnGraphicsUpdated;
            OnGraphicsUpdated();
        }

        private void OnGraphicsUpdated()
        {
            // Clear also drops _dynamics, so the lookup below runs again on every graphics update.
            Clear();

            if (_dynamics == null)
            {
                _dynamics = GetComponent<Dynamics>();
            }

            FindRenderersAndMaterials();

            // Rebuilt caches start in the sharp state: sharp rotors at full scale, blurred rotors
            // scaled to zero, and only the sharp rim renderers enabled.
            _rotors = new Transform[4];
            _blurredRotors = new Transform[4];

            for (int i = 0; i < 4; ++i)
            {
                _rotors[i] = transform.FindChildRecursively(_rotorNames[i] + _noBlurSuffix);
                _rotors[i].localScale = Vector3.one;

                _blurredRotors[i] = transform.FindChildRecursively(_rotorNames[i] + _blurSuffix);
                _blurredRotors[i].localScale = Vector3.zero;
            }

            EnableWheelRenderers(true);
            EnableBlurredWheelRenderers(false);
            
            // Tire renderers and blurred rim renderers are excluded from motion vector generation.
            for (int i = 0, length = _tiresRenderers.Length; i < length; ++i)
            {
                _tiresRenderers[i].motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            }

            for (int i = 0, length = _blurredWheelRenderers.Length; i < length; ++i)
            {
                _blurredWheelRenderers[i].motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            }
        }

        /// <summary>
        /// Scans every child renderer, including inactive ones, and stops at a renderer's first
        /// matching material, so each renderer lands in at most one list and only that one tire
        /// material is recorded. The rim test runs before the tire test, so a material whose name
        /// holds the wheel, rim and tire tags counts as a rim. Example: "vwhl_rims_blur" lands in
        /// the blurred list.
        /// </summary>
        private void FindRenderersAndMaterials()
        {
            var renderers = GetComponentsInChildren<Renderer>(true);
            var wheelRenderers = new System.Collections.Generic.List<Renderer>();
            var blurredWheelRenderers = new System.Collections.Generic.List<Renderer>();
            var tiresRenderers = new System.Collections.Generic.List<Renderer>();
            var tiresMaterials = new System.Collections.Generic.List<Material>();

            for (int i = 0, length = renderers.Length; i < length; ++i)
            {
                if (renderers[i] == null)
                {
                    continue;
                }

                var materials = renderers[i].GetInstantiatedMaterials();

                for (int j = 0, length2 = materials.Length; j < length2; ++j)
                {
                    if (materials[j] == null)
                    {
                        continue;
                    }

                    var materialName = materials[j].name;

                    if (materialName.Contains(_wheelsMaterialNameTag, System.StringComparison.OrdinalIgnoreCase) &&
                        materialName.Contains(_rimsMaterialNameTag, System.StringComparison.OrdinalIgnoreCase))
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
                        tiresMaterials.Add(materials[j]);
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
                var normalWheels = false;
                var blurredWheels = false;

                var numBlurredWheels = 0;

                // Example: two wheels above the threshold enable both the sharp and the blurred
                // rim groups and leave the tire keyword off.
                for (int i = 0; i < 4; ++i)
                {
                    if (Mathf.Abs(_dynamics.GetNativeWheel(i).AngularVelocity) >= _angularVelocityThreshold)
                    {
                        _rotors[i].localScale = Vector3.zero;
                        _blurredRotors[i].localScale = Vector3.one;
                        blurredWheels = true;

                        numBlurredWheels++;
                    }
                    else
                    {
                        _rotors[i].localScale = Vector3.one;
                        _blurredRotors[i].localScale = Vector3.zero;
                        normalWheels = true;
                    }
                }

                EnableWheelRenderers(normalWheels);
                EnableBlurredWheelRenderers(blurredWheels);
                UpdateTiresMaterials(numBlurredWheels == 4);
            }
            else
            {
                // Until dynamics are initialized, blurred rims and the tire keyword are switched
                // off, while rotor scales and sharp rims keep their last state.
                EnableBlurredWheelRenderers(false);
                UpdateTiresMaterials(false);
            }
        }

        private void EnableWheelRenderers(bool enabled)
        {
            // The null checks matter because the else branch in LateUpdate runs before the first
            // graphics update has filled the caches.
            if (_wheelRenderers != null)
            {
                for (int i = 0, length = _wheelRenderers.Length; i < length; ++i)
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
                for (int i = 0, length = _blurredWheelRenderers.Length; i < length; ++i)
                {
                    if (_blurredWheelRenderers[i] != null)
                    {
                        _blurredWheelRenderers[i].enabled = enabled;
                    }
                }
            }
        }

        /// <summary>
        /// Sets or clears the blur keyword on every recorded tire material, all of them together.
        /// </summary>
        private void UpdateTiresMaterials(bool blurred)
        {
            if (_tiresMaterials != null)
            {
                for (int i = 0, length = _tiresMaterials.Length; i < length; ++i)
                {
                    GraphicsHelper.SetKeyword(_tiresBlurKeyword, blurred, _tiresMaterials[i]);
                }
            }
        }
    }
}
