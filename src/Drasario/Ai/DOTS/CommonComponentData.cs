/*
 * Component types shared by AI entities: an optional velocity clamp, a local-to-world matrix with
 * axis accessors, and the route status that SynchronizeRouteData fills.
 */
#region DEPENDENCIES

using Drasario.Vehicle.DOTS;
using Drasario.DOTS;
using Drasario.RacingLine.DOTS;
using System.Runtime.CompilerServices;
using Unity.Entities;
using Unity.Mathematics;

#endregion

namespace Drasario.Ai.DOTS
{
  
    // The AI implemented in this architecture is a "Utility AI agent" really similar to what is documented here:
    // https://www.gdcvault.com/play/1021848/Utility-Theory-for-Game-Agents
    // https://www.gdcvault.com/play/1012410/Improving-AI-Decision-Modelling-Through
    // https://www.gdcvault.com/play/1025278/Building-a-Better-Centaur-AI-at

    #region STRUCTS

    public struct ClampedVelocityData : IComponentData
    {
        #region Properties

        /// <summary>
        /// Clamping disabled with a zero range, matching the type's default value.
        /// </summary>
        public static readonly ClampedVelocityData NULL = new ClampedVelocityData()
        {
            useClampedVelocity = false,
            velocityRange = float2.zero
        };

        public bool useClampedVelocity;

        /// <summary>
        /// x holds the minimum and y the maximum, as TrySetClampedVelocity builds it.
        /// </summary>
        public float2 velocityRange;

        #endregion
    }

    public struct AiLocalToWorld : IComponentData
    {
        #region Properties

        /// <summary>
        /// Columns c0 to c2 hold the right, up and forward axes, and c3 the translation; the w
        /// components are dropped.
        /// </summary>
        public float3 Right => new float3(value.c0.x, value.c0.y, value.c0.z);
        public float3 Up => new float3(value.c1.x, value.c1.y, value.c1.z);
        public float3 Forward => new float3(value.c2.x, value.c2.y, value.c2.z);
        public float3 Position => new float3(value.c3.x, value.c3.y, value.c3.z);
        public quaternion Rotation => new quaternion(value);

        public float4x4 value;

        #endregion
    }

    public struct AiRouteStatus : IComponentData
    {
       /// <summary>
       /// Both route ids NULL, so IsOnRoute is false and RouteChanged is false.
       /// </summary>
       public static readonly AiRouteStatus NULL = new AiRouteStatus()
       {
           CurrentRouteId = RacingLineRouteId.NULL, PreviousRouteId = RacingLineRouteId.NULL
       };

       #region Properties

       /// <summary>
       /// RouteChanged is internal; SynchronizeRouteData sets it.
       /// </summary>
       public bool HasRouteChanged => RouteChanged;
       /// <summary>
       /// Any route id other than NULL counts as being on a route.
       /// </summary>
       public bool IsOnRoute => CurrentRouteId != RacingLineRouteId.NULL;

       public RacingLineRouteId CurrentRouteId;

       public RacingLineRouteId PreviousRouteId;

       public bool PreferredRouteChanged;

       internal bool RouteChanged;

       #endregion
   }

    #endregion
}
