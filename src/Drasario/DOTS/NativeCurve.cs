/*
 * Wraps a DOTS animation curve converted from a Unity AnimationCurve so it can be evaluated as a
 * struct. It also analyses a managed curve into monotonic parts stored in a blob. Evaluate gives a
 * real value only once a curve is created, and the owner must call Dispose. CreateNewNativeCurve
 * frees any previous curve before converting the new one. Analyse samples the managed curve at
 * fixed abscissa steps, merges consecutive steps of the same direction into one part, and writes
 * the parts into a blob array through the given builder.
 */
using System;
using Drasario.Common;
using UnityEngine;
using Unity.Entities;
using Unity.Collections;
using System.Collections.Generic;
using Unity.Jobs;

namespace Drasario.DOTS
{
    public struct NativeCurve : IDisposable
    {
        public static NativeCurve DEFAULT;
        
        AnimationCurve _animationCurve;

        public bool IsCreated => _animationCurve.IsCreated;
        
        /// <summary>
        /// Logs an error but does not throw when conversion yields no created curve.
        /// </summary>
        public NativeCurve(UnityEngine.AnimationCurve animationCurve, Allocator allocator = Allocator.Persistent)
        {
            this._animationCurve = CurveConversion.ToDotsAnimationCurve(animationCurve);
            
            if (!_animationCurve.IsCreated)
            {
                IDrasarioLogger.LogError<DOTSRuntimeTags>("The curve has not been created");
            }
        }

        /// <summary>
        /// Disposes the current curve first, so repeated calls replace the curve rather than
        /// accumulate curves. A null or keyless input becomes a one-key curve holding
        /// constantValueIfNoAnimationCurve.
        /// </summary>
        public void CreateNewNativeCurve(UnityEngine.AnimationCurve animationCurve, float constantValueIfNoAnimationCurve = 0.0f)
        {
            Dispose();
            
            if (animationCurve == null || animationCurve.length == 0)
            {
                _animationCurve = CurveConversion.ToDotsAnimationCurve(new UnityEngine.AnimationCurve(new UnityEngine.Keyframe(0.0f, constantValueIfNoAnimationCurve)));
            }
            else
            {
                _animationCurve = CurveConversion.ToDotsAnimationCurve(animationCurve);
            }
        }

        /// <summary>
        /// Returns 0 rather than failing when no curve is created.
        /// </summary>
        public float Evaluate(float time)
        {
            if (_animationCurve.IsCreated)
            {
                return AnimationCurveEvaluator.Evaluate(time, ref _animationCurve);  
            }
            return 0.0f;
        }

        public void Dispose()
        {
            if (_animationCurve.IsCreated)
            {
                _animationCurve.Dispose();
            }
        }

        /// <summary>
        /// abscissaStep must be positive for sampling to advance. For example, range [0, 1] with
        /// step 0.4 samples 0, 0.4, 0.8 and 1.0. Each pair of neighbouring samples is one segment,
        /// classed by comparing its end values, so a turn between samples is not seen.
        /// </summary>
        public static unsafe void Analyse(UnityEngine.AnimationCurve curve, ref NativeCurveAnalysisBlob curveAnalysisBlob, ref BlobBuilder blobBuilder, float minAbscissaValue, float maxAbscissaValue, float abscissaStep)
        {
            List<NativeCurveMonotonicPart> monotonicParts = new List<NativeCurveMonotonicPart>();
            // Starts UNDEFINED so the first segment sets the first part's type; the NaN fields are
            // all overwritten then.
            NativeCurveMonotonicPart currentMonotonicPart = new NativeCurveMonotonicPart() { Type = MonotonicPartType.UNDEFINED, MinAbscissaValue = minAbscissaValue, MaxAbscissaValue = float.NaN, MinOrdinateValue = float.NaN, MaxOrdinateValue = float.NaN };
            
            float minAbscissa = minAbscissaValue;
            float minOrdinate = curve.Evaluate(minAbscissa);

            // maxAbscissa runs one step ahead, and maxOrdinate carries the previous end sample, so
            // each abscissa is evaluated once.
            float maxAbscissa = minAbscissa + abscissaStep;
            float maxOrdinate = minOrdinate;
            
            do
            {
                if (maxAbscissa > maxAbscissaValue)
                {
                    maxAbscissa = maxAbscissaValue;
                }

                minOrdinate = maxOrdinate;
                maxOrdinate = curve.Evaluate(maxAbscissa);

                MonotonicPartType newMonotonicPartType;
                // Exact float comparison: only identical samples count as CONSTANT.
                if (minOrdinate < maxOrdinate)
                {
                    newMonotonicPartType = MonotonicPartType.INCREASING;
                }
                else if (minOrdinate > maxOrdinate)
                {
                    newMonotonicPartType = MonotonicPartType.DECREASING;
                }
                else
                {
                    newMonotonicPartType = MonotonicPartType.CONSTANT;
                }
                
                // Fills the first part from the first segment; the matching branch below then
                // rewrites the same values.
                if (currentMonotonicPart.Type == MonotonicPartType.UNDEFINED)
                {
                    currentMonotonicPart.Type = newMonotonicPartType;
                    currentMonotonicPart.MinAbscissaValue = minAbscissa;
                    currentMonotonicPart.MaxAbscissaValue = maxAbscissa;
                    if (newMonotonicPartType == MonotonicPartType.INCREASING)
                    {
                        currentMonotonicPart.MinOrdinateValue = minOrdinate;
                        currentMonotonicPart.MaxOrdinateValue = maxOrdinate;
                    }
                    else if (newMonotonicPartType == MonotonicPartType.DECREASING)
                    {
                        // Ordinates are stored as a range, so for a decreasing segment the end
                        // sample is the minimum.
                        currentMonotonicPart.MinOrdinateValue = maxOrdinate;
                        currentMonotonicPart.MaxOrdinateValue = minOrdinate;
                    }
                    else
                    {
                        currentMonotonicPart.MinOrdinateValue = maxOrdinate;
                        currentMonotonicPart.MaxOrdinateValue = maxOrdinate;
                    }                    
                }

                // A same-direction segment extends the part: for example, increasing samples 0, 2,
                // 5 give one part from 0 to 5. CONSTANT parts only widen their abscissa.
                if (currentMonotonicPart.Type == newMonotonicPartType)
                {
                    currentMonotonicPart.MaxAbscissaValue = maxAbscissa;
                    if (newMonotonicPartType == MonotonicPartType.INCREASING)
                    {
                        currentMonotonicPart.MaxOrdinateValue = maxOrdinate;
                    }
                    else if (newMonotonicPartType == MonotonicPartType.DECREASING)
                    {
                        currentMonotonicPart.MinOrdinateValue = maxOrdinate;
                    }
                }
                else
                {
                    // A change of direction closes the part and opens a new one at this segment's
                    // start, so neighbouring parts share a boundary abscissa.
                    monotonicParts.Add(currentMonotonicPart);
                    currentMonotonicPart = new NativeCurveMonotonicPart() 
                        { Type = newMonotonicPartType, MinAbscissaValue = minAbscissa, MaxAbscissaValue = maxAbscissa };
                    if (newMonotonicPartType == MonotonicPartType.INCREASING)
                    {
                        currentMonotonicPart.MinOrdinateValue = minOrdinate;
                        currentMonotonicPart.MaxOrdinateValue = maxOrdinate;
                    }
                    else if (newMonotonicPartType == MonotonicPartType.DECREASING)
                    {
                        currentMonotonicPart.MinOrdinateValue = maxOrdinate;
                        currentMonotonicPart.MaxOrdinateValue = minOrdinate;
                    }
                    else
                    {
                        currentMonotonicPart.MinOrdinateValue = maxOrdinate;
                        currentMonotonicPart.MaxOrdinateValue = maxOrdinate;
                    }
                }

                minAbscissa = maxAbscissa;
                // The loop runs until the sampled range reaches the upper bound; the clamp above
                // shortens the last step when the range is not a whole number of steps.
                maxAbscissa += abscissaStep;
            } while (minAbscissa < maxAbscissaValue);

            // Always true after the loop, since the first segment always sets a defined type.
            if (currentMonotonicPart.Type != MonotonicPartType.UNDEFINED)
            {
                monotonicParts.Add(currentMonotonicPart);    
            }
            
            // Records the sampling range and step, so users of the blob know the resolution at
            // which the parts were found.
            curveAnalysisBlob.MinAbscissaValue = minAbscissaValue;
            curveAnalysisBlob.MaxAbscissaValue = maxAbscissaValue;
            curveAnalysisBlob.MonotonicPartComputationAbscissaStep = abscissaStep;
            
            int monotonicPartNb = monotonicParts.Count;
            BlobBuilderArray<NativeCurveMonotonicPart> arrayBuilder = blobBuilder.Allocate(ref curveAnalysisBlob.MonotonicParts, monotonicPartNb);
            // Parts are copied through the raw array pointer into the blob being built, in
            // abscissa order, one slot per part found.
            for(int partId = 0; partId < monotonicPartNb; partId++)
            {
                ((NativeCurveMonotonicPart*)arrayBuilder.GetUnsafePtr())[partId] = monotonicParts[partId];
            }
        }
    }
}
