/*
 * Plain value types carry the racing line draw options into Burst jobs and carry per-frame results
 * back out. RacingLineMeshDrawSettings splits a RacingLineDrawOptions object into image, braking
 * distance, geometry, color and turn search groups, plus the draw mode. Of these groups, only the
 * color settings hold native memory, through their curve, and the draw settings' Dispose forwards
 * to them. RacingLinesDrawingData is the job's per-frame outcome. Its INVALID value marks a frame
 * with no user data. NextTurnData carries the distance to the next turn and the estimated braking
 * distance.
 */
namespace Drasario.Racing.RacingLine
{
    using System;
    using Unity.Burst;
    using Unity.Collections;
    using Unity.Mathematics;
    using Drasario.DOTS;
    using Drasario.RacingLine.DOTS;
    using UnityEngine;

    using AnimationCurve = Drasario.DOTS.AnimationCurve;

    /// <summary>
    /// A Burst-usable copy of the draw options. Only the color curve holds native memory, so
    /// Dispose must be called once per instance.
    /// </summary>
    public struct RacingLineMeshDrawSettings : IDisposable
    {
        /// <summary>
        /// All groups except the color settings are readonly and are set once in the constructor.
        /// </summary>
        public readonly RacingLineMeshImagesSettings ImagesSettings;
        public readonly RacingLineMeshBrakingDistanceSettings BrakingDistanceSettings;
        public readonly RacingLineMeshGeometrySettings GeometrySettings;
        /// <summary>
        /// Left non-readonly so that Dispose runs on the stored field. On a readonly field it would
        /// run on a defensive copy and leave this field's IsCreated unchanged.
        /// </summary>
        public RacingLineMeshColorSettings RacingLineMeshColorSettings;
        public readonly TurnsSearchParameters TurnsSearchParameters;
        public readonly RacingLineDrawMode RacingLineDrawMode;

        /// <summary>
        /// Turns the managed color curve into the native curve type. The settings then own it.
        /// </summary>
        public RacingLineMeshDrawSettings(RacingLineDrawOptions drawOptions) : this(drawOptions, CurveConversion.ToDotsAnimationCurve(drawOptions.ColorCurve))
        { }

        /// <summary>
        /// The curve passed in is stored as is and freed by this instance's Dispose, so the caller
        /// must not dispose it separately.
        /// </summary>
        public RacingLineMeshDrawSettings(RacingLineDrawOptions drawOptions, AnimationCurve colorCurve)
        {
            // Option names differ from field names: InitialLengthOffset becomes
            // InitialCrossedDistanceOffset, and ImageCount becomes ImagesCount.
            ImagesSettings = new RacingLineMeshImagesSettings(
                drawOptions.ImageLength,
                drawOptions.ImageWidth,
                drawOptions.ImageInterval,
                drawOptions.InitialLengthOffset,
                drawOptions.ImageCount
            );
            
            BrakingDistanceSettings = new RacingLineMeshBrakingDistanceSettings(
                drawOptions.VelocityCautionCoefficient,
                drawOptions.TurnCurvatureCoefficient,
                drawOptions.TurnMaxVelocityCoefficient,
                drawOptions.ReactionTimeToBrake
            );
            
            // InvTotalLength is read from the options as given. It is not derived here from
            // TotalLength, which goes only to TurnsSearchParameters.
            GeometrySettings = new RacingLineMeshGeometrySettings(
                drawOptions.InvTotalLength,
                drawOptions.MeshHeightOffsetBegin,
                drawOptions.MeshHeightOffsetEnd
            );
            
            RacingLineMeshColorSettings = new RacingLineMeshColorSettings(
                drawOptions.WrongColorTransitionDistance,
                drawOptions.WrongColorTransitionVelocity,
                drawOptions.GoodColorTransitionVelocity,
                drawOptions.FadeBeginDist,
                drawOptions.FadeEndDist,
                drawOptions.ColorGood,
                drawOptions.ColorInter,
                drawOptions.ColorWrong,
                drawOptions.SingleColor,
                colorCurve
            );
            
            TurnsSearchParameters = new TurnsSearchParameters(
                drawOptions.TurnMinLength,
                drawOptions.TurnMinAngleInDeg,
                drawOptions.TurnMaxCurvatureRadius,
                drawOptions.TotalLength
            );

            RacingLineDrawMode = drawOptions.Mode;
        }

        /// <summary>
        /// Forwards to the color settings, the only group that holds native memory.
        /// </summary>
        public void Dispose()
        {
            RacingLineMeshColorSettings.Dispose();
        }
    }

    /// <summary>
    /// Values are stored without checks, so zero or negative counts and lengths pass through
    /// unchanged.
    /// </summary>
    public readonly struct RacingLineMeshImagesSettings
    {
        public readonly float ImageLength;
        public readonly float ImageWidth;
        public readonly float ImageInterval;
        /// <summary>
        /// Filled from the options' InitialLengthOffset.
        /// </summary>
        public readonly float InitialCrossedDistanceOffset;
        public readonly int ImagesCount;

        public RacingLineMeshImagesSettings(
            float imageLength,
            float imageWidth,
            float imageInterval,
            float initialCrossedDistanceOffset,
            int imagesCount
        )
        {
            ImageLength = imageLength;
            ImageWidth = imageWidth;
            ImageInterval = imageInterval;
            InitialCrossedDistanceOffset = initialCrossedDistanceOffset;
            ImagesCount = imagesCount;
        }
    }
    
    /// <summary>
    /// Stored unchanged. Any clamping or unit handling happens in the code that reads them.
    /// </summary>
    public readonly struct RacingLineMeshBrakingDistanceSettings
    {
        public readonly float VelocityCautionCoefficient;
        public readonly float TurnCurvatureCoefficient;
        public readonly float TurnMaxVelocityCoefficient;
        public readonly float ReactionTimeToBrake;

        public RacingLineMeshBrakingDistanceSettings(
            float velocityCautionCoefficient,
            float turnCurvatureCoefficient,
            float turnMaxVelocityCoefficient,
            float reactionTimeToBrake
        )
        {
            VelocityCautionCoefficient = velocityCautionCoefficient;
            TurnCurvatureCoefficient = turnCurvatureCoefficient;
            TurnMaxVelocityCoefficient = turnMaxVelocityCoefficient;
            ReactionTimeToBrake = reactionTimeToBrake;
        }
    }
    
    /// <summary>
    /// InvTotalLength is a reciprocal supplied by the options, so a zero total length would have to
    /// be handled where that value is computed.
    /// </summary>
    public readonly struct RacingLineMeshGeometrySettings
    {
        public readonly float InvTotalLength;
        public readonly float MeshHeightOffsetBegin;
        public readonly float MeshHeightOffsetEnd;

        public RacingLineMeshGeometrySettings(
            float invTotalLength,
            float meshHeightOffsetBegin,
            float meshHeightOffsetEnd
        )
        {
            InvTotalLength = invTotalLength;
            MeshHeightOffsetBegin = meshHeightOffsetBegin;
            MeshHeightOffsetEnd = meshHeightOffsetEnd;
        }
    }

    /// <summary>
    /// Not readonly, unlike the other settings groups, because ColorCurve must be disposed in
    /// place.
    /// </summary>
    public struct RacingLineMeshColorSettings : IDisposable
    {
        public readonly float WrongColorTransitionDistance;
        public readonly float WrongColorTransitionVelocity;
        public readonly float GoodColorTransitionVelocity;

        public readonly float FadeBeginDist;
        public readonly float FadeEndDist;

        public readonly Color ColorGood;
        public readonly Color ColorInter;
        public readonly Color ColorWrong;
        public readonly Color SingleColor;

        /// <summary>
        /// Owns native memory once assigned. Struct copies share that memory rather than
        /// duplicating it.
        /// </summary>
        public AnimationCurve ColorCurve;

        public RacingLineMeshColorSettings(
            float wrongColorTransitionDistance,
            float wrongColorTransitionVelocity,
            float goodColorTransitionVelocity,
            float fadeBeginDist,
            float fadeEndDist,
            Color colorGood,
            Color colorInter,
            Color colorWrong,
            Color singleColor,
            AnimationCurve colorCurve
        )
        {
            WrongColorTransitionDistance = wrongColorTransitionDistance;
            WrongColorTransitionVelocity = wrongColorTransitionVelocity;
            GoodColorTransitionVelocity = goodColorTransitionVelocity;

            FadeBeginDist = fadeBeginDist;
            FadeEndDist = fadeEndDist;
            
            ColorGood = colorGood;
            ColorInter = colorInter;
            ColorWrong = colorWrong;
            
            SingleColor = singleColor;
            ColorCurve = colorCurve;
        }
        
        /// <summary>
        /// The IsCreated check lets a default instance, or one built with an uncreated curve, be
        /// disposed without error.
        /// </summary>
        public void Dispose()
        {
            if (ColorCurve.IsCreated)
            {
                ColorCurve.Dispose();
            }
        }
    }
    
    /// <summary>
    /// Per-frame job result. INVALID uses float.MinValue distances and index -1, the main thread's
    /// value for no previous index.
    /// </summary>
    public readonly struct RacingLinesDrawingData
    {
        /// <summary>
        /// Echoes the InitialLength the job was scheduled with.
        /// </summary>
        public readonly float InitialLength;
        /// <summary>
        /// The user's crossed distance taken from the cached data during the job.
        /// </summary>
        public readonly float UserCrossedDistance;
        /// <summary>
        /// The first image index after the job's mesh update. On a failed traversal it is the
        /// scheduled value unchanged.
        /// </summary>
        public readonly int PreviousFirstImageIndex;
        /// <summary>
        /// False both for INVALID and for a failed traversal. The two cases differ in that INVALID
        /// carries index -1 and float.MinValue distances.
        /// </summary>
        public readonly bool IsSuccess;

        public RacingLinesDrawingData(
            float initialLength,
            float userCrossedDistance,
            int previousFirstImageIndex,
            bool isSuccess
        )
        {
            InitialLength = initialLength;
            UserCrossedDistance = userCrossedDistance;
            PreviousFirstImageIndex = previousFirstImageIndex;
            IsSuccess = isSuccess;
        }
        
        /// <summary>
        /// float.MinValue is the most negative finite float (about -3.4e38), not the smallest
        /// positive one, so it sorts below any real distance.
        /// </summary>
        public static readonly RacingLinesDrawingData INVALID = new RacingLinesDrawingData(float.MinValue, float.MinValue, -1, false);
    }
    
    /// <summary>
    /// Mutable, with public lowercase fields, unlike the readonly settings structs.
    /// </summary>
    public struct NextTurnData
    {
        public float distanceToNextTurn;
        public float nextTurnEstimatedBrakingDistance;
        /// <summary>
        /// Tells whether turn data was found. The job sets it to false for display.
        /// </summary>
        public bool success;

        /// <summary>
        /// Defaults mean no turn ahead: infinite distance and zero braking distance.
        /// </summary>
        public NextTurnData(bool success, float distanceToNextTurn = Single.MaxValue, float nextTurnEstimatedBrakingDistance = 0.0f)
        {
            // With the defaults, a call of new NextTurnData(false) yields a distance of
            // Single.MaxValue and a braking distance of 0.
            this.distanceToNextTurn = distanceToNextTurn;
            this.nextTurnEstimatedBrakingDistance = nextTurnEstimatedBrakingDistance;
            this.success = success;
        }
    }
}
