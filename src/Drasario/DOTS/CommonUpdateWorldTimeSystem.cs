/*
 * Sets world elapsed and delta time each frame from unscaled frame time multiplied by a time-scale
 * singleton, and stops the stock world-time system from also doing so. At creation it installs the
 * catch-up rate manager on the fixed-step group. Its internal setters forward catch-up options to
 * that manager, passing the fixed group's world time for resynchronizing.
 */
using Drasario.DOTS;
using UnityEngine;
using Unity.Core;
using Unity.Entities;
using Unity.Assertions;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Profiling;
using System.Runtime.CompilerServices;
using Unity.Entities.Exposed;

namespace Drasario.DOTS
{
    [UnityEngine.Scripting.Preserve]
    [UpdateInGroup(typeof(InitializationSystemGroup))]
    public partial class CommonUpdateWorldTimeSystem : SystemBase
    {
        /// <summary>
        /// False until the first update, which sets only the delta so elapsed time starts where the
        /// world already is.
        /// </summary>
        bool hasTickedOnce;
        FixedStepSimulationSystemGroup _fixedStepSimulationSystemGroup;
        CommonFixedRateCatchUpManager _commonFixedRateCatchUpManager;
        
        [UnityEngine.Scripting.Preserve]
        protected override void OnCreate()
        {
            base.OnCreate();
            _fixedStepSimulationSystemGroup = World.GetOrCreateSystemManaged<FixedStepSimulationSystemGroup>();
            // Seeds the manager with the group's current timestep, and with the world's maximum
            // delta time as the catch-up limit.
            _commonFixedRateCatchUpManager = new CommonFixedRateCatchUpManager(_fixedStepSimulationSystemGroup.Timestep, World.MaximumDeltaTime);
            _fixedStepSimulationSystemGroup.RateManager = _commonFixedRateCatchUpManager;
        }
        
        [UnityEngine.Scripting.Preserve]
        protected override void OnStartRunning()
        {
            var originalSystem = World.GetOrCreateSystemManaged<UpdateWorldTimeSystem>();
            if (originalSystem != null)
            {
                // Disabled so world time is set only by this system each frame.
                originalSystem.Enabled = false;
            }
        }
        
        [UnityEngine.Scripting.Preserve]
        protected override void OnUpdate()
        {
            // Without the singleton, world time is left unchanged this frame.
            if (!SystemAPI.TryGetSingleton<TimeScaleComponentData>(out var timeScaleData))
            {
                return;
            }
            SystemAPI.SetSingleton(new TimeScaleComponentData
            {
                TimeScale = Time.timeScale
            });

            var worldTime = World.Time;
            var elapsedTime = worldTime.ElapsedTime;
            // Uses the scale read before the write above, so a change to Time.timeScale reaches
            // world time on the next update.
            var worldDeltaTime = Time.unscaledDeltaTime * timeScaleData.TimeScale;
            World.SetTime(new TimeData(hasTickedOnce ? elapsedTime + worldDeltaTime : elapsedTime, worldDeltaTime));
            hasTickedOnce = true;
        }
        
        internal void SetCatchUpTimeActivated(bool value, bool forceSynchronize = false)
        {
            _commonFixedRateCatchUpManager.SetCatchUpTimeActivated(value, _fixedStepSimulationSystemGroup.World.Time.ElapsedTime, forceSynchronize);
        }
        
        internal void SetMaxRateManagerCatchupDeltaTime(float maxCatchupDeltaTime)
        {
            _commonFixedRateCatchUpManager.SetMaxRateManagerCatchupDeltaTime(maxCatchupDeltaTime);
        }
    }
}
