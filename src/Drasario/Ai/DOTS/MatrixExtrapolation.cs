/*
 * Defines the two dynamic buffer element types that store predicted states at future time offsets:
 * one holds a world matrix, the other a racing line registration plus a free distance pair. Both
 * carry an isValid flag that only their constructors set to true, so a default value reads as an
 * invalid entry.
 */
using Unity.Entities;
using Unity.Entities.Serialization;
using Unity.Mathematics;
using Unity.Transforms;
using Unity.Collections;
using Unity.Jobs;
using Unity.Burst;
using Drasario.DOTS;
using Drasario.RacingLine.DOTS;

namespace Drasario.Ai.DOTS
{
    /// <summary>
    /// DynamicBuffer holding the predicted matrices when using extrapolation.
    /// </summary>
    [InternalBufferCapacity(AiExtrapolationConstants.EXTRAPOLATION_BUFFER_SIZE)]
    public struct MatrixExtrapolationData : IBufferElementData
    {
        /// <summary>
        /// Default leaves isValid false, extrapolationTime zero and the matrix all zeros, which
        /// lets readers tell this placeholder apart from any entry built through the constructor.
        /// </summary>
        public static readonly MatrixExtrapolationData NULL = default;

        public float extrapolationTime;
        public float4x4 extrapolatedMatrix;
        public bool isValid; 
        
        public MatrixExtrapolationData(float extrapolationTime, float4x4 extrapolatedMatrix)
        {
            this.extrapolationTime = extrapolationTime;
            this.extrapolatedMatrix = extrapolatedMatrix;
            this.isValid = true;
        }
    }

    /// <summary>
    /// DynamicBuffer holding the predicted structure in relation to a racing line.
    /// </summary>
    [InternalBufferCapacity(AiExtrapolationConstants.EXTRAPOLATION_BUFFER_SIZE)]
    public struct RacingLineExtrapolationData : IBufferElementData
    {
        /// <summary>
        /// Follows the same rule as the matrix buffer: default is the invalid entry, and the
        /// constructor below always marks an entry valid.
        /// </summary>
        public static readonly RacingLineExtrapolationData NULL = default;
        
        public float extrapolationTime;
        public RacingLineRegistrationData racingLineRegistrationData;
        public float2 freeRacingLineDistance;
        public bool isValid;

        public RacingLineExtrapolationData(float extrapolationTime, RacingLineRegistrationData racingLineRegistrationData, float2 freeRacingLineDistance)
        {
            this.extrapolationTime = extrapolationTime;
            this.racingLineRegistrationData = racingLineRegistrationData;
            this.freeRacingLineDistance = freeRacingLineDistance;
            this.isValid = true;
        }
    }
}
