/*
 * Keeps a RELAXDenoiserSettings object, the type Denoise_RELAX takes and turns into plugin data
 * with GetData, as an editor asset. Three serialized fields work together: settings holds the
 * values, _preset is the selection shown in the Inspector, and _appliedPreset remembers which
 * selection was last written into settings. When the asset changes, OnValidate compares the two
 * preset fields and calls ApplyPreset only when they differ. ApplyPreset then rebuilds settings
 * and sets both preset fields to the same value, so the next validation does nothing.
 */
using System;
using UnityEngine;

namespace Drasario.Graphics.Denoisers
{
    /// <summary>
    /// Editor asset that holds the RELAX settings. It uses the same preset mechanism as the REBLUR
    /// asset, with RELAX-specific values.
    /// </summary>
    [CreateAssetMenu(fileName = "NRDRELAXSettings", menuName = "Drasario/Graphics/SRP/Settings/NRDRELAXSettings", order = 0)]
    public class NRDRELAXSettings : ScriptableObject
    {
        /// <summary>
        /// ApplyPreset assigns a new object here rather than editing this one, so any reference to
        /// the old settings object held elsewhere will not see preset changes.
        /// </summary>
        public RELAXDenoiserSettings settings = new RELAXDenoiserSettings();

        [SerializeField]
        private DenoiserPreset _preset;
        /// <summary>
        /// Read-only view of the selection; outside code can change it only through ApplyPreset.
        /// </summary>
        public DenoiserPreset Preset => _preset;

        /// <summary>
        /// Hidden record of the last applied preset. It is compared with _preset in OnValidate.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        private DenoiserPreset _appliedPreset;

        /// <summary>
        /// Custom is the first member and so the default value. A new asset starts with both
        /// _preset and _appliedPreset at Custom, so OnValidate applies nothing and settings keep
        /// the field initializer's defaults. The value is saved as an integer, so reordering
        /// members changes the meaning of saved assets.
        /// </summary>
        public enum DenoiserPreset { Custom, VeryStable, Stable, Balanced, Responsible, VeryResponsible }

        /// <summary>
        /// Any preset other than Custom rebuilds settings from scratch, so earlier manual edits are
        /// discarded.
        /// </summary>
        public void ApplyPreset(DenoiserPreset preset)
        {
            switch (preset)
            {
                // Custom keeps the current values untouched.
                case DenoiserPreset.Custom:
                    // Setting both fields to the same value makes the OnValidate comparison equal
                    // afterwards.
                    _appliedPreset = DenoiserPreset.Custom;
                    _preset = DenoiserPreset.Custom;
                    break;

                case DenoiserPreset.Balanced:
                    // Balanced is a fresh default object, the same values the field initializer
                    // gives a new asset.
                    settings = new RELAXDenoiserSettings();
                    _appliedPreset = DenoiserPreset.Balanced;
                    _preset = DenoiserPreset.Balanced;
                    break;

                // Stable versus Responsible: 48 against 20 frames of history, more à-trous
                // iterations and lower antilag acceleration and reset. The image changes more
                // slowly but holds more steadily.
                case DenoiserPreset.Stable:
                    settings = new RELAXDenoiserSettings
                    {
                        diffuseMaxAccumulatedFrameNum = 48,
                        specularMaxAccumulatedFrameNum = 48,
                        diffuseMaxFastAccumulatedFrameNum = 8,
                        specularMaxFastAccumulatedFrameNum = 8,
                        historyFixFrameNum = 4,
                        fastHistoryClampingSigmaScale = 1.6f,
                        diffusePrepassBlurRadius = 40,
                        specularPrepassBlurRadius = 64,
                        atrousIterationNum = 6
                    };
                    // The antilag values are set after the initializer on the new object's
                    // antilagSettings, so they rely on the constructor creating that member.
                    settings.antilagSettings.accelerationAmount = 0.2f;
                    settings.antilagSettings.spatialSigmaScale = 5.0f;
                    settings.antilagSettings.temporalSigmaScale = 0.4f;
                    settings.antilagSettings.resetAmount = 0.35f;
                    // Both preset fields are set at the end of each case, so a settings object and
                    // its preset label change together in one call.
                    _appliedPreset = DenoiserPreset.Stable;
                    _preset = DenoiserPreset.Stable;
                    break;

                case DenoiserPreset.Responsible:
                    settings = new RELAXDenoiserSettings
                    {
                        diffuseMaxAccumulatedFrameNum = 20,
                        specularMaxAccumulatedFrameNum = 20,
                        diffuseMaxFastAccumulatedFrameNum = 4,
                        specularMaxFastAccumulatedFrameNum = 4,
                        historyFixFrameNum = 2,
                        fastHistoryClampingSigmaScale = 2.2f,
                        diffusePrepassBlurRadius = 20,
                        specularPrepassBlurRadius = 36,
                        atrousIterationNum = 4
                    };
                    // These are higher than Stable's 0.2, 5.0, 0.4 and 0.35, except for
                    // spatialSigmaScale, which is lower.
                    settings.antilagSettings.accelerationAmount = 0.45f;
                    settings.antilagSettings.spatialSigmaScale = 4.0f;
                    settings.antilagSettings.temporalSigmaScale = 0.7f;
                    settings.antilagSettings.resetAmount = 0.7f;
                    _appliedPreset = DenoiserPreset.Responsible;
                    _preset = DenoiserPreset.Responsible;
                    break;

                // The only preset with different diffuse and specular history caps: 12 against 10
                // frames, and 3 against 2 for fast history.
                case DenoiserPreset.VeryResponsible:
                    // Besides shorter history, this preset turns on anti-firefly and roughness
                    // edge stopping and tightens the luminance and lobe fractions.
                    settings = new RELAXDenoiserSettings
                    {
                        diffuseMaxAccumulatedFrameNum = 12,
                        specularMaxAccumulatedFrameNum = 10,
                        diffuseMaxFastAccumulatedFrameNum = 3,
                        specularMaxFastAccumulatedFrameNum = 2,
                        historyFixFrameNum = 2,
                        fastHistoryClampingSigmaScale = 2.4f,
                        diffusePrepassBlurRadius = 14,
                        specularPrepassBlurRadius = 16,
                        diffusePhiLuminance = 1.2f,
                        specularPhiLuminance = 0.7f,
                        lobeAngleFraction = 0.4f,
                        roughnessFraction = 0.1f,
                        specularLobeAngleSlack = 0.1f,
                        atrousIterationNum = 4,
                        enableAntiFirefly = true,
                        enableRoughnessEdgeStopping = true
                    };
                    // Of the four presets that set antilag values, this one has the highest
                    // acceleration (0.6) and reset (0.85).
                    settings.antilagSettings.accelerationAmount = 0.6f;
                    settings.antilagSettings.spatialSigmaScale = 3.8f;
                    settings.antilagSettings.temporalSigmaScale = 0.8f;
                    settings.antilagSettings.resetAmount = 0.85f;
                    _appliedPreset = DenoiserPreset.VeryResponsible;
                    _preset = DenoiserPreset.VeryResponsible;
                    break;

                // Sets the most fields of any preset. Anything left out, including the confidence
                // and edge-stopping defaults, falls back to the values of a fresh
                // RELAXDenoiserSettings.
                case DenoiserPreset.VeryStable:
                    settings = new RELAXDenoiserSettings
                    {
                        diffuseMaxAccumulatedFrameNum = 64,
                        specularMaxAccumulatedFrameNum = 64,
                        diffuseMaxFastAccumulatedFrameNum = 10,
                        specularMaxFastAccumulatedFrameNum = 10,
                        historyFixFrameNum = 6,
                        fastHistoryClampingSigmaScale = 1.4f,
                        diffusePrepassBlurRadius = 52,
                        specularPrepassBlurRadius = 80,
                        minHitDistanceWeight = 0.15f,
                        spatialVarianceEstimationHistoryThreshold = 6,
                        diffusePhiLuminance = 1.6f,
                        specularPhiLuminance = 0.8f,
                        lobeAngleFraction = 0.6f,
                        roughnessFraction = 0.2f,
                        specularVarianceBoost = 0.25f,
                        specularLobeAngleSlack = 0.2f,
                        atrousIterationNum = 8,
                        diffuseMinLuminanceWeight = 0.05f,
                        specularMinLuminanceWeight = 0.08f,
                        depthThreshold = 0.004f,
                        confidenceDrivenRelaxationMultiplier = 1.0f,
                        confidenceDrivenLuminanceEdgeStoppingRelaxation = 0.5f,
                        confidenceDrivenNormalEdgeStoppingRelaxation = 0.5f,
                        luminanceEdgeStoppingRelaxation = 0.7f,
                        normalEdgeStoppingRelaxation = 0.45f,
                        roughnessEdgeStoppingRelaxation = 1.2f,
                        enableAntiFirefly = true,
                        enableRoughnessEdgeStopping = true
                    };
                    // These are the lowest acceleration (0.15) and reset (0.25) among the presets
                    // that set antilag values, with the widest spatial sigma (6.0).
                    settings.antilagSettings.accelerationAmount = 0.15f;
                    settings.antilagSettings.spatialSigmaScale = 6.0f;
                    settings.antilagSettings.temporalSigmaScale = 0.35f;
                    settings.antilagSettings.resetAmount = 0.25f;
                    _appliedPreset = DenoiserPreset.VeryStable;
                    _preset = DenoiserPreset.VeryStable;
                    break;

                default:
                    // Only reached for values outside the declared enum members.
                    throw new NotImplementedException($"Unknown preset: {preset}");
            }
        }

        /// <summary>
        /// Reapplies only when the chosen preset differs from the applied one. Manual edits under
        /// an unchanged selection survive validation.
        /// </summary>
        private void OnValidate()
        {
            // Example: an asset saved as Stable/Stable is switched to Responsible in the
            // Inspector. The values differ, so ApplyPreset(Responsible) rebuilds settings and sets
            // both fields to Responsible. Later field edits leave the two preset fields equal, so
            // those edits are kept.
            if (_preset != _appliedPreset)
            {
                // Choosing Custom here does not reset anything, so the previous preset's values
                // stay and can then be edited freely.
                ApplyPreset(_preset);
            }
        }
    }
}
