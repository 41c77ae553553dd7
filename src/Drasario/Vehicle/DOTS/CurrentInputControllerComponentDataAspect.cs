/*
 * Gives read-only access to an optional CurrentInputControllerComponentData on entities that carry
 * ActivateTag. ActivateTag is the only type the aspect requires, so matched entities need not have
 * the data component. Callers check HasCurrentInputControllerComponentDataRefRO before reading
 * CurrentInputControllerComponentData. A single entity is reached through Lookup. A whole query is
 * walked by Enumerator, which uses TypeHandle to resolve each chunk into a ResolvedChunk and then
 * indexes it entity by entity. Lookup and TypeHandle capture read-only handles from a SystemState
 * and are refreshed through their Update methods.
 */
using Drasario.DOTS;
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;

namespace Drasario.Vehicle.DOTS
{
    public readonly struct CurrentInputControllerComponentDataAspect : IAspect, IQueryTypeParameter, IAspectCreate<CurrentInputControllerComponentDataAspect>
    {
        /// <summary>
        /// Only the tag's presence matters here. The constructor always sets this to default, and
        /// ActivateTag enters the query through AddComponentRequirementsTo and
        /// AddRequiredComponentTypes.
        /// </summary>
        readonly RefRO<ActivateTag> _activateTagRefRO;
        /// <summary>
        /// Because of [Optional], this reference is invalid when the entity has no
        /// CurrentInputControllerComponentData.
        /// </summary>
        [Optional]
        readonly RefRO<CurrentInputControllerComponentData> _currentInputControllerComponentDataRefRO;

        /// <summary>
        /// Is true only when the entity actually has the data component, so check it before reading
        /// CurrentInputControllerComponentData.
        /// </summary>
        public bool HasCurrentInputControllerComponentDataRefRO => _currentInputControllerComponentDataRefRO.IsValid;
        /// <summary>
        /// Only meaningful when HasCurrentInputControllerComponentDataRefRO is true.
        /// </summary>
        public CurrentInputControllerComponentData CurrentInputControllerComponentData => _currentInputControllerComponentDataRefRO.ValueRO;

        public CurrentInputControllerComponentDataAspect(RefRO<CurrentInputControllerComponentData> currentinputcontrollercomponentdataaspect__currentinputcontrollercomponentdatarefroRef)
        {
            _currentInputControllerComponentDataRefRO = currentinputcontrollercomponentdataaspect__currentinputcontrollercomponentdatarefroRef;
            _activateTagRefRO = default(RefRO<ActivateTag>);
        }

        /// <summary>
        /// Builds a new Lookup on every call, so the lookup setup is repeated for each entity. When
        /// handling many entities, keep one Lookup and index it instead.
        /// </summary>
        public CurrentInputControllerComponentDataAspect CreateAspect(Entity entity, ref SystemState systemState)
        {
            return new Lookup(ref systemState)[entity];
        }

        public void AddComponentRequirementsTo(ref Unity.Collections.LowLevel.Unsafe.UnsafeList<ComponentType> all)
        {
            // This is a temporary list with room for eight entries. It is disposed right after its
            // contents are merged into the caller's list.
            var result = new Unity.Collections.LowLevel.Unsafe.UnsafeList<ComponentType>(8, Unity.Collections.Allocator.Temp);
            ComponentType element0 = ComponentType.ReadOnly<ActivateTag>();
            result.Add(element0);

            // Merges only ActivateTag into the caller's requirements. The data component is left
            // out, so entities without it still match.
            Unity.Entities.Internal.InternalCompilerInterface.MergeWith(ref all, ref result);
            result.Dispose();
        }

        /// <summary>
        /// Must equal the number of entries AddRequiredComponentTypes writes, which is one
        /// (ActivateTag).
        /// </summary>
        public static int GetRequiredComponentTypeCount() => 1;

        public static void AddRequiredComponentTypes(ref Span<ComponentType> componentTypes)
        {
            // The span must have at least GetRequiredComponentTypeCount() slots, here one.
            componentTypes[0] = ComponentType.ReadOnly<ActivateTag>();
        }

        /// <summary>
        /// The type handle should be updated for the current system before it is passed in, since
        /// Enumerator resolves every chunk with it.
        /// </summary>
        public static Enumerator Query(EntityQuery query, TypeHandle typeHandle)
        {
            return new Enumerator(query, typeHandle);
        }

        /// <summary>
        /// The aspect never writes, so both methods complete only read dependencies on both types.
        /// The RW variant does the same work as the RO one.
        /// </summary>
        public void CompleteDependencyBeforeRO(ref SystemState state) { state.EntityManager.CompleteDependencyBeforeRO<ActivateTag>(); state.EntityManager.CompleteDependencyBeforeRO<CurrentInputControllerComponentData>(); }
        public void CompleteDependencyBeforeRW(ref SystemState state) { state.EntityManager.CompleteDependencyBeforeRO<ActivateTag>(); state.EntityManager.CompleteDependencyBeforeRO<CurrentInputControllerComponentData>(); }

        public struct Lookup : Unity.Entities.Internal.InternalCompilerInterface.IAspectLookup<CurrentInputControllerComponentDataAspect>
        {
            [global::Unity.Collections.ReadOnly] private ComponentLookup<CurrentInputControllerComponentData> CurrentInputControllerComponentDataAspect__currentInputControllerComponentDataRefROCAc;
            public Lookup(ref SystemState state)
            {
                // Passing true requests read-only access, which matches the RefRO field it feeds.
                CurrentInputControllerComponentDataAspect__currentInputControllerComponentDataRefROCAc = state.GetComponentLookup<CurrentInputControllerComponentData>(true);
            }

            public void Update(ref SystemState state)
            {
                CurrentInputControllerComponentDataAspect__currentInputControllerComponentDataRefROCAc.Update(ref state);
            }

            /// <summary>
            /// GetComponentRefROOptional returns an invalid reference when the entity lacks the
            /// component. The resulting aspect then reports
            /// HasCurrentInputControllerComponentDataRefRO as false.
            /// </summary>
            public CurrentInputControllerComponentDataAspect this[Entity entity] =>
                new CurrentInputControllerComponentDataAspect(
                    Unity.Entities.Internal.InternalCompilerInterface.GetComponentRefROOptional(ref CurrentInputControllerComponentDataAspect__currentInputControllerComponentDataRefROCAc, entity)
                );
        }

        public struct ResolvedChunk
        {
            public NativeArray<CurrentInputControllerComponentData> CurrentInputControllerComponentDataAspect__currentInputControllerComponentDataRefRONaC;
            /// <summary>
            /// Holds the chunk's entity count, taken from chunk.Count in Resolve.
            /// </summary>
            public int Length;
            /// <summary>
            /// Optional gives an invalid reference when the chunk's array holds no such component.
            /// This is how entities without the data component still yield an aspect.
            /// </summary>
            public CurrentInputControllerComponentDataAspect this[int index] =>
                new CurrentInputControllerComponentDataAspect(
                    RefRO<CurrentInputControllerComponentData>.Optional(CurrentInputControllerComponentDataAspect__currentInputControllerComponentDataRefRONaC, index)
                );
        }

        public struct TypeHandle
        {
            [global::Unity.Collections.ReadOnly] private ComponentTypeHandle<CurrentInputControllerComponentData> CurrentInputControllerComponentDataAspect__currentInputControllerComponentDataRefROCAc;
            public TypeHandle(ref SystemState state)
            {
                CurrentInputControllerComponentDataAspect__currentInputControllerComponentDataRefROCAc = state.GetComponentTypeHandle<CurrentInputControllerComponentData>(true);
            }
            public void Update(ref SystemState state)
            {
                CurrentInputControllerComponentDataAspect__currentInputControllerComponentDataRefROCAc.Update(ref state);
            }

            /// <summary>
            /// Called once per chunk, from MoveNextCold, whenever the enumerator enters a new
            /// chunk.
            /// </summary>
            public ResolvedChunk Resolve(ArchetypeChunk chunk) =>
                new ResolvedChunk
                {
                    CurrentInputControllerComponentDataAspect__currentInputControllerComponentDataRefRONaC = chunk.GetNativeArray(ref CurrentInputControllerComponentDataAspect__currentInputControllerComponentDataRefROCAc),
                    Length = chunk.Count,
                };
        }

        public struct Enumerator : IEnumerator<CurrentInputControllerComponentDataAspect>, IEnumerable<CurrentInputControllerComponentDataAspect>
        {
            /// <summary>
            /// Holds the arrays of the chunk currently being walked. It is replaced each time
            /// MoveNextCold moves to the next chunk.
            /// </summary>
            private ResolvedChunk _Resolved;
            private Unity.Entities.Internal.InternalEntityQueryEnumerator _QueryEnumerator;
            private TypeHandle _Handle;
            internal Enumerator(EntityQuery query, TypeHandle typeHandle)
            {
                _QueryEnumerator = new Unity.Entities.Internal.InternalEntityQueryEnumerator(query);
                _Handle = typeHandle;
                _Resolved = default(ResolvedChunk);
            }
            public void Dispose() { _QueryEnumerator.Dispose(); }

            /// <summary>
            /// The hot loop advances within the current chunk. Only when that chunk is used up does
            /// MoveNextCold fetch the next chunk and resolve its arrays.
            /// </summary>
            public bool MoveNext()
            {
                if (_QueryEnumerator.MoveNextHotLoop())
                    return true;

                return MoveNextCold();
            }

            /// <summary>
            /// Not inlining keeps the chunk-change path out of MoveNext, so the common in-chunk
            /// step stays small.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            private bool MoveNextCold()
            {
                ArchetypeChunk chunk;
                var result = _QueryEnumerator.MoveNextColdLoop(out chunk);
                // The chunk is resolved only when one was found. After a false result, _Resolved
                // still holds the last chunk, and Current should not be read.
                if (result)
                {
                    _Resolved = _Handle.Resolve(chunk);
                }
                return result;
            }

            public CurrentInputControllerComponentDataAspect Current
            {
                get
                {
                    // Uses the entity's position within the current chunk to index the arrays
                    // resolved for that chunk.
                    return _Resolved[_QueryEnumerator.IndexInChunk];
                }
            }

            /// <summary>
            /// Returns a copy of the struct, so a query result can be used directly in foreach.
            /// </summary>
            public Enumerator GetEnumerator() { return this; }
            /// <summary>
            /// Reset is not supported; call Query again to iterate a second time.
            /// </summary>
            void System.Collections.IEnumerator.Reset() { throw new NotSupportedException(); }
            object System.Collections.IEnumerator.Current { get { return Current; } }
            IEnumerator<CurrentInputControllerComponentDataAspect> IEnumerable<CurrentInputControllerComponentDataAspect>.GetEnumerator() { return this; }
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return this; }
        }
    }
}
