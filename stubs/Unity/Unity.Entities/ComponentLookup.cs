// Stand-in for Unity Entities (ComponentLookup<T>, BufferLookup<T>): not the package; random access to
// one component or buffer type of any entity, reading and writing the world's storage.
using System;

namespace Unity.Entities
{
    public unsafe struct ComponentLookup<T> where T : unmanaged, IComponentData
    {
        internal EntityStore _s;
        readonly TypeIndex _t;
        readonly bool _ro;
        uint _version;

        internal ComponentLookup(EntityStore s, bool isReadOnly)
        {
            _s = s; _ro = isReadOnly; _t = TypeManager.GetTypeIndex<T>(); _version = s.GlobalSystemVersion;
        }

        EntityStore S => _s ?? throw new InvalidOperationException($"ComponentLookup<{typeof(T).Name}> was not created");

        Column<T> Col(Entity e, out int index)
        {
            if (!S.Exists(e)) { index = -1; return null; }
            return S.ColumnOf(e, _t, out index) as Column<T>;
        }

        public T this[Entity entity]
        {
            get
            {
                var col = Col(entity, out int i);
                if (col == null) throw new ArgumentException($"{entity} has no component {typeof(T).Name}");
                return col.Data[i];
            }
            // The read-only flag is never checked in this stub, so writes go through even on a
            // read-only lookup; the package's safety checks reject them.
            set
            {
                var col = Col(entity, out int i);
                if (col == null) throw new ArgumentException($"{entity} has no component {typeof(T).Name}");
                col.Data[i] = value;
                col.Version = _version;
            }
        }

        public bool HasComponent(Entity entity) => _s != null && _s.Has(entity, _t);
        public bool HasComponent(Entity entity, out bool entityExists)
        {
            entityExists = _s != null && _s.Exists(entity);
            return HasComponent(entity);
        }
        /// <summary>
        /// This stub always returns false here; the package checks the component on the system's
        /// own entity.
        /// </summary>
        public bool HasComponent(SystemHandle system) => false;
        public bool EntityExists(Entity entity) => _s != null && _s.Exists(entity);

        public bool TryGetComponent(Entity entity, out T componentData)
        {
            var col = Col(entity, out int i);
            if (col == null) { componentData = default; return false; }
            componentData = col.Data[i];
            return true;
        }
        public bool TryGetComponent(Entity entity, out T componentData, out bool entityExists)
        {
            entityExists = EntityExists(entity);
            return TryGetComponent(entity, out componentData);
        }

        public RefRO<T> GetRefROOptional(Entity entity)
        {
            var col = Col(entity, out int i);
            return col == null ? default : new RefRO<T>(col.SlotPtr(i));
        }

        public bool IsComponentEnabled(Entity entity)
        {
            var col = Col(entity, out int i);
            if (col == null) throw new ArgumentException($"{entity} has no component {typeof(T).Name}");
            return col.Enabled[i];
        }
        public void SetComponentEnabled(Entity entity, bool value)
        {
            var col = Col(entity, out int i);
            if (col == null) throw new ArgumentException($"{entity} has no component {typeof(T).Name}");
            col.Enabled[i] = value;
        }

        public bool DidChange(Entity entity, uint version)
        {
            var col = Col(entity, out _);
            return col != null && ChangeVersionUtility.DidChange(col.Version, version);
        }

        public void Update(ref SystemState state) { _version = state.GlobalSystemVersion; }
        public void Update(SystemBase system) { _version = system.CheckedStateRef.GlobalSystemVersion; }
    }

    public unsafe struct BufferLookup<T> where T : unmanaged, IBufferElementData
    {
        internal EntityStore _s;
        readonly TypeIndex _t;
        /// <summary>
        /// The read-only flag is never checked in this stub, so buffers from a read-only lookup
        /// stay writable, unlike in the package.
        /// </summary>
        readonly bool _ro;

        internal BufferLookup(EntityStore s, bool isReadOnly)
        {
            _s = s; _ro = isReadOnly; _t = TypeManager.GetTypeIndex<T>();
        }

        EntityStore S => _s ?? throw new InvalidOperationException($"BufferLookup<{typeof(T).Name}> was not created");

        BufferColumn Col(Entity e, out int index)
        {
            if (!S.Exists(e)) { index = -1; return null; }
            return S.ColumnOf(e, _t, out index) as BufferColumn;
        }

        public DynamicBuffer<T> this[Entity entity]
        {
            get
            {
                var col = Col(entity, out int i);
                if (col == null) throw new ArgumentException($"{entity} has no buffer {typeof(T).Name}");
                return new DynamicBuffer<T>(col.Header(i));
            }
        }

        public bool HasBuffer(Entity entity) => _s != null && _s.Has(entity, _t);
        public bool HasBuffer(Entity entity, out bool entityExists)
        {
            entityExists = EntityExists(entity);
            return HasBuffer(entity);
        }
        public bool HasComponent(Entity entity) => HasBuffer(entity);
        public bool EntityExists(Entity entity) => _s != null && _s.Exists(entity);

        public bool TryGetBuffer(Entity entity, out DynamicBuffer<T> bufferData)
        {
            var col = Col(entity, out int i);
            if (col == null) { bufferData = default; return false; }
            bufferData = new DynamicBuffer<T>(col.Header(i));
            return true;
        }
        public bool TryGetBuffer(Entity entity, out DynamicBuffer<T> bufferData, out bool entityExists)
        {
            entityExists = EntityExists(entity);
            return TryGetBuffer(entity, out bufferData);
        }

        public bool DidChange(Entity entity, uint version) { var col = Col(entity, out _); return col != null && ChangeVersionUtility.DidChange(col.Version, version); }

        /// <summary>
        /// Empty in this stub, and this lookup keeps no version, so reading a buffer through it
        /// never marks the column as changed.
        /// </summary>
        public void Update(ref SystemState state) { }
        public void Update(SystemBase system) { }
    }
}
