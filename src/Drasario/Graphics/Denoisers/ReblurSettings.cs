/*
 * Holds REBLUR tuning values in serializable classes and flattens them into plain structs.
 * REBLURDenoiserSettings groups four nested settings objects with its own scalar fields. Its
 * GetData calls each nested GetData and copies every scalar into REBLURDenoiserSettings.Data. Each
 * Data struct mirrors its class field for field, so a new setting reaches the struct only if it is
 * added to the class, to the struct and to GetData.
 */
using System;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.Denoisers
{
    /// <summary>
    /// [Serializable] lets Unity store and edit these public fields as part of the object that
    /// holds them. A, B and C are copied into Data unchanged.
    /// </summary>
    [Serializable]
    public class ReblurHitDistanceParameters
    {
        public float A = 3.0f;
        public float B = 0.1f;
        public float C = 20.0f;

        /// <summary>
        /// Returns a fresh value copy, so later edits to this object do not affect a struct already
        /// handed out.
        /// </summary>
        public Data GetData()
        {
            return new Data()
            {
                A = A,
                B = B,
                C = C,
            };
        }

        /// <summary>
        /// C# lays struct fields out in declaration order by default. Reordering them changes the
        /// layout of this struct and of every struct that embeds it.
        /// </summary>
        public struct Data
        {
            public float A;
            public float B;
            public float C;
        }
    }

    /// <summary>
    /// The defaults of 2 and 3 apply only to new instances. A deserialized object keeps its stored
    /// values.
    /// </summary>
    [Serializable]
    public class ReblurAntilagSettings
    {
        public float luminanceSigmaScale = 2.0f;
        public float luminanceSensitivity = 3.0f;

        public Data GetData()
        {
            return new Data()
            {
                luminanceSigmaScale = luminanceSigmaScale,
                luminanceSensitivity = luminanceSensitivity,
            };
        }

        public struct Data
        {
            public float luminanceSigmaScale;
            public float luminanceSensitivity;
        }
    }

    [Serializable]
    public class ReblurResponsiveAccumulationSettings
    {
        /// <summary>
        /// Has no initializer, so it starts at 0. minAccumulatedFrameNum starts at 3.
        /// </summary>
        public float roughnessThreshold;
        public uint minAccumulatedFrameNum = 3;

        public Data GetData()
        {
            return new Data()
            {
                roughnessThreshold = roughnessThreshold,
                minAccumulatedFrameNum = minAccumulatedFrameNum
            };
        }

        public struct Data
        {
            public float roughnessThreshold;
            public uint minAccumulatedFrameNum;
        }
    }

    /// <summary>
    /// s, b and p are copied into Data unchanged.
    /// </summary>
    [Serializable]
    public class ReblurConvergenceSettings
    {
        public float s = 1.0f;
        public float b = 0.2f;
        public float p = 0.8f;
        
        public Data GetData()
        {
            return new Data()
            {
                s = s,
                b = b,
                p = p
            };
        }

        public struct Data
        {
            public float s;
            public float b;
            public float p;
        }
    }

    /// <summary>
    /// The nested objects are created by field initializers. GetData throws NullReferenceException
    /// if any of them has since been set to null.
    /// </summary>
    [Serializable]
    public class REBLURDenoiserSettings
    {
        public ReblurHitDistanceParameters hitDistanceParameters = new ReblurHitDistanceParameters();
        public ReblurAntilagSettings antilagSettings = new ReblurAntilagSettings();
        public ReblurResponsiveAccumulationSettings responsiveAccumulationSettings = new ReblurResponsiveAccumulationSettings();
        public ReblurConvergenceSettings convergenceSettings = new ReblurConvergenceSettings();
        public uint maxAccumulatedFrameNum = 30;
        public uint maxFastAccumulatedFrameNum = 6;
        public uint maxStabilizedFrameNum = 63;
        public uint historyFixFrameNum = 3;
        public uint historyFixBasePixelStride = 14;
        public uint historyFixAlternatePixelStride = 14;
        public float fastHistoryClampingSigmaScale = 2.0f;
        public float diffusePrepassBlurRadius = 30.0f;
        public float specularPrepassBlurRadius = 50.0f;
        public float minHitDistanceWeight = 0.1f;
        public float minBlurRadius = 1.0f;
        public float maxBlurRadius = 30.0f;
        public float lobeAngleFraction = 0.15f;
        public float roughnessFraction = 0.15f;
        public float planeDistanceSensitivity = 0.02f;
        public float specularProbabilityThresholdsForMvModificationA = 0.5f;
        public float specularProbabilityThresholdsForMvModificationB = 0.9f;
        public float fireflySuppressorMinRelativeScale = 2.0f;
        public float minMaterialForDiffuse = 4;
        public float minMaterialForSpecular = 4;
        /// <summary>
        /// Fields without initializers start at their defaults: enum value 0 for the two modes and
        /// false for the last two flags. enableAntiFirefly is the only flag that starts true.
        /// </summary>
        public CheckerboardMode checkerboardMode;
        public HitDistanceReconstructionMode hitDistanceReconstructionMode;
        public bool enableAntiFirefly = true;
        public bool usePrepassOnlyForSpecularMotionEstimation;
        public bool returnHistoryLengthInsteadOfOcclusion;

        /// <summary>
        /// Builds Data with an object initializer, so any Data field left out here keeps its
        /// default value and causes no error. Nested settings are embedded as value copies.
        /// </summary>
        public Data GetData()
        {
            return new Data()
            {
                hitDistanceParameters = hitDistanceParameters.GetData(),
                antilagSettings = antilagSettings.GetData(),
                responsiveAccumulationSettings = responsiveAccumulationSettings.GetData(),
                convergenceSettings = convergenceSettings.GetData(),
                maxAccumulatedFrameNum = maxAccumulatedFrameNum,
                maxFastAccumulatedFrameNum = maxFastAccumulatedFrameNum,
                maxStabilizedFrameNum = maxStabilizedFrameNum,
                historyFixFrameNum = historyFixFrameNum,
                historyFixBasePixelStride = historyFixBasePixelStride,
                historyFixAlternatePixelStride = historyFixAlternatePixelStride,
                fastHistoryClampingSigmaScale = fastHistoryClampingSigmaScale,
                diffusePrepassBlurRadius = diffusePrepassBlurRadius,
                specularPrepassBlurRadius = specularPrepassBlurRadius,
                minHitDistanceWeight = minHitDistanceWeight,
                minBlurRadius = minBlurRadius,
                maxBlurRadius = maxBlurRadius,
                lobeAngleFraction = lobeAngleFraction,
                roughnessFraction = roughnessFraction,
                planeDistanceSensitivity = planeDistanceSensitivity,
                specularProbabilityThresholdsForMvModificationA = specularProbabilityThresholdsForMvModificationA,
                specularProbabilityThresholdsForMvModificationB = specularProbabilityThresholdsForMvModificationB,
                fireflySuppressorMinRelativeScale = fireflySuppressorMinRelativeScale,
                minMaterialForDiffuse = minMaterialForDiffuse,
                minMaterialForSpecular = minMaterialForSpecular,
                checkerboardMode = checkerboardMode,
                hitDistanceReconstructionMode = hitDistanceReconstructionMode,
                enableAntiFirefly = enableAntiFirefly,
                usePrepassOnlyForSpecularMotionEstimation = usePrepassOnlyForSpecularMotionEstimation,
                returnHistoryLengthInsteadOfOcclusion = returnHistoryLengthInsteadOfOcclusion,
            };
        }

        /// <summary>
        /// The nested Data structs are stored inline rather than as references, so the whole REBLUR
        /// block is one contiguous value.
        /// </summary>
        public struct Data
        {
            /// <summary>
            /// Starts the struct, so these three floats lead its layout.
            /// </summary>
            public ReblurHitDistanceParameters.Data hitDistanceParameters;
            public ReblurAntilagSettings.Data antilagSettings;
            public ReblurResponsiveAccumulationSettings.Data responsiveAccumulationSettings;
            public ReblurConvergenceSettings.Data convergenceSettings;
            public uint maxAccumulatedFrameNum;
            public uint maxFastAccumulatedFrameNum;
            public uint maxStabilizedFrameNum;
            public uint historyFixFrameNum;
            public uint historyFixBasePixelStride;
            public uint historyFixAlternatePixelStride;
            public float fastHistoryClampingSigmaScale;
            public float diffusePrepassBlurRadius;
            public float specularPrepassBlurRadius;
            public float minHitDistanceWeight;
            public float minBlurRadius;
            public float maxBlurRadius;
            public float lobeAngleFraction;
            public float roughnessFraction;
            public float planeDistanceSensitivity;
            public float specularProbabilityThresholdsForMvModificationA;
            public float specularProbabilityThresholdsForMvModificationB;
            public float fireflySuppressorMinRelativeScale;
            public float minMaterialForDiffuse;
            public float minMaterialForSpecular;
            public CheckerboardMode checkerboardMode;
            public HitDistanceReconstructionMode hitDistanceReconstructionMode;
            public bool enableAntiFirefly;
            public bool usePrepassOnlyForSpecularMotionEstimation;
            public bool returnHistoryLengthInsteadOfOcclusion;
        }
    }
}
