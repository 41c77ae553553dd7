/*
 * Copies each matching entity's current native input values into the managed
 * VehicleInputController of the Dynamics object whose EntityECS is that entity. OnUpdate takes the
 * Dynamics list from DynamicsSingleton and exports nothing while the singleton is absent. The
 * export runs directly on the main thread after completing pending dependencies, since the job
 * holds a managed List and writes managed controllers. When the controller is an
 * AssistanceInputControllerMixer with an additional controller, the engine pedal, brake pedal and
 * steering positions are also copied into that additional controller. Otherwise an error is
 * logged.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Drasario.Common;
using Drasario.DOTS;
using Drasario.Physics.Dynamics;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Entities.Internal;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Scripting;

namespace Drasario.Vehicle.DOTS
{
    /// <summary>
    /// The system is placed first in SimulationSystemGroup and also asks to follow
    /// FixedStepSimulationSystemGroup.
    /// </summary>
    [UpdateInGroup(typeof(SimulationSystemGroup), OrderFirst = true)]
    [UpdateAfter(typeof(FixedStepSimulationSystemGroup))]
    public class InputControllersDataExportSystem : SystemBase
    {
        /// <summary>
        /// Preserve stops managed code stripping from removing this method, which is only reached
        /// through the entities framework.
        /// </summary>
        [UnityEngine.Scripting.Preserve]
        protected override void OnUpdate()
        {
            DynamicsSingleton dynamicsSingleton = DynamicsSingleton.Instance;
            // Without the singleton there is no list to match entities against, so this frame's
            // export is skipped.
            if (dynamicsSingleton == null)
            {
                return;
            }

            List<Dynamics> dynamicsList = dynamicsSingleton.DynamicsList;
            int dynamicsCount = dynamicsList.Count;


            ExportPlayerInputControllerData_Execute(ref dynamicsList, ref dynamicsCount);
        }

        private void ExportPlayerInputControllerData_Execute(ref List<Dynamics> dynamicsList, ref int dynamicsCount)
        {
            // Handles must be refreshed every update before use, because handles left from an
            // earlier frame fail the safety checks after structural changes.
            __TypeHandle.__Unity_Entities_Entity_TypeHandle.Update(ref base.CheckedStateRef);
            __TypeHandle.__Drasario_Vehicle_DOTS_CurrentInputControllerComponentData_RO_ComponentTypeHandle.Update(ref base.CheckedStateRef);
            __TypeHandle.__Drasario_Vehicle_DOTS_AssistanceInputControllersMixingComponentData_RO_ComponentLookup.Update(ref base.CheckedStateRef);

            ExportPlayerInputControllerData_Job job = new ExportPlayerInputControllerData_Job{
                dynamicsList = dynamicsList,
                dynamicsCount = dynamicsCount,
                __entityTypeHandle = __TypeHandle.__Unity_Entities_Entity_TypeHandle,
                __currentInputControllerDataTypeHandle = __TypeHandle.__Drasario_Vehicle_DOTS_CurrentInputControllerComponentData_RO_ComponentTypeHandle,
                __Drasario_Vehicle_DOTS_AssistanceInputControllersMixingComponentData_ComponentLookup = __TypeHandle.__Drasario_Vehicle_DOTS_AssistanceInputControllersMixingComponentData_RO_ComponentLookup};
            // An empty query skips the work, including the wait on other jobs. Otherwise
            // CompleteDependency must run first, because the job reads component data
            // synchronously that scheduled jobs may still be writing.
            if (!__query_772958014_0.IsEmptyIgnoreFilter)
            {
                base.CheckedStateRef.CompleteDependency();
                ExportPlayerInputControllerData_Job.RunWithoutJobSystem(ref __query_772958014_0, InternalCompilerInterface.AddressOf(ref job));
            }
            // The job is a struct holding copies, so its fields are copied back into the caller's
            // variables. The job only reads them, so they come back unchanged.
            dynamicsList = job.dynamicsList;
            dynamicsCount = job.dynamicsCount;
        }

		private struct ExportPlayerInputControllerData_Job : IJobChunk
		{
			/// <summary>
			/// Only the first dynamicsCount entries are searched. The count is taken from the list
			/// when the update starts.
			/// </summary>
			public List<Dynamics> dynamicsList;
			public int dynamicsCount;

			[ReadOnly]
			public EntityTypeHandle __entityTypeHandle;

			[ReadOnly]
			public ComponentTypeHandle<CurrentInputControllerComponentData> __currentInputControllerDataTypeHandle;

			[ReadOnly]
			public ComponentLookup<AssistanceInputControllersMixingComponentData> __Drasario_Vehicle_DOTS_AssistanceInputControllersMixingComponentData_ComponentLookup;

			/// <summary>
			/// A linear search finds the Dynamics for the entity. With three entries and a match at
			/// index 1, the loop stops at i = 1. If nothing matches, dyn stays null and the entity
			/// is skipped without an error.
			/// </summary>
			private void OriginalLambdaBody(Entity entity, in CurrentInputControllerComponentData currentInputControllerData)
			{
				Dynamics dyn = null;
				for (int i = 0; i < dynamicsCount; i++)
				{
					if (dynamicsList[i].EntityECS == entity)
					{
						dyn = dynamicsList[i];
						break;
					}
				}

				if (dyn != null)
				{
					VehicleInputController inputController = dyn.InputController;

					// Fill native input controllers
					NativeInputControllers currentInput = currentInputControllerData.inputControllerData;
					// Writes the component's current values into the vehicle's managed input
					// controller.
					currentInput.FillControllerFromCurrentValues(inputController);

					// The mixer step is only attempted for entities that carry
					// AssistanceInputControllersMixingComponentData.
					if (__Drasario_Vehicle_DOTS_AssistanceInputControllersMixingComponentData_ComponentLookup.HasComponent(entity))
					{
						// The `as` cast yields null for any other controller type. Such
						// controllers receive only the fill above, with no error.
						AssistanceInputControllerMixer mixer = inputController as AssistanceInputControllerMixer;
						if (mixer != null)
						{
							
							if (mixer.AdditionalInputController != null)
							{
								var assistanceInputMixingData = __Drasario_Vehicle_DOTS_AssistanceInputControllersMixingComponentData_ComponentLookup[entity];
								
								// No data will be used for now, this is to debug
								mixer.AdditionalInputController.Engine.PedalPosition  = currentInputControllerData.inputControllerData.Engine.PedalPosition;
								mixer.AdditionalInputController.Braking.PedalPosition = currentInputControllerData.inputControllerData.Braking.PedalPosition;
								// Only these three values are mirrored into the additional
								// controller. Gearbox and other inputs are left as they are.
								mixer.AdditionalInputController.Steering.Position     = currentInputControllerData.inputControllerData.Steering.Position;
							}
							else
							{
								// The error is logged on every update for as long as the entity
								// keeps the mixing component while its mixer lacks an additional
								// controller.
								IDrasarioLogger.LogError<VehicleRuntimeTags.InputLoggerTag>("No inputControllerMixer but AssistanceInputControllersMixingData is present");;
							}
						}
					}
				}
            }

			public void Execute(in ArchetypeChunk chunk, int unfilteredChunkIndex, bool useEnabledMask, in v128 chunkEnabledMask)
			{
				NativeArray<Entity> entities = chunk.GetNativeArray(__entityTypeHandle);
				NativeArray<CurrentInputControllerComponentData> currentInputControllerDatas = chunk.GetNativeArray(ref __currentInputControllerDataTypeHandle);

				// When useEnabledMask is false, the enumerator yields every index from 0 to
				// chunk.Count - 1. Otherwise it yields only the indices of enabled entities.
				var enumerator = new ChunkEntityEnumerator(useEnabledMask, chunkEnabledMask, chunk.Count);
				while (enumerator.NextEntityIndex(out int entityIndex))
				{
					OriginalLambdaBody(entities[entityIndex], currentInputControllerDatas[entityIndex]);
				}
			}

			public static void RunWithoutJobSystem(ref EntityQuery query, IntPtr jobPtr)
			{
				// The job struct is reached through the pointer and iterated over the query on the
				// calling thread, with no scheduling.
				InternalCompilerInterface.JobChunkInterface.RunWithoutJobsInternal(ref InternalCompilerInterface.UnsafeAsRef<ExportPlayerInputControllerData_Job>(jobPtr), ref query);
			}
        }

        /// <summary>
        /// Holds the handles the job needs. They are created once when the system is created and
        /// refreshed on every update.
        /// </summary>
        private struct TypeHandle
        {
            [ReadOnly]
            public EntityTypeHandle                                 __Unity_Entities_Entity_TypeHandle;

            [ReadOnly]
            public ComponentTypeHandle<CurrentInputControllerComponentData>     __Drasario_Vehicle_DOTS_CurrentInputControllerComponentData_RO_ComponentTypeHandle;

            [ReadOnly]
            public ComponentLookup<AssistanceInputControllersMixingComponentData> __Drasario_Vehicle_DOTS_AssistanceInputControllersMixingComponentData_RO_ComponentLookup;

                /// <summary>
                /// Assigns the handles.
                /// </summary>
                /// <param name="state">The state.</param>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public void __AssignHandles(ref SystemState state)
            {
                __Unity_Entities_Entity_TypeHandle = state.GetEntityTypeHandle();
                __Drasario_Vehicle_DOTS_CurrentInputControllerComponentData_RO_ComponentTypeHandle = state.GetComponentTypeHandle<CurrentInputControllerComponentData>(isReadOnly: true);
                __Drasario_Vehicle_DOTS_AssistanceInputControllersMixingComponentData_RO_ComponentLookup = state.GetComponentLookup<AssistanceInputControllersMixingComponentData>(isReadOnly: true);
            }
        }

        private TypeHandle __TypeHandle;
        /// <summary>
        /// Built once in __AssignQueries and read by ExportPlayerInputControllerData_Execute.
        /// </summary>
        private EntityQuery __query_772958014_0;
            /// <summary>
            /// Assigns the queries.
            /// </summary>
            /// <param name="state">The state.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void __AssignQueries(ref SystemState state)
        {
            var entityQueryBuilder = new EntityQueryBuilder(Allocator.Temp);
            // All three components are required, so entities without the mixing component or the
            // ActivateTag are never exported, even when they have current input data.
            __query_772958014_0 = entityQueryBuilder
                .WithAll<CurrentInputControllerComponentData>()
                .WithAll<AssistanceInputControllersMixingComponentData>()
                .WithAll<Drasario.DOTS.ActivateTag>()

                .Build(ref state);
            entityQueryBuilder.Reset();
            // The builder uses Temp memory and is disposed right after Build. The built query does
            // not depend on it.
            entityQueryBuilder.Dispose();
        }
    
        protected override void OnCreateForCompiler()
        {
            base.OnCreateForCompiler();
            // Queries are assigned before handles when the system is created, so both are ready
            // before the first OnUpdate.
            __AssignQueries(ref base.CheckedStateRef);
            __TypeHandle.__AssignHandles(ref base.CheckedStateRef);
        }
    }
}
