/*
 * Holds RELAX tuning values in serializable classes and flattens them into plain structs.
 * RELAXDenoiserSettings owns one nested antilag object plus many scalars. Its GetData copies them,
 * with the antilag block from RelaxAntilagSettings.GetData, into RELAXDenoiserSettings.Data. The
 * class and the struct declare some fields in different orders, and only the struct's order fixes
 * its layout.
 */
using System;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.Denoisers
{
    /// <summary>
    /// [Serializable] lets Unity store and edit these four values as part of RELAXDenoiserSettings.
    /// New instances start with the defaults shown.
    /// </summary>
    [Serializable]
    public class RelaxAntilagSettings
    {
        public float accelerationAmount = 0.3f;
        public float spatialSigmaScale = 4.5f;
        public float temporalSigmaScale = 0.5f;
        public float resetAmount = 0.5f;

        /// <summary>
        /// Returns a fresh value copy, so later edits to this object do not change a struct already
        /// handed out.
        /// </summary>
        public Data GetData()
        {
            return new Data()
            {
                accelerationAmount = accelerationAmount,
                spatialSigmaScale = spatialSigmaScale,
                temporalSigmaScale = temporalSigmaScale,
                resetAmount = resetAmount,
            };
        }

        /// <summary>
        /// Declaration order fixes the layout, because C# structs are sequential by default.
        /// </summary>
        public struct Data
        {
            public float accelerationAmount;
            public float spatialSigmaScale;
            public float temporalSigmaScale;
            public float resetAmount;
        }
    }

    /// <summary>
    /// antilagSettings is created by its initializer. GetData throws NullReferenceException if it
    /// has since been set to null.
    /// </summary>
    [Serializable]
    public class RELAXDenoiserSettings
    {
        /// <summary>
        /// Declared first here but placed after roughnessFraction in Data. Class order has no
        /// effect on GetData or on the layout of Data.
        /// </summary>
        public float specularVarianceBoost;

        public RelaxAntilagSettings antilagSettings = new RelaxAntilagSettings();
        public uint diffuseMaxAccumulatedFrameNum = 30;
        public uint specularMaxAccumulatedFrameNum = 30;
        public uint diffuseMaxFastAccumulatedFrameNum = 6;
        public uint specularMaxFastAccumulatedFrameNum = 6;
        public uint historyFixFrameNum = 3;
        public uint historyFixBasePixelStride = 14;
        public uint historyFixAlternatePixelStride = 14;
        public float historyFixEdgeStoppingNormalPower = 8.0f;
        public float fastHistoryClampingSigmaScale = 2.0f;
        public float diffusePrepassBlurRadius = 30.0f;
        public float specularPrepassBlurRadius = 50.0f;
        public float minHitDistanceWeight = 0.1f;
        public uint spatialVarianceEstimationHistoryThreshold = 3;
        public float diffusePhiLuminance = 2.0f;
        public float specularPhiLuminance = 1.0f;
        public float lobeAngleFraction = 0.5f;
        public float roughnessFraction = 0.15f;
        public float specularLobeAngleSlack = 0.15f;
        public uint atrousIterationNum = 5;
        /// <summary>
        /// These fields have no initializers, so both minimum luminance weights and the three
        /// confidence-driven values below start at 0.
        /// </summary>
        public float diffuseMinLuminanceWeight;
        public float specularMinLuminanceWeight;
        public float depthThreshold = 0.003f;
        public float confidenceDrivenRelaxationMultiplier;
        public float confidenceDrivenLuminanceEdgeStoppingRelaxation;
        public float confidenceDrivenNormalEdgeStoppingRelaxation;
        public float luminanceEdgeStoppingRelaxation = 0.5f;
        public float normalEdgeStoppingRelaxation = 0.3f;
        public float roughnessEdgeStoppingRelaxation = 1.0f;
        public float minMaterialForDiffuse = 4;
        public float minMaterialForSpecular = 4;
        /// <summary>
        /// The two mode enums start at enum value 0.
        /// </summary>
        public CheckerboardMode checkerboardMode;
        public HitDistanceReconstructionMode hitDistanceReconstructionMode;
        /// <summary>
        /// Starts false here but true in the REBLUR settings. enableRoughnessEdgeStopping starts
        /// true.
        /// </summary>
        public bool enableAntiFirefly;
        public bool enableRoughnessEdgeStopping = true;

        /// <summary>
        /// Assigns fields in a different order from Data, which does not matter because object
        /// initializers assign by name. A Data field missing from this list would stay at its
        /// default value.
        /// </summary>
        public Data GetData()
        {
            return new Data()
            {
                antilagSettings = antilagSettings.GetData(),
                diffuseMaxAccumulatedFrameNum = diffuseMaxAccumulatedFrameNum,
                specularMaxAccumulatedFrameNum = specularMaxAccumulatedFrameNum,
                diffuseMaxFastAccumulatedFrameNum = diffuseMaxFastAccumulatedFrameNum,
                specularMaxFastAccumulatedFrameNum = specularMaxFastAccumulatedFrameNum,
                historyFixFrameNum = historyFixFrameNum,
                historyFixBasePixelStride = historyFixBasePixelStride,
                historyFixAlternatePixelStride = historyFixAlternatePixelStride,
                historyFixEdgeStoppingNormalPower = historyFixEdgeStoppingNormalPower,
                fastHistoryClampingSigmaScale = fastHistoryClampingSigmaScale,
                diffusePrepassBlurRadius = diffusePrepassBlurRadius,
                specularPrepassBlurRadius = specularPrepassBlurRadius,
                minHitDistanceWeight = minHitDistanceWeight,
                spatialVarianceEstimationHistoryThreshold = spatialVarianceEstimationHistoryThreshold,
                diffusePhiLuminance = diffusePhiLuminance,
                specularPhiLuminance = specularPhiLuminance,
                lobeAngleFraction = lobeAngleFraction,
                roughnessFraction = roughnessFraction,
                specularVarianceBoost = specularVarianceBoost,
                specularLobeAngleSlack = specularLobeAngleSlack,
                atrousIterationNum = atrousIterationNum,
                diffuseMinLuminanceWeight = diffuseMinLuminanceWeight,
                specularMinLuminanceWeight = specularMinLuminanceWeight,
                depthThreshold = depthThreshold,
                confidenceDrivenRelaxationMultiplier = confidenceDrivenRelaxationMultiplier,
                confidenceDrivenLuminanceEdgeStoppingRelaxation = confidenceDrivenLuminanceEdgeStoppingRelaxation,
                confidenceDrivenNormalEdgeStoppingRelaxation = confidenceDrivenNormalEdgeStoppingRelaxation,
                luminanceEdgeStoppingRelaxation = luminanceEdgeStoppingRelaxation,
                normalEdgeStoppingRelaxation = normalEdgeStoppingRelaxation,
                roughnessEdgeStoppingRelaxation = roughnessEdgeStoppingRelaxation,
                checkerboardMode = checkerboardMode,
                hitDistanceReconstructionMode = hitDistanceReconstructionMode,
                minMaterialForDiffuse = minMaterialForDiffuse,
                minMaterialForSpecular = minMaterialForSpecular,
                enableAntiFirefly = enableAntiFirefly,
                enableRoughnessEdgeStopping = enableRoughnessEdgeStopping,
            };
        }

        /// <summary>
        /// The two mode enums come before minMaterialForDiffuse and minMaterialForSpecular here,
        /// the reverse of the class order. This declaration order is what sets the struct's memory
        /// layout.
        /// </summary>
        public struct Data
        {
            /// <summary>
            /// Embedded by value, so its four floats occupy the start of this struct.
            /// </summary>
            public RelaxAntilagSettings.Data antilagSettings;
            public uint diffuseMaxAccumulatedFrameNum;
            public uint specularMaxAccumulatedFrameNum;
            public uint diffuseMaxFastAccumulatedFrameNum;
            public uint specularMaxFastAccumulatedFrameNum;
            public uint historyFixFrameNum;
            public uint historyFixBasePixelStride;
            public uint historyFixAlternatePixelStride;
            public float historyFixEdgeStoppingNormalPower;
            public float fastHistoryClampingSigmaScale;
            public float diffusePrepassBlurRadius;
            public float specularPrepassBlurRadius;
            public float minHitDistanceWeight;
            public uint spatialVarianceEstimationHistoryThreshold;
            public float diffusePhiLuminance;
            public float specularPhiLuminance;
            public float lobeAngleFraction;
            public float roughnessFraction;
            public float specularVarianceBoost;
            public float specularLobeAngleSlack;
            public uint atrousIterationNum;
            public float diffuseMinLuminanceWeight;
            public float specularMinLuminanceWeight;
            public float depthThreshold;
            public float confidenceDrivenRelaxationMultiplier;
            public float confidenceDrivenLuminanceEdgeStoppingRelaxation;
            public float confidenceDrivenNormalEdgeStoppingRelaxation;
            public float luminanceEdgeStoppingRelaxation;
            public float normalEdgeStoppingRelaxation;
            public float roughnessEdgeStoppingRelaxation;
            public CheckerboardMode checkerboardMode;
            public HitDistanceReconstructionMode hitDistanceReconstructionMode;
            public float minMaterialForDiffuse;
            public float minMaterialForSpecular;
            public bool enableAntiFirefly;
            public bool enableRoughnessEdgeStopping;
        }
    }
}
