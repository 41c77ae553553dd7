/*
 * Sets up the AI update pipeline as a group that runs before vehicle input. It turns off automatic
 * sorting, so its child phases run in the order they are added: synchronization, initialization,
 * strategic, tactical, control, and then the input-controller update. It registers with
 * PauseManager, which toggles Enabled to stop or resume the whole pipeline. It also exposes the
 * fixed timestep of each AI phase group.
 */
using Drasario.Common;
using Drasario.Physics.Dynamics;
using Drasario.Vehicle.Input;
using Unity.Collections;
using Unity.Entities;
using Unity.Entities.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Scripting;
using Random = Unity.Mathematics.Random;

namespace Drasario.Ai.DOTS
{
    [UpdateInGroup(typeof(PreDynamicsUpdateSystemGroup))]
    [UpdateBefore(typeof(VehicleInputSystemGroup))]
    public class AiSystemGroup : ComponentSystemGroup, IPausable
    {
        [Preserve]
        protected override void OnCreate()
        {
            base.OnCreate();

            // With sorting off, the order of the AddSystemToUpdateList calls below is the update
            // order; reordering them changes which layer sees whose results.
            EnableSystemSorting = false;

            AddSystemToUpdateList(World.GetOrCreateSystemManaged<AiSynchronizationSystemGroup>());
            AddSystemToUpdateList(World.GetOrCreateSystemManaged<AiInitializationSystemGroup>());
            AddSystemToUpdateList(World.GetOrCreateSystemManaged<AiStrategicLayerSystemGroup>());
            AddSystemToUpdateList(World.GetOrCreateSystemManaged<AiTacticalLayerSystemGroup>());
            AddSystemToUpdateList(World.GetOrCreateSystemManaged<AiControlLayerSystemGroup>());
            // Added last, so it runs after the control layer in each update.
            AddSystemToUpdateList(World.CreateSystem<UpdateAiInputControllersDataSystem>());

            PauseManager.Instance.RegisterPausable(this);
        }

        [Preserve]
        protected override void OnDestroy()
        {
            // The PauseManager may already be gone during shutdown, so it is checked before
            // unregistering.
            if (PauseManager.HasInstance)
            {
                PauseManager.Instance.UnregisterPausable(this);
            }
            base.OnDestroy();
        }

        public float GetSystemGroupDeltaTime<T>() where T : ComponentSystemGroup
        {
            string groupName = typeof(T).Name;
            // Matching is done by type name, so only the five AI phase groups are accepted; for
            // example, AiTacticalLayerSystemGroup returns that group's rate manager timestep, and
            // any other group throws ArgumentException.
            switch (groupName)
            {
                case "AiSynchronizationSystemGroup":
                case "AiInitializationSystemGroup":
                case "AiStrategicLayerSystemGroup":
                case "AiTacticalLayerSystemGroup":
                case "AiControlLayerSystemGroup":
                    return World.GetExistingSystemManaged<T>().RateManager.Timestep;
                default:
                    throw new System.ArgumentException($"The system group {typeof(T).Name} is not handled by the IA framework.");
            }
        }

        public void OnGamePaused()
        {
            // Disabling the group also stops all of its child phases from updating until
            // OnGameResumed re-enables it.
            Enabled = false;
        }

        public void OnGameResumed()
        {
            Enabled = true;
        }
    }

    /// <summary>
    /// The phase groups have no code of their own; they are ordering containers that AI systems
    /// join through UpdateInGroup.
    /// </summary>
    [UpdateInGroup(typeof(AiSystemGroup))]
    public class AiSynchronizationSystemGroup : ComponentSystemGroup
    {
    }

    [UpdateInGroup(typeof(AiSystemGroup))]
    public class AiInitializationSystemGroup : ComponentSystemGroup
    {
    }

    [UpdateInGroup(typeof(AiSystemGroup))]
    public class AiStrategicLayerSystemGroup : ComponentSystemGroup
    {
    }

    [UpdateInGroup(typeof(AiSystemGroup))]
    public class AiTacticalLayerSystemGroup : ComponentSystemGroup
    {
    }

    [UpdateInGroup(typeof(AiSystemGroup))]
    public class AiControlLayerSystemGroup : ComponentSystemGroup
    {
    }
}
