/*
 * Each update, this system copies the managed vehicle input state into ECS component data for
 * every entity that has both ActivateTag and PlayerInputControllerComponentData.
 * OnCreateForCompiler builds the query and creates the type handles once; OnUpdate then refreshes
 * those handles and runs the chunk job. The job runs on the calling thread after the system's
 * dependencies complete, and it reads a managed List<Dynamics> taken from DynamicsSingleton. Each
 * entity is matched to its Dynamics by EntityECS. Pending gear-shift requests survive the copy,
 * and assistance mixing data is written where the entity has that component.
 */
using Drasario.DOTS;
using Drasario.Vehicle.DOTS;
using Unity.Entities;
using UnityEngine.Scripting;

namespace Drasario.Vehicle.DOTS
{
    /// <summary>
    /// OrderFirst places this system ahead of the other systems in ImportSystemGroup, so later
    /// systems in that group see this frame's input.
    /// </summary>
    [Unity.Entities.UpdateInGroupAttribute(
                typeof(Drasario.Physics.ImportSystemGroup), OrderFirst = true)]
    public class InputControllersDataImportSystem : SystemBase
    {
        /// <summary>
        /// Preserve keeps the Unity linker from stripping this constructor, which is only called
        /// through reflection.
        /// </summary>
        [Preserve]
        public InputControllersDataImportSystem()
        {
        }

        [Preserve]
        protected override void OnUpdate()
        {
            // With no singleton, nothing is imported and every component keeps the values it had
            // last frame.
            DynamicsSingleton t = DynamicsSingleton.Instance;

            if (t is null)
            {
                return;
            }

            System.Collections.Generic.List<Dynamics> dynamicsList = t.DynamicsList;

            // The count is read once here, and the job scans only this many list entries.
            int dynamicsCount = dynamicsList.Count;

            ImportPlayerInputControllerData_Execute(ref dynamicsList, ref dynamicsCount);
        }

        private void ImportPlayerInputControllerData_Execute(
            ref System.Collections.Generic.List<Dynamics> dynamicsList, ref int dynamicsCount)
        {
            // Handles must be refreshed each update before use, so they match the current world
            // state; using stale handles fails the Entities safety checks.
            __TypeHandle.__Unity_Entities_Entity_TypeHandle.Update(ref CheckedStateRef);
            __TypeHandle.__Drasario_Vehicle_DOTS_PlayerInputControllerComponentData_RW_ComponentTypeHandle.Update(ref CheckedStateRef);
            __TypeHandle.__Drasario_Vehicle_DOTS_AssistanceInputControllersMixingComponentData_RW_ComponentLookup.Update(ref CheckedStateRef);

            Unity.Entities.EntityTypeHandle __Unity_Entities_Entity_TypeHandle =
                __TypeHandle.__Unity_Entities_Entity_TypeHandle;
            Unity.Entities.ComponentTypeHandle<Drasario.Vehicle.DOTS.PlayerInputControllerComponentData>
                __Drasario_Vehicle_DOTS_PlayerInputControllerComponentData_RW_ComponentTypeHandle =
                    __TypeHandle.__Drasario_Vehicle_DOTS_PlayerInputControllerComponentData_RW_ComponentTypeHandle;
            Unity.Entities.ComponentLookup<Drasario.Vehicle.DOTS.AssistanceInputControllersMixingComponentData>
                __Drasario_Vehicle_DOTS_AssistanceInputControllersMixingComponentData_RW_ComponentLookup =
                    __TypeHandle.__Drasario_Vehicle_DOTS_AssistanceInputControllersMixingComponentData_RW_ComponentLookup;

            ImportPlayerInputControllerData_Job job = new ImportPlayerInputControllerData_Job
            {
                dynamicsList = dynamicsList,
                dynamicsCount = dynamicsCount,
                __entityTypeHandle = __Unity_Entities_Entity_TypeHandle,
                __playerInputControllerDataTypeHandle =
                    __Drasario_Vehicle_DOTS_PlayerInputControllerComponentData_RW_ComponentTypeHandle,
                __Drasario_Vehicle_DOTS_AssistanceInputControllersMixingComponentData_ComponentLookup =
                    __Drasario_Vehicle_DOTS_AssistanceInputControllersMixingComponentData_RW_ComponentLookup
            };

            // IsEmptyIgnoreFilter skips the work, including the dependency wait, when no entity
            // matches the query.
            if (!__query_1413559633_0.IsEmptyIgnoreFilter)
            {
                // The job runs right here rather than being scheduled, so any scheduled jobs still
                // writing these components must finish first.
                CheckedStateRef.CompleteDependency();

                // The job is passed by address, so RunWithoutJobSystem operates on this local
                // struct rather than on a copy.
                var tempPtr = Unity.Entities.Internal.InternalCompilerInterface.AddressOf(ref job);

                ImportPlayerInputControllerData_Job.RunWithoutJobSystem(
                    ref __query_1413559633_0, tempPtr);
            }

            // The job's list and count fields are copied back into the caller's ref parameters.
            dynamicsList = job.dynamicsList;
            dynamicsCount = job.dynamicsCount;
        }

        #region IJobChunk Job Definition

        /// <summary>
        /// The job holds a managed List, and this file runs it only through RunWithoutJobSystem on
        /// the calling thread.
        /// </summary>
        struct ImportPlayerInputControllerData_Job : IJobChunk
        {
            public System.Collections.Generic.List<Dynamics> dynamicsList;
            public int dynamicsCount;

            [Unity.Collections.ReadOnlyAttribute]
            public Unity.Entities.EntityTypeHandle __entityTypeHandle;

            public Unity.Entities.ComponentTypeHandle<Drasario.Vehicle.DOTS.PlayerInputControllerComponentData>
                         __playerInputControllerDataTypeHandle;

            public Unity.Entities.ComponentLookup<Drasario.Vehicle.DOTS.AssistanceInputControllersMixingComponentData>
                         __Drasario_Vehicle_DOTS_AssistanceInputControllersMixingComponentData_ComponentLookup;

            /// <summary>
            /// Per entity, this does a linear search for the first Dynamics whose EntityECS equals
            /// the entity, costing up to dynamicsCount comparisons. If none matches, the component
            /// is left untouched.
            /// </summary>
            private void OriginalLambdaBody(Unity.Entities.Entity entity,
            ref PlayerInputControllerComponentData playerInputControllerData)
            {
                Dynamics dynamics = null;

                for (int i = 0; i < dynamicsCount; i++)
                {
                    if (dynamicsList[i].EntityECS == entity)
                    {
                        dynamics = dynamicsList[i];
                        break;
                    }
                }

                if (dynamics != null)
                {
                    VehicleInputController v = dynamics.InputController;

                    // The stored shift flags are read before the whole inputControllerData is
                    // replaced, so they can be ORed back afterwards.
                    bool shift_down = playerInputControllerData.inputControllerData.GearBox.ShiftDown;
                    bool shift_up = playerInputControllerData.inputControllerData.GearBox.ShiftUp;

                    playerInputControllerData.inputControllerData = new NativeInputControllers(v);

                    // The OR keeps an already stored shift request even if the controller has
                    // released it. For example, stored ShiftUp true and controller ShiftUp false
                    // still give true, while false and false give false.
                    playerInputControllerData.inputControllerData.GearBox.ShiftDown
                    |= shift_down;

                    playerInputControllerData.inputControllerData.GearBox.ShiftUp
                    |= shift_up;

                    // Mixing data is written only when the entity has the component and the
                    // controller is an AssistanceInputControllerMixer. In every other case the
                    // existing mixing data stays as it is.
                    if (__Drasario_Vehicle_DOTS_AssistanceInputControllersMixingComponentData_ComponentLookup.HasComponent(entity))
                    {
                        if (v is AssistanceInputControllerMixer assistanceInputControllerMixer)
                        {
                            __Drasario_Vehicle_DOTS_AssistanceInputControllersMixingComponentData_ComponentLookup[entity] =
                            new AssistanceInputControllersMixingComponentData(assistanceInputControllerMixer);
                        }
                    }
                }
            }

            public void Execute(in Unity.Entities.ArchetypeChunk chunk, int batchIndex, bool useEnabledMask, in Unity.Burst.Intrinsics.v128 chunkEnabledMask)
            {
                System.IntPtr entityArray
                = Unity.Entities.Internal.InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(
                    chunk, __entityTypeHandle);

                System.IntPtr playerInputControllerDataArray
                = Unity.Entities.Internal.InternalCompilerInterface.UnsafeGetChunkNativeArrayIntPtr(
                    chunk, ref __playerInputControllerDataTypeHandle);

                int i_Count = chunk.Count;

                if (useEnabledMask)
                {
                    // x ^ (x << 1) sets a bit wherever the mask changes value. For example,
                    // enabled bits 0 to 2 (0b0111) give 0b1001, which counts 2, minus 1 gives 1.
                    // Isolated bits 0 and 2 (0b0101) give 0b1111, which gives 3. Few changes mean
                    // long runs of enabled entities.
                    Unity.Mathematics.int2 t = new Unity.Mathematics.int2(
                    Unity.Mathematics.math.countbits(chunkEnabledMask.ULong0 ^ (chunkEnabledMask.ULong0 << 1)) +
                    Unity.Mathematics.math.countbits(chunkEnabledMask.ULong1 ^ (chunkEnabledMask.ULong1 << 1)) - 1, 0);

                    int length = t.x + t.y;

                    // With at most 4 changes, walking whole enabled ranges is used. Otherwise the
                    // mask is tested bit by bit.
                    if (length <= 4)
                    {
                        int i_begin = 0;
                        int i_end = 0;

                        // Each call searches from the previous range end and yields the next
                        // half-open range [i_begin, i_end) of enabled entities. It returns false
                        // when no range remains.
                        while (Unity.Entities.Internal.InternalCompilerInterface.UnsafeTryGetNextEnabledBitRange(
                            chunkEnabledMask, i_end, out i_begin, out i_end))
                        {
                            for (int i = i_begin; i < i_end; i++)
                            {
                                OriginalLambdaBody(Unity.Entities.Internal.InternalCompilerInterface.UnsafeGetCopyOfNativeArrayPtrElement<Unity.Entities.Entity>(entityArray, i),
                                ref Unity.Entities.Internal.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<PlayerInputControllerComponentData>(playerInputControllerDataArray, i));
                            }
                        }
                    }
                    else
                    {
                        // The low 64 mask bits cover entities 0 to 63, and the count is capped by
                        // chunk.Count for smaller chunks.
                        ulong u_0 = chunkEnabledMask.ULong0;
                        int count_0 = Unity.Mathematics.math.min(64, i_Count);

                        for (int i = 0; i < count_0; i++)
                        {
                            if ((u_0 & 1) != 0)
                            {
                                OriginalLambdaBody(Unity.Entities.Internal.InternalCompilerInterface.UnsafeGetCopyOfNativeArrayPtrElement<Unity.Entities.Entity>(entityArray, i),
                                ref Unity.Entities.Internal.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<PlayerInputControllerComponentData>(playerInputControllerDataArray, i));
                            }

                            // Shifting right lines up the next entity's bit with bit 0.
                            u_0 >>= 1;
                        }

                        // The high 64 bits cover entities 64 and up, which only exist when the
                        // chunk holds more than 64 entities.
                        ulong u_1 = chunkEnabledMask.ULong1;

                        for (int i = 64; i < i_Count; i++)
                        {
                            if ((u_1 & 1) != 0)
                            {
                                OriginalLambdaBody(Unity.Entities.Internal.InternalCompilerInterface.UnsafeGetCopyOfNativeArrayPtrElement<Unity.Entities.Entity>(entityArray, i),
                                ref Unity.Entities.Internal.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<PlayerInputControllerComponentData>(playerInputControllerDataArray, i));
                            }

                            u_1 >>= 1;
                        }
                    }
                }
                else
                {
                    // Without an enabled mask, every entity in the chunk is processed.
                    for (int i = 0; i < i_Count; i++)
                    {
                        OriginalLambdaBody(Unity.Entities.Internal.InternalCompilerInterface.UnsafeGetCopyOfNativeArrayPtrElement<Unity.Entities.Entity>(entityArray, i),
                        ref Unity.Entities.Internal.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<PlayerInputControllerComponentData>(playerInputControllerDataArray, i));
                    }
                }
            }

            /// <summary>
            /// The pointer is reinterpreted as a ref to the job, and the job is run over every
            /// chunk of the query on the current thread.
            /// </summary>
            public static void RunWithoutJobSystem(ref Unity.Entities.EntityQuery query, nint jobPtr)
            {
                Unity.Entities.Internal.InternalCompilerInterface.JobChunkInterface.RunWithoutJobsInternal<ImportPlayerInputControllerData_Job>(
                   ref Unity.Entities.Internal.InternalCompilerInterface.UnsafeAsRef<ImportPlayerInputControllerData_Job>(
                    jobPtr), ref query);
            }

            /// <summary>
            /// The interface entry point forwards to the public Execute, passing
            /// unfilteredChunkIndex as batchIndex.
            /// </summary>
            void Unity.Entities.IJobChunk.Execute(in Unity.Entities.ArchetypeChunk chunk, int unfilteredChunkIndex, bool useEnabledMask, in Unity.Burst.Intrinsics.v128 chunkEnabledMask)
            {
                Execute(in chunk, unfilteredChunkIndex, useEnabledMask, in chunkEnabledMask);
            }
        }

        #endregion
        #region Queries

        /// <summary>
        /// This query matches entities that have ActivateTag and read-write
        /// PlayerInputControllerComponentData. It is used both for the emptiness check and for the
        /// run.
        /// </summary>
        private Unity.Entities.EntityQuery __query_1413559633_0;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private void __AssignQueries(ref Unity.Entities.SystemState state)
        {
            // The builder uses the Temp allocator and is disposed right after Build, so it lives
            // only for this call.
            var entityQueryBuilder0 = new Unity.Entities.EntityQueryBuilder(Unity.Collections.Allocator.Temp);
            __query_1413559633_0 = entityQueryBuilder0
                .WithAll<Drasario.DOTS.ActivateTag>()
                .WithAllRW<Drasario.Vehicle.DOTS.PlayerInputControllerComponentData>()
                .Build(ref state);
            entityQueryBuilder0.Reset();
            entityQueryBuilder0.Dispose();
        }

        #endregion

        protected override void OnCreateForCompiler()
        {
            base.OnCreateForCompiler();
            // The query and handles are created once, here. OnUpdate only refreshes the handles,
            // so this must run before the first update.
            __AssignQueries(ref CheckedStateRef);
            __TypeHandle.__AssignHandles(ref CheckedStateRef);
        }

        #region Type Handle
        private TypeHandle __TypeHandle;
        /// <summary>
        /// The handles are cached so they are not looked up again each frame; each one still needs
        /// Update before use.
        /// </summary>
        private struct TypeHandle
        {
            [Unity.Collections.ReadOnlyAttribute]
            public Unity.Entities.EntityTypeHandle __Unity_Entities_Entity_TypeHandle;

            public Unity.Entities.ComponentTypeHandle<Drasario.Vehicle.DOTS.PlayerInputControllerComponentData>
                        __Drasario_Vehicle_DOTS_PlayerInputControllerComponentData_RW_ComponentTypeHandle;

            public Unity.Entities.ComponentLookup<Drasario.Vehicle.DOTS.AssistanceInputControllersMixingComponentData>
                        __Drasario_Vehicle_DOTS_AssistanceInputControllersMixingComponentData_RW_ComponentLookup;

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            public void __AssignHandles(ref Unity.Entities.SystemState state)
            {
                // The entity handle is only read, matching the ReadOnly attribute on the field.
                __Unity_Entities_Entity_TypeHandle = state.GetEntityTypeHandle();

                // false requests write access, which the job needs because it assigns through a
                // ref to each component.
                __Drasario_Vehicle_DOTS_PlayerInputControllerComponentData_RW_ComponentTypeHandle =
                state.GetComponentTypeHandle<Drasario.Vehicle.DOTS.PlayerInputControllerComponentData>(false);

                // false gives a writable lookup, which the job needs to assign mixing data by
                // entity.
                __Drasario_Vehicle_DOTS_AssistanceInputControllersMixingComponentData_RW_ComponentLookup =
                state.GetComponentLookup<Drasario.Vehicle.DOTS.AssistanceInputControllersMixingComponentData>(false);
            }
        }
        #endregion
    }
}
