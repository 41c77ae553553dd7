/*
 * Drives a traffic vehicle's lights through two outputs: seven groups of DrasarioLight found by
 * GameObject-name prefix, and light masks on every material whose shader is listed in
 * _lightShaders. Each frame, Update turns the light flags into two color masks and refreshes the
 * brake, reverse and headlight flags from the vehicle dynamics and the climate settings. It then
 * darkens the blinker channel during the off half of each blink cycle, eases the material masks
 * toward that target, and enables each light group to match its flag. Flags come from two sources:
 * ActivateLight sets the current state and ForceActivateLight sets a forced state, and a light
 * shows when either one has it. Lights and materials are gathered in Start and again once the
 * TrafficActor reports that creation is complete.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.GCU3;
using Drasario.GCU3.Actor;
using Drasario.Graphics;
using Drasario.Racing.Actor;
using Drasario.Vehicle;
using UnityEngine;
using Color = UnityEngine.Color;
using Material = UnityEngine.Material;

namespace Drasario.Racing.Rendering
{
    [RequireComponent(typeof(TrafficActor))]
    public class TrafficActorLighter : MonoBehaviour
    {
        /// <summary>
        /// Each flag is a distinct power of two, declared in the same order as LightNames;
        /// UpdateLights maps light-group indices 0 to 6 onto these flags in that order.
        /// </summary>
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
        
        /// <summary>
        /// Both has a value of its own, but IsBlinkerActivated treats Both as "Left or Right"
        /// instead of checking its own bit.
        /// </summary>
        public enum BlinkersFlag
        {
            Left = 1 << 0,
            Right = 1 << 1,
            Both = 1 << 2,
        }
        
        /// <summary>
        /// List of the name of the GameObject containing all DrasarioLights of type
        /// </summary>
        private static string[] LightNames = new[]
        {
            "L_LowBeamsLight", "L_HighBeamsLight",
            "L_BrakeLight", "L_ReverseLight",
            "L_DaytimeLight", "L_BlinkersLight", "L_WelcomeLight"
        };

        /// <summary>
        /// List of the shader handling the lights alteration
        /// </summary>
        [SerializeField] private string[] _lightShaders = new string[0];
        /// <summary>
        /// Rate of the exponential fade in UpdateMaterialsMask; larger values reach the target mask
        /// sooner.
        /// </summary>
        [SerializeField] private float _lightToggleSpeed = 20.0f;
        
        private TrafficActor _vehicleActor = null;

        private Drasario.Vehicle.Dynamics _dynamics = null;
        /// <summary>
        /// Serialized and never changed by this class; it only gates the daytime running lights.
        /// </summary>
        [SerializeField] private bool _isEngineTurnedOn = true;
        private Material[] _lightMaterials;

        /// <summary>
        /// Matrix of lights containing one array of light per possible index in LightNames
        /// </summary>
        private DrasarioLight[][] _lights;

        /*
         * Define the color to set to the lights depending on their state.
         * It will be tweaked for fading the light if there is a change between
         * current and desired masks.
         */
        private Color _currentLightMask = new(0, 0, 0, 0);
        private Color _currentLightMask2 = new(0, 0, 0, 0);
        /// <summary>
        /// The current masks hold the eased values, while the applied masks remember what was last
        /// written to the materials, so frames where nothing changed skip the SetColor calls;
        /// _isFirstUpdate forces one write even while the masks are still clear.
        /// </summary>
        private Color _appliedLightMask = new(0, 0, 0, 0);
        private Color _appliedLightMask2 = new(0, 0, 0, 0);
        private bool _isFirstUpdate = true;

        /// <summary>
        /// The lights states which are forced by an external source
        /// </summary>
        private BitArray _forcedLightFlags;
        
        /// <summary>
        /// The lights states internally detected
        /// </summary>
        private BitArray _currentLightFlags;
        
        /// <summary>
        /// Only sub-flags of <see cref="LightFlag.Blinkers"/>
        /// </summary>
        private BitArray _currentBlinkerFlags;

        /// <summary>
        /// Seconds since the blinkers were last switched off; UpdateBlinkers derives the on/off
        /// phase from it.
        /// </summary>
        private float _blinkerTime;
        private bool _isBlinkerOn;

        protected void Start()
        {
            // Lights and materials are searched before the dynamics are fetched, and
            // FindLightMaterials ends by calling Update, so that first pass runs with _dynamics
            // null and the brake and reverse flags off.
            FindLights();
            FindLightMaterials();

            TryGrabDynamic();

            _vehicleActor = GetComponent<TrafficActor>();
            if (_vehicleActor != null)
            {
                // Both searches are repeated once the actor reports creation complete, so lights
                // and materials present only after building are included.
                _vehicleActor.CreationCompletedEvent += OnCreationCompleted;
            }
        }

        protected void OnDestroy()
        {
            _lightMaterials = null;
            _lights = null;
            _dynamics = null;

            if (_vehicleActor != null)
            {
                _vehicleActor.CreationCompletedEvent -= OnCreationCompleted;
            }
            
            _vehicleActor = null;
        }

        private void OnCreationCompleted(IBuilderAccessor obj)
        {
            FindLights();
            FindLightMaterials();

            if (_vehicleActor != null)
            {
                // Unsubscribing makes this a one-shot, so later creation events don't trigger
                // another scan.
                _vehicleActor.CreationCompletedEvent -= OnCreationCompleted;
            }
        }

        protected void Update()
        {
            // Both masks start clear each frame, so the second mask's alpha, which nothing sets,
            // stays 0.
            Color lightMask = Color.clear, lightMask2 = Color.clear;
            // The masks are built from the flags as they stood before this frame's brake, reverse
            // and headlight updates, while UpdateLights at the end uses the flags after them.
            UpdateLightMasks(ref lightMask, ref lightMask2);
            UpdateBrakeAndRearLights();
            UpdateHeadlights();
            UpdateBlinkers(ref lightMask, ref lightMask2);

            UpdateMaterialsMask(in lightMask, in lightMask2);
            UpdateLights();
        }

        private void UpdateBlinkers(ref Color desiredLightMask, ref Color desiredLightMask2)
        {
            _blinkerTime += Time.deltaTime;

            // Doubling the time gives half-second phases: at 0.3 s, 0.6 truncates to 0 (even, so
            // on); at 0.7 s, 1.4 truncates to 1 (odd, so off). Each second is therefore on, then
            // off.
            if ((int)(_blinkerTime * 2) % 2 == 1)
            {
                _isBlinkerOn = false;
                // Only the shader's blinker channel goes dark; the blinker DrasarioLights keep
                // following the flag in UpdateLights.
                desiredLightMask2.r = 0;
            }
            else
            {
                _isBlinkerOn = true;
            }
        }

        /// <summary>
        /// Update current light masks value and sets them to all materials responsible for changing visual appearance accordingly.
        /// </summary>
        private void UpdateMaterialsMask(in Color desiredLightMask, in Color desiredLightMask2)
        {
            // Using 1 - exp(-speed * dt) keeps the fade independent of frame rate; with speed 20
            // and dt 0.016, fadeSpeed is 0.32 and each frame closes about 27% of the remaining
            // gap.
            var fadeSpeed = _lightToggleSpeed * Time.deltaTime;

            // ComputeColorScale averages only r, g and b, so a change in alpha alone (high beams)
            // shows no difference and snaps at once instead of fading; once the averages are
            // within 0.01, the mask snaps to the target to end the fade.
            if (Mathf.Abs(ComputeColorScale(_currentLightMask) - ComputeColorScale(desiredLightMask)) > 0.01f)
            {
                _currentLightMask = Color.Lerp(_currentLightMask, desiredLightMask, 1 - Mathf.Exp(-fadeSpeed));
            }
            else
            {
                _currentLightMask = desiredLightMask;
            }

            if (Mathf.Abs(ComputeColorScale(_currentLightMask2) - ComputeColorScale(desiredLightMask2)) > 0.01f)
            {
                _currentLightMask2 = Color.Lerp(_currentLightMask2, desiredLightMask2, 1 - Mathf.Exp(-fadeSpeed));
            }
            else
            {
                _currentLightMask2 = desiredLightMask2;
            }

            int materialCount = _lightMaterials.Length;
            if (materialCount > 0)
            {
                // Materials are written only when an eased mask has moved, plus once on the first
                // call.
                if (_appliedLightMask != _currentLightMask || _appliedLightMask2 != _currentLightMask2 || _isFirstUpdate)
                {
                    _isFirstUpdate = false;
                    _appliedLightMask = _currentLightMask;
                    _appliedLightMask2 = _currentLightMask2;
                    for (int iMat = 0; iMat < materialCount; ++iMat)
                    {
                        _lightMaterials[iMat].SetColor(Uniforms.LightMaskProperty, _appliedLightMask);
                        _lightMaterials[iMat].SetColor(Uniforms.LightMask2Property, _appliedLightMask2);
                        // The blinker side bits go to the shader as a float, and only on frames
                        // where a mask changed.
                        _lightMaterials[iMat].SetFloat(Uniforms.BlinkerActiveMaskProperty, _currentBlinkerFlags.Data);
                    }
                }
            }
        }
        
        private float ComputeColorScale(Color color)
        {
            return (color.r + color.g + color.b) / 3;
        }

        private void UpdateLights()
        {
            if (_lights == null)
            {
                return;
            }

            // Indices follow LightNames order, so slot 0 holds the lights whose names start with
            // L_LowBeamsLight; each group follows the merged current and forced flags.
            ToggleLights(_lights[0], IsLightEnabled(LightFlag.LowBeams));
            ToggleLights(_lights[1], IsLightEnabled(LightFlag.HighBeams));
            ToggleLights(_lights[2], IsLightEnabled(LightFlag.Brake));
            ToggleLights(_lights[3], IsLightEnabled(LightFlag.Reverse));
            ToggleLights(_lights[4], IsLightEnabled(LightFlag.Daytime));
            ToggleLights(_lights[5], IsLightEnabled(LightFlag.Blinkers));
            ToggleLights(_lights[6], IsLightEnabled(LightFlag.Welcome));
        }

        private static void ToggleLights(DrasarioLight[] lights, bool value)
        {
            for (int iLight = 0; iLight < lights.Length; ++iLight)
            {
                lights[iLight].enabled = value;
            }
        }

        /// <summary>
        /// Fill <see cref="_lightMaterials"/> with all materials concerned with shader listed in <see cref="_lightShaders"/>
        /// </summary>
        private void FindLightMaterials()
        {
            // The HashSet keeps a material shared by several renderers from appearing more than
            // once, so it is written once per update.
            HashSet<Material> lightMaterials = new();

            Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
            foreach (var renderer in renderers)
            {
                Material[] materials = Drasario.Graphics.GraphicsHelper.GetInstantiatedMaterials(renderer);
                for (int iMat = 0; iMat < materials.Length; ++iMat)
                {
                    if (materials[iMat] != null && materials[iMat].shader != null
                        && IsLightShader(materials[iMat].shader.name))
                    {
                        lightMaterials.Add(materials[iMat]);
                    }
                }
            }

            _lightMaterials = new Material[lightMaterials.Count];
            lightMaterials.CopyTo(_lightMaterials);

            // Update opacities for lights
            Update();
        }

        /// <summary>
        /// Fill <see cref="_lights"/> with all lights concerned with lightNames in <see cref="LightNames"/>
        /// </summary>
        private void FindLights()
        {
            // There are seven slots, one per LightNames entry; a group with no matching light
            // becomes an empty array, and ToggleLights then does nothing for it.
            _lights = new DrasarioLight[7][];
            DrasarioLight[] candidateLights = gameObject.GetComponentsInChildren<DrasarioLight>(true);
            List<DrasarioLight> lights = new(8);

            for (int iLightName = 0; iLightName < 7; ++iLightName)
            {
                for (int iCandidate = 0; iCandidate < candidateLights.Length; ++iCandidate)
                {
                    // This is a prefix match, so several children can share a group as long as
                    // their names begin with its name; a light that matches no prefix is ignored.
                    if (candidateLights[iCandidate].gameObject.name.StartsWith(LightNames[iLightName]))
                    {
                        lights.Add(candidateLights[iCandidate]);
                    }
                }

                _lights[iLightName] = lights.ToArray();
                
                lights.Clear();
            }
        }

        private bool IsLightShader(string shaderName)
        {
            foreach (string lightShader in _lightShaders)
            {
                // string.Equals compares the full shader name exactly and is case-sensitive.
                if (lightShader.Equals(shaderName))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Update the state of the brake and the rear lights
        /// </summary>
        private void UpdateBrakeAndRearLights()
        {
            // Without initialized dynamics, both rear lights are switched off rather than left as
            // they were.
            if (_dynamics != null && _dynamics.IsInitialized)
            {
                // Update Brake light
                ActivateLight(LightFlag.Brake, _dynamics.BrakingControl.IsActive);

                // Update Reverse light
                bool isReverseGearActive = _dynamics.NativeGearBox.IsAtReverseState;
                ActivateLight(LightFlag.Reverse, isReverseGearActive);
            }
            else
            {
                ActivateLight(LightFlag.Brake, false);
                ActivateLight(LightFlag.Reverse, false);
            }
        }

        protected bool IsNight()
        {
            var climateSettings = GraphicsSettingsContainer.Get<GCU3ClimateVehicleLightsSettings>(
                GCU3ClimateVehicleLightsSettings.GraphicsSettingsType);
            // If the climate settings are missing, it counts as day.
            return climateSettings != null && climateSettings.ClimateNeedLights;
        }

        /// <summary>
        /// Update the state of the headlights
        /// </summary>
        private void UpdateHeadlights()
        {
            bool isNight = IsNight();

            ActivateLight(LightFlag.LowBeams, isNight);
            // Daytime running lights show only by day with the engine on; at night, the low beams
            // take over.
            ActivateLight(LightFlag.Daytime, !isNight && _isEngineTurnedOn);
        }

        /// <summary>
        /// Try to get the dynamics from the owner actor.
        /// </summary>
        private bool TryGrabDynamic()
        {
            _dynamics = GetComponent<Drasario.Vehicle.Dynamics>();

            return _dynamics != null;
        }

        /// <summary>
        /// To be called by external code (e.g. dots) to say that a light should be activated during the next frames
        /// </summary>
        public void ActivateLight(LightFlag lightFlag, bool activated,
            BlinkersFlag blinkers = BlinkersFlag.Left)
        {
            // The blinker side bits are shared with ForceActivateLight, and the Blinkers flag is
            // on while any side bit is set. Switching a side off restarts the blink timer, so the
            // next activation begins in the on phase (0 * 2 is even).
            if (lightFlag == LightFlag.Blinkers)
            {
                _currentBlinkerFlags.SetBit((int) blinkers, activated);
                if (!activated)
                {
                    _blinkerTime = 0;
                }

                _currentLightFlags.SetBit((int) LightFlag.Blinkers,
                    _currentBlinkerFlags.Data != 0);
            }
            else
            {
                // Nothing here clears a flag, so a light set through this call stays on until it
                // is set false again; brake, reverse, low-beam and daytime flags are rewritten on
                // every Update.
                _currentLightFlags.SetBit((int) lightFlag, activated);
            }
        }

        /// <summary>
        /// To be called by external code (e.g. dots) to say that a light should be activated for the entire session
        /// </summary>
        public void ForceActivateLight(LightFlag lightFlag, bool activated,
            BlinkersFlag blinkers = BlinkersFlag.Left)
        {
            if (lightFlag == LightFlag.Blinkers)
            {
                _currentBlinkerFlags.SetBit((int) blinkers, activated);
                if (!activated)
                {
                    _blinkerTime = 0;
                }

                _forcedLightFlags.SetBit((int) LightFlag.Blinkers,
                    _currentBlinkerFlags.Data != 0);
            }
            else
            {
                // Forced flags are cleared only by another ForceActivateLight call with false;
                // since IsLightEnabled ORs them with the current flags, ActivateLight cannot turn
                // a forced light off.
                _forcedLightFlags.SetBit((int) lightFlag, activated);
            }
        }
        
        public bool IsLightActivated(LightFlag lightFlag)
        {
            // Reads only the current flags, so a light that is only forced reports false.
            return _currentLightFlags.GetBit((int) lightFlag);
        }

        public bool IsBlinkerActivated(BlinkersFlag blinkerFlag)
        {
            if (blinkerFlag == BlinkersFlag.Both)
            {
                // Both counts as active when Left or Right is set, and only during the on half of
                // the blink cycle.
                return (_currentBlinkerFlags.GetBit((int) BlinkersFlag.Left)
                        || _currentBlinkerFlags.GetBit((int) BlinkersFlag.Right)) 
                       && _isBlinkerOn;
            }
            
            return _currentBlinkerFlags.GetBit((int) blinkerFlag) && _isBlinkerOn;
        }

        private bool IsLightEnabled(LightFlag flag)
        {
            return _currentLightFlags.GetBit((int) flag) || _forcedLightFlags.GetBit((int) flag);
        }

        /// <summary>
        /// Update the 'lightMask' and the 'lightMask2' with the value for the active lights.
        /// </summary>
        private void UpdateLightMasks(ref Color lightMask, ref Color lightMask2)
        {
            // Channel layout written to the materials: the first mask has brake in r, low beams in
            // g, reverse in b and high beams in a; the second has blinkers in r, daytime in g and
            // welcome in b.
            lightMask.g = IsLightEnabled(LightFlag.LowBeams) ? 1.0f : 0.0f;
            lightMask.a = IsLightEnabled(LightFlag.HighBeams) ? 1.0f : 0.0f;
            lightMask.r = IsLightEnabled(LightFlag.Brake) ? 1.0f : 0.0f;
            lightMask.b = IsLightEnabled(LightFlag.Reverse) ? 1.0f : 0.0f;

            lightMask2.g = IsLightEnabled(LightFlag.Daytime) ? 1.0f : 0.0f;
            lightMask2.r = IsLightEnabled(LightFlag.Blinkers) ? 1.0f : 0.0f;
            lightMask2.b = IsLightEnabled(LightFlag.Welcome) ? 1.0f : 0.0f;
        }

        private static class Uniforms
        {
            /// <summary>
            /// Shader property ids are looked up once and reused for every SetColor and SetFloat
            /// call.
            /// </summary>
            public static readonly int LightMaskProperty = Shader.PropertyToID("_LightActive");
            public static readonly int LightMask2Property = Shader.PropertyToID("_LightActive2");
            public static readonly int BlinkerActiveMaskProperty = Shader.PropertyToID("_BlinkerActiveMask");
        }
    }
}
