/*
 * A ScriptableObject asset that holds REBLUR denoiser settings and can overwrite them with one of
 * several named presets. When the inspector changes the selected preset, OnValidate sees that it
 * differs from the last applied one and calls ApplyPreset. ApplyPreset then replaces the whole
 * settings object, except for Custom, which keeps the current values. Balanced uses the settings
 * constructor's defaults, and the other presets override only some fields.
 */
using System;
using UnityEngine;

namespace Drasario.Graphics.Denoisers
{
    [CreateAssetMenu(fileName = "NRDREBLURSettings", menuName = "Drasario/Graphics/SRP/Settings/NRDREBLURSettings", order = 0)]
    public class NRDREBLURSettings : ScriptableObject
    {
        /// <summary>
        /// This object is replaced wholesale by every preset except Custom, so hand-edited values
        /// are lost once such a preset is applied.
        /// </summary>
        public REBLURDenoiserSettings settings = new REBLURDenoiserSettings();

        [SerializeField]
        private DenoiserPreset _preset;
        public DenoiserPreset Preset => _preset;

        /// <summary>
        /// Records the last preset that was applied. OnValidate compares it against _preset so a
        /// preset is re-applied only when the selection changes.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        private DenoiserPreset _appliedPreset;

        /// <summary>
        /// Custom is the zero value, so a new asset starts with both fields set to Custom, and
        /// OnValidate applies nothing.
        /// </summary>
        public enum DenoiserPreset { Custom, VeryStable, Stable, Balanced, Responsible, VeryResponsible }

        /// <summary>
        /// Every case sets both _appliedPreset and _preset to the chosen value, so the next
        /// OnValidate finds them equal and does not apply again.
        /// </summary>
        public void ApplyPreset(DenoiserPreset preset)
        {
            switch (preset)
            {
                case DenoiserPreset.Custom:
                    _appliedPreset = DenoiserPreset.Custom;
                    _preset = DenoiserPreset.Custom;
                    break;

                // Balanced has no overrides of its own and is simply a fresh object with
                // constructor defaults.
                case DenoiserPreset.Balanced:
                    settings = new REBLURDenoiserSettings();
                    _appliedPreset = DenoiserPreset.Balanced;
                    _preset = DenoiserPreset.Balanced;
                    break;

                case DenoiserPreset.Stable:
                    // Fields not listed here keep their constructor defaults. The antilag values
                    // are set after construction on the nested object.
                    settings = new REBLURDenoiserSettings
                    {
                        maxAccumulatedFrameNum = 48,
                        maxFastAccumulatedFrameNum = 8,
                        historyFixFrameNum = 4,
                        fastHistoryClampingSigmaScale = 1.5f,
                        diffusePrepassBlurRadius = 40,
                        specularPrepassBlurRadius = 64,
                        minBlurRadius = 1.5f,
                        maxBlurRadius = 36.0f
                    };
                    settings.antilagSettings.luminanceSigmaScale = 2.5f;
                    settings.antilagSettings.luminanceSensitivity = 4.0f;
                    _appliedPreset = DenoiserPreset.Stable;
                    _preset = DenoiserPreset.Stable;
                    break;

                case DenoiserPreset.Responsible:
                    settings = new REBLURDenoiserSettings
                    {
                        maxAccumulatedFrameNum = 20,
                        maxFastAccumulatedFrameNum = 4,
                        historyFixFrameNum = 2,
                        fastHistoryClampingSigmaScale = 2.2f,
                        diffusePrepassBlurRadius = 20,
                        specularPrepassBlurRadius = 36,
                        minBlurRadius = 0.75f,
                        maxBlurRadius = 24.0f
                    };
                    settings.antilagSettings.luminanceSigmaScale = 1.5f;
                    settings.antilagSettings.luminanceSensitivity = 2.0f;
                    _appliedPreset = DenoiserPreset.Responsible;
                    _preset = DenoiserPreset.Responsible;
                    break;

                case DenoiserPreset.VeryResponsible:
                    // Sets the shortest history of any preset. Across the presets from VeryStable
                    // through Stable and Responsible to VeryResponsible, maxAccumulatedFrameNum
                    // goes 64, 48, 20, 10, and maxBlurRadius goes 40, 36, 24, 18.
                    settings = new REBLURDenoiserSettings
                    {
                        maxAccumulatedFrameNum = 10,
                        maxFastAccumulatedFrameNum = 2,
                        historyFixFrameNum = 1,
                        fastHistoryClampingSigmaScale = 2.4f,
                        diffusePrepassBlurRadius = 14,
                        specularPrepassBlurRadius = 16,
                        minBlurRadius = 0.5f,
                        maxBlurRadius = 18.0f,
                        lobeAngleFraction = 0.1f,
                        roughnessFraction = 0.1f,
                        fireflySuppressorMinRelativeScale = 2.2f
                    };
                    settings.antilagSettings.luminanceSigmaScale = 1.2f;
                    settings.antilagSettings.luminanceSensitivity = 1.4f;
                    _appliedPreset = DenoiserPreset.VeryResponsible;
                    _preset = DenoiserPreset.VeryResponsible;
                    break;

                case DenoiserPreset.VeryStable:
                    // VeryStable is the only preset that sets minHitDistanceWeight. It also sets
                    // lobe and roughness fractions of 0.2, twice those of VeryResponsible.
                    settings = new REBLURDenoiserSettings
                    {
                        maxAccumulatedFrameNum = 64,
                        maxFastAccumulatedFrameNum = 10,
                        historyFixFrameNum = 6,
                        fastHistoryClampingSigmaScale = 1.4f,
                        diffusePrepassBlurRadius = 52,
                        specularPrepassBlurRadius = 80,
                        minHitDistanceWeight = 0.15f,
                        minBlurRadius = 1.5f,
                        maxBlurRadius = 40.0f,
                        lobeAngleFraction = 0.2f,
                        roughnessFraction = 0.2f,
                        fireflySuppressorMinRelativeScale = 1.6f
                    };
                    settings.antilagSettings.luminanceSigmaScale = 2.8f;
                    settings.antilagSettings.luminanceSensitivity = 4.5f;
                    _appliedPreset = DenoiserPreset.VeryStable;
                    _preset = DenoiserPreset.VeryStable;
                    break;

                default:
                    // Reached only by enum values outside the six declared ones, for example a
                    // cast integer.
                    throw new NotImplementedException($"Unknown preset: {preset}");
            }
        }

        /// <summary>
        /// Example: switching the preset from Stable to Responsible leaves _appliedPreset at
        /// Stable, so the mismatch triggers ApplyPreset(Responsible). Editing a single field while
        /// Stable stays selected triggers nothing, and the edit is kept.
        /// </summary>
        private void OnValidate()
        {
            if (_preset != _appliedPreset)
            {
                ApplyPreset(_preset);
            }
        }
    }
}
