/*
 * Drives a vehicle's lights from on/off flags every frame. Its own Update sets brake, reverse,
 * low-beam and daytime flags from the dynamics and night state through ActivateLight. Flags set
 * through ForceActivateLight are kept separately and ORed in. The combined flags are packed into
 * two colour masks, eased toward their targets and sent to materials whose shader names are
 * listed. The same flags switch DrasarioLight components grouped by name prefix and set a
 * headlight value on dashboard materials.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Racer;
using Drasario.Graphics;
using UnityEngine;

namespace Drasario.Racing.Rendering
{
    [RequireComponent(typeof(VehicleActor))]
    public class VehicleLighter : MonoBehaviour
    {
        /// <summary>
        /// Property IDs are resolved once, so per-frame SetColor and SetFloat calls avoid string
        /// lookups.
        /// </summary>
        private static class Uniforms
        {
            public static readonly int LightMaskProperty = Shader.PropertyToID("_LightActive");
            public static readonly int LightMask2Property = Shader.PropertyToID("_LightActive2");
            public static readonly int BlinkerActiveMaskProperty = Shader.PropertyToID("_BlinkerActiveMask");
            public static readonly int DashboardLightsOnProperty = Shader.PropertyToID("_Headlights");
        }

        [SerializeField]
        private string[] _lightShaders = new string[0];

        [SerializeField]
        private string[] _dashboardShaders = new string[0];

        /// <summary>
        /// Prefixes matched against child object names. Their order must match the indices
        /// UpdateLights uses, from 0 for low beams to 6 for welcome lights.
        /// </summary>
        private static string[] LightNames = new string[]{"L_LowBeamsLight", "L_HighBeamsLight", "L_BrakeLight", "L_ReverseLight", "L_DaytimeLight", "L_BlinkersLight", "L_WelcomeLight"};

        /// <summary>
        /// Rate of the exponential easing in UpdateMaterialsMask; higher values reach the target
        /// mask faster.
        /// </summary>
        [SerializeField]
        private float _lightToggleSpeed = 20;

        public bool _isNight = false;

        [SerializeField]
        private bool _isEngineTurnedOn = true;

        /// <summary>
        /// The _current masks hold the eased values; the _applied masks hold what was last sent to
        /// the materials, so unchanged masks are not sent again.
        /// </summary>
        private Color _currentLightMask = new Color(0.0f, 0.0f, 0.0f, 0.0f);
        private Color _currentLightMask2 = new Color(0.0f, 0.0f, 0.0f, 0.0f);
        private Color _appliedLightMask = new Color(0.0f, 0.0f, 0.0f, 0.0f);
        private Color _appliedLightMask2 = new Color(0.0f, 0.0f, 0.0f, 0.0f);

        private Drasario.Racing.Actor.VehicleActor.VehicleActor _vehicleActor;
        private Drasario.Vehicle.Dynamics _dynamics;
        private Material[] _lightMaterials;
        private Material[] _dashBoardMaterials;
        /// <summary>
        /// One array per LightNames entry, holding every child DrasarioLight whose object name
        /// starts with that prefix.
        /// </summary>
        private DrasarioLight[][] _lights;

        /// <summary>
        /// Forced flags change only through ForceActivateLight and are never overwritten by Update,
        /// unlike _currentLightFlags.
        /// </summary>
        private BitArray _forcedLightFlags;
        private BitArray _currentLightFlags;
        private BitArray _currentBlinkerFlags;

        [System.Flags]
        public enum LightFlag
        {
            LowBeams = 1 << 0,
            HighBeams = 1 << 1,

            Brake = 1 << 2,
            Reverse = 1 << 3,

            Daytime = 1 << 4,

            Blinkers = 1 << 5,
            Welcome = 1 << 6,
        }

        public enum BlinkersFlag
        {
            Left = 1,
            Right = 2,
            Both = 4,
        }

        /// <summary>
        /// Also grabs the dynamics and subscribes to the actor's creation event, so lights and
        /// materials are scanned again once the actor reports it is built.
        /// </summary>
        protected void Start()
        {
            FindLights();
            FindLightMaterials();
            TryGrabDynamic();

            _vehicleActor = gameObject.GetComponent<VehicleActor>();

            if (_vehicleActor != null)
            {
                _vehicleActor.CreationCompletedEvent += OnCreationCompleted;
            }
        }

        /// <summary>
        /// Unity calls OnEnable before Start, so the first enable performs a scan that Start then
        /// repeats.
        /// </summary>
        protected void OnEnable()
        {
            FindLightMaterials();
            FindLights();
        }

        protected void OnDestroy()
        {
            _lightMaterials = null;
            _dashBoardMaterials = null;
            _lights = null;
            _dynamics = null;

            if (_vehicleActor != null)
            {
                _vehicleActor.CreationCompletedEvent -= OnCreationCompleted;
            }

            _vehicleActor = null;
        }

        /// <summary>
        /// Unsubscribes after the first call, so this rescan runs once per subscription.
        /// </summary>
        void OnCreationCompleted(Drasario.Racing.Actor.IBuilderAccessor obj)
        {
            FindLights();
            FindLightMaterials();

            if (_vehicleActor != null)
            {
                _vehicleActor.CreationCompletedEvent -= OnCreationCompleted;
            }
        }

        protected void Update()
        {
            UpdateValues(false);
        }

        /// <summary>
        /// Masks are built from the flags as they stood before this frame's brake, reverse and
        /// headlight updates. Those changes therefore reach the materials one frame later, while
        /// UpdateLights and UpdateDashBoards already see them.
        /// </summary>
        void UpdateValues(bool forceUpdate)
        {
            Color desiredLightMask = Color.clear;
            Color desiredLightMask2 = Color.clear;

            UpdateLightMasks(ref desiredLightMask, ref desiredLightMask2);
            UpdateBrakeAndRearLights();
            UpdateHeadlights();
            // Runs after UpdateLightMasks so it can clear the blinker channel that was just
            // filled.
            UpdateBlinkers(ref desiredLightMask, ref desiredLightMask2);

            UpdateMaterialsMask(in desiredLightMask, in desiredLightMask2, forceUpdate);

            UpdateLights();
            UpdateDashBoards(forceUpdate);
        }

        float _blinkerTime = 0;
        bool _isBlinkerOn = false;
        void UpdateBlinkers(ref Color desiredLightMask, ref Color desiredLightMask2)
        {
            _blinkerTime += Time.deltaTime;
            // Blinks with a one-second period: at t 0.3 the product floors to 0 (on), at 0.7 to 1
            // (off), and at 1.2 to 2 (on again).
            if ((int)(_blinkerTime * 2) % 2 == 1)
            {
                _isBlinkerOn = false;
                // Only the blinker channel of the second mask is cleared. The blinker
                // DrasarioLight components stay enabled in the off phase, because UpdateLights
                // follows the flag and not _isBlinkerOn.
                desiredLightMask2.r = 0.0f;
            }
            else
            {
                _isBlinkerOn = true;
            }
        }
        void UpdateMaterialsMask(in Color desiredLightMask, in Color desiredLightMask2, bool forceUpdate)
        {
            
            // 1 - exp(-speed·dt) keeps the easing independent of frame rate. With speed 20 and dt
            // 0.016, each frame covers about 27% of the remaining gap.
            float LerpSpeed = (_lightToggleSpeed * Time.deltaTime);

            // Snaps to the target once the averaged channels are within 0.01. Because channels are
            // averaged, one channel rising while another falls by the same amount also snaps at
            // once.
            if (Mathf.Abs(ComputeColorScale(_currentLightMask) - ComputeColorScale(desiredLightMask)) > 0.01f)
            {
                _currentLightMask = Color.Lerp(_currentLightMask, desiredLightMask, 1.0f - Mathf.Exp(-LerpSpeed));
            }
            else
            {
                _currentLightMask = desiredLightMask;
            }

            if (Mathf.Abs(ComputeColorScale(_currentLightMask2) - ComputeColorScale(desiredLightMask2)) > 0.01f)
            {
                _currentLightMask2 = Color.Lerp(_currentLightMask2, desiredLightMask2, 1.0f - Mathf.Exp(-LerpSpeed));
            }
            else
            {
                _currentLightMask2 = desiredLightMask2;
            }

            int length = _lightMaterials.Length;
            // Materials are written only when an eased mask changed or a forced update asks for
            // it; the blinker side bits are passed along as a float.
            if (length > 0 && ((_appliedLightMask != _currentLightMask || _appliedLightMask2 != _currentLightMask2) || forceUpdate))
            {
                _appliedLightMask = _currentLightMask;
                _appliedLightMask2 = _currentLightMask2;
                for (int i = 0; i < length; i++)
                {
                    _lightMaterials[i].SetColor(Uniforms.LightMaskProperty, _appliedLightMask);
                    _lightMaterials[i].SetColor(Uniforms.LightMask2Property, _appliedLightMask2);
                    _lightMaterials[i].SetFloat(Uniforms.BlinkerActiveMaskProperty, _currentBlinkerFlags.Data);
                }
            }
        }
        /// <summary>
        /// Mean of the four channels, used only as the distance measure for easing.
        /// </summary>
        private float ComputeColorScale(Color color)
        {
            return (color.r + color.g + color.b + color.a) / 4.0f;
        }
        void UpdateLights()
        {
            // Returns early while FindLights has not yet built the groups, as when OnEnable's
            // material scan runs first.
            if (_lights == null) return;

            ToggleLights(_lights[0], IsLightEnabled(LightFlag.LowBeams));
            ToggleLights(_lights[1], IsLightEnabled(LightFlag.HighBeams));
            ToggleLights(_lights[2], IsLightEnabled(LightFlag.Brake));
            ToggleLights(_lights[3], IsLightEnabled(LightFlag.Reverse));
            ToggleLights(_lights[4], IsLightEnabled(LightFlag.Daytime));
            ToggleLights(_lights[5], IsLightEnabled(LightFlag.Blinkers));
            ToggleLights(_lights[6], IsLightEnabled(LightFlag.Welcome));
        }

        float _currentDashboardLightValue;

        void UpdateDashBoards(bool forceUpdate)
        {
            // On when low or high beams are enabled, whether set or forced; no other light affects
            // the dashboard.
            float desiredDashboardLightValue = (IsLightEnabled(LightFlag.LowBeams) || IsLightEnabled(LightFlag.HighBeams)) ? 1.0f : 0.0f;

            if (_currentDashboardLightValue != desiredDashboardLightValue || forceUpdate)
            {
                _currentDashboardLightValue = desiredDashboardLightValue;
                for (int i = 0; i < _dashBoardMaterials.Length; i++)
                {
                    _dashBoardMaterials[i].SetFloat(Uniforms.DashboardLightsOnProperty, _currentDashboardLightValue);
                }
            }
        }
        static void ToggleLights(DrasarioLight[] lights, bool value)
        {
            for (int i = 0; i < lights.Length; i++)
            {
                lights[i].enabled = value;
            }
        }
        void FindLightMaterials()
        {
            HashSet<Material> lightMaterials = new HashSet<Material>();
            HashSet<Material> dashBoardMaterials = new HashSet<Material>();

            Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
            for (int rendererIndex = 0; rendererIndex < renderers.Length; rendererIndex++)
            {
                // The sets drop materials shared by several renderers, so each is written once per
                // push. A material lands in both lists when its shader name appears in both
                // arrays.
                Material[] materials = renderers[rendererIndex].GetInstantiatedMaterials();
                for (int materialIndex = 0; materialIndex < materials.Length; materialIndex++)
                {
                    if (materials[materialIndex] == null || materials[materialIndex].shader == null) continue;
                    if (IsLightShader(materials[materialIndex].shader.name))
                    {
                        lightMaterials.Add(materials[materialIndex]);
                    }
                    if (IsDashboardShader(materials[materialIndex].shader.name))
                    {
                        dashBoardMaterials.Add(materials[materialIndex]);
                    }
                }
            }

            _lightMaterials = new Material[lightMaterials.Count];
            _dashBoardMaterials = new Material[dashBoardMaterials.Count];
            lightMaterials.CopyTo(_lightMaterials);
            dashBoardMaterials.CopyTo(_dashBoardMaterials);

            // Forces a push so newly found materials receive the current masks and dashboard value
            // even when nothing changed.
            UpdateValues(true);
        }

        void FindLights()
        {
            _lights = new DrasarioLight[LightNames.Length][];

            // Passing true includes lights on inactive child objects.
            DrasarioLight[] drasarioLights = gameObject.GetComponentsInChildren<DrasarioLight>(true);

            var tempLightList = new List<DrasarioLight>(8);
            for (int i = 0; i < LightNames.Length; i++)
            {
                for (int y = 0; y < drasarioLights.Length; y++)
                {
                    // Prefix matching lets several objects with different suffixes join one group.
                    if (drasarioLights[y].gameObject.name.StartsWith(LightNames[i]))
                    {
                        tempLightList.Add(drasarioLights[y]);
                    }
                }
                _lights[i] = tempLightList.ToArray();
                tempLightList.Clear();
            }
        }

        /// <summary>
        /// Exact, case-sensitive comparison against the serialized shader names.
        /// </summary>
        private bool IsLightShader(string shaderName)
        {
            foreach (string currentShader in _lightShaders)
            {
                if (currentShader.Equals(shaderName))
                {
                    return true;
                }
            }
            return false;
        }

        private bool IsDashboardShader(string shaderName)
        {
            foreach (string currentShader in _dashboardShaders)
            {
                if (currentShader.Equals(shaderName))
                {
                    return true;
                }
            }
            return false;
        }
        
        /// <summary>
        /// Overwrites the brake and reverse flags every frame from the dynamics, so outside
        /// ActivateLight calls for them last only until the next Update. Without initialized
        /// dynamics, both are off.
        /// </summary>
        private void UpdateBrakeAndRearLights()
        {
            if (_dynamics != null && _dynamics.IsInitialized)
            {
                ActivateLight(LightFlag.Brake, _dynamics.BrakingControl.IsActive);
                ActivateLight(LightFlag.Reverse, _dynamics.NativeGearBox.IsAtReverseState);
            }
            else
            {
                ActivateLight(LightFlag.Brake, false);
                ActivateLight(LightFlag.Reverse, false);
            }
        }

        /// <summary>
        /// Subclasses can override this to take the night state from somewhere other than the
        /// public _isNight field.
        /// </summary>
        protected virtual bool IsNight()
        {
            return _isNight;
        }

        /// <summary>
        /// Also overwrites the low-beam and daytime flags every frame. Only high beams, blinkers
        /// and welcome lights keep values set through ActivateLight.
        /// </summary>
        private void UpdateHeadlights()
        {
            bool isNight = IsNight();

            ActivateLight(LightFlag.LowBeams, isNight);
            ActivateLight(LightFlag.Daytime, !isNight && _isEngineTurnedOn);
        }

        private bool TryGrabDynamic()
        {
            _dynamics = gameObject.GetComponent<Drasario.Vehicle.Dynamics>();
            return _dynamics != null;
        }

        /// <summary>
        /// For blinkers, the side bit is stored and the Blinkers flag then follows whether any side
        /// bit is set. Switching a side off also resets the timer, so the next blink starts in its
        /// on phase.
        /// </summary>
        public void ActivateLight(LightFlag lightFlag, bool activated, BlinkersFlag blinkers = BlinkersFlag.Left)
        {
            if (lightFlag == LightFlag.Blinkers)
            {
                _currentBlinkerFlags.SetBit((int) blinkers, activated);

                if (!activated)
                {
                    _blinkerTime = 0;
                }

                _currentLightFlags.SetBit((int)LightFlag.Blinkers, _currentBlinkerFlags.Data != 0);

                return;
            }

            _currentLightFlags.SetBit((int)lightFlag, activated);
        }

        /// <summary>
        /// Same as ActivateLight but writes the forced set. The blinker side bits are shared with
        /// ActivateLight, so forcing a side also marks it in _currentBlinkerFlags.
        /// </summary>
        public void ForceActivateLight(LightFlag lightFlag, bool activated, BlinkersFlag blinkers = BlinkersFlag.Left)
        {
            if (lightFlag == LightFlag.Blinkers)
            {
                _currentBlinkerFlags.SetBit((int)blinkers, activated);

                if (!activated)
                {
                    _blinkerTime = 0;
                }

                _forcedLightFlags.SetBit((int)LightFlag.Blinkers, _currentBlinkerFlags.Data != 0);

                return;
            }

            _forcedLightFlags.SetBit((int)lightFlag, activated);
        }

        /// <summary>
        /// Reports only flags set through ActivateLight; forced flags are not included, unlike in
        /// IsLightEnabled.
        /// </summary>
        public bool IsLightActivated(LightFlag lightFlag)
        {
            return _currentLightFlags.GetBit((int)lightFlag);
        }
        
        /// <summary>
        /// Also requires the on phase, so the result alternates while a blinker is active. Both is
        /// true when either side is set, not only when both are.
        /// </summary>
        public bool IsBlinkerActivated(BlinkersFlag blinkerFlag)
        {
            if (blinkerFlag == BlinkersFlag.Both)
            {
                return (_currentBlinkerFlags.GetBit((int)BlinkersFlag.Left) || _currentBlinkerFlags.GetBit((int)BlinkersFlag.Right)) && _isBlinkerOn;
            }

            return _currentBlinkerFlags.GetBit((int)blinkerFlag) && _isBlinkerOn;
        }

        private bool IsLightEnabled(LightFlag flag)
        {
            return _currentLightFlags.GetBit((int)flag) || _forcedLightFlags.GetBit((int)flag);
        }

        /// <summary>
        /// Channel layout sent as _LightActive and _LightActive2: first mask r brake, g low beams,
        /// b reverse, a high beams; second mask r blinkers, g daytime, b welcome, and its alpha
        /// stays 0.
        /// </summary>
        private void UpdateLightMasks(ref Color lightMask, ref Color lightMask2)
        {
            lightMask.g = IsLightEnabled(LightFlag.LowBeams) ? 1.0f : 0.0f;
            lightMask.a = IsLightEnabled(LightFlag.HighBeams) ? 1.0f : 0.0f;
            lightMask.r = IsLightEnabled(LightFlag.Brake) ? 1.0f : 0.0f;
            lightMask.b = IsLightEnabled(LightFlag.Reverse) ? 1.0f : 0.0f;

            lightMask2.g = IsLightEnabled(LightFlag.Daytime) ? 1.0f : 0.0f;
            lightMask2.r = IsLightEnabled(LightFlag.Blinkers) ? 1.0f : 0.0f;
            lightMask2.b = IsLightEnabled(LightFlag.Welcome) ? 1.0f : 0.0f;
        }
    }
}
