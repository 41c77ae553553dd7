using Unity.Entities;
using Unity.Collections;
using Unity.Jobs;
using Unity.Burst;
using UnityEngine.Scripting;
using Drasario.Ai.DOTS;

namespace Drasario.Ai.DOTS
{
    /// <summary>
    /// System responsible for racing line extrapolation.
    /// </summary>
    /// 
    /// We disabled auto creation and update it manually in AiInitializationSystemGroup
    /// because we need it after the matrix extrapolation system has run.
    [DisableAutoCreation]
    [UpdateInGroup(typeof(AiInitializationSystemGroup))]
    [UpdateAfter(typeof(MatrixExtrapolationSystem))]
    public partial class RacingLineExtrapolationSystem : SystemBase
    { 
        /// <summary>
        /// Fixed sample offsets in seconds, allocated once and kept for the system's lifetime.
        /// </summary>
        private NativeArray<float> _extrapolationTimes;

        [Preserve]
        protected override void OnCreate()
        {
            base.OnCreate();

            // Persistent allocation must be released in OnDestroy or it leaks.
            _extrapolationTimes = new NativeArray<float>(new float[] { 0f, 0.2f }, Allocator.Persistent);
        }

        [Preserve]
        protected override void OnDestroy()
        {
            // IsCreated guards against disposing an array that was never allocated or already
            // freed.
            if (_extrapolationTimes.IsCreated)
                _extrapolationTimes.Dispose();

            base.OnDestroy();
        }

        [Preserve]
        protected override void OnUpdate()
        {
        }
    }
}
