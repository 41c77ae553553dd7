/*
 * Four single-value ECS components: a fixed-step delta time, a byte-sized (0-255) maximum
 * fixed-frame value, a pause flag and a time scale.
 */
using System.Diagnostics;
using Drasario.DOTS;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Drasario.DOTS
{
    public struct FixedDeltaTimeComponentData : IComponentData
    {
        public float DeltaTime;
    }

    public struct MaxFixedFrameByDeltaTimeComponentData : IComponentData
    {
        public byte Value;
    }

    public struct PauseStatusComponentData : IComponentData
    {
        public bool IsPaused;
    }

    public struct TimeScaleComponentData : IComponentData
    {
        public float TimeScale;
    }
}
