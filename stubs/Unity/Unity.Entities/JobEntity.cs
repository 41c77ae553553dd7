// Stand-in for Unity Entities (IJobEntity, IJobChunk and their Schedule/Run calls): not the package;
// scheduling runs the job at once on the calling thread. An IJobEntity's Execute is called by
// reflection for each matching entity (its parameters give the query, as the package's generator does).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Jobs;

namespace Unity.Entities
{
    public interface IJobEntity { }

    public interface IJobChunk
    {
        void Execute(in ArchetypeChunk chunk, int unfilteredChunkIndex, bool useEnabledMask, in v128 chunkEnabledMask);
    }

    [AttributeUsage(AttributeTargets.Parameter)] public sealed class EntityIndexInQueryAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Parameter)] public sealed class ChunkIndexInQueryAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Parameter)] public sealed class EntityIndexInChunkAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Class, AllowMultiple = true)]
    public sealed class WithAllAttribute : Attribute { public Type[] Types; public WithAllAttribute(params Type[] types) { Types = types; } }
    [AttributeUsage(AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Class, AllowMultiple = true)]
    public sealed class WithNoneAttribute : Attribute { public Type[] Types; public WithNoneAttribute(params Type[] types) { Types = types; } }
    [AttributeUsage(AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Class, AllowMultiple = true)]
    public sealed class WithAnyAttribute : Attribute { public Type[] Types; public WithAnyAttribute(params Type[] types) { Types = types; } }
    [AttributeUsage(AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Class, AllowMultiple = true)]
    public sealed class WithDisabledAttribute : Attribute { public Type[] Types; public WithDisabledAttribute(params Type[] types) { Types = types; } }
    [AttributeUsage(AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Class, AllowMultiple = true)]
    public sealed class WithAbsentAttribute : Attribute { public Type[] Types; public WithAbsentAttribute(params Type[] types) { Types = types; } }
    [AttributeUsage(AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Class, AllowMultiple = true)]
    public sealed class WithPresentAttribute : Attribute { public Type[] Types; public WithPresentAttribute(params Type[] types) { Types = types; } }
    [AttributeUsage(AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Class, AllowMultiple = true)]
    public sealed class WithChangeFilterAttribute : Attribute { public Type[] Types; public WithChangeFilterAttribute(params Type[] types) { Types = types; } }
    [AttributeUsage(AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Class)]
    public sealed class WithOptionsAttribute : Attribute { public EntityQueryOptions Options; public WithOptionsAttribute(EntityQueryOptions options) { Options = options; } }

    public static class JobChunkExtensions
    {
        internal static void RunChunks<T>(ref T job, EntityQuery query) where T : struct, IJobChunk
        {
            var d = query._d ?? throw new InvalidOperationException("IJobChunk scheduled on a query that is not created");
            var chunks = d.Chunks();
            for (int ci = 0; ci < chunks.Count; ci++)
            {
                var c = chunks[ci];
                if (c.Count == 0) continue;
                var mask = d.EnabledMask(c, out bool useMask);
                if (useMask && mask[0] == 0 && mask[1] == 0) continue;
                job.Execute(new ArchetypeChunk(c), ci, useMask, new v128(mask[0], mask[1]));
            }
        }

        /// <summary>
        /// This stub returns a default handle and completes dependsOn first. Unity returns the
        /// scheduled job's handle and makes dependsOn that job's dependency.
        /// </summary>
        public static JobHandle Schedule<T>(this T jobData, EntityQuery query, JobHandle dependsOn = default) where T : struct, IJobChunk
        { dependsOn.Complete(); RunChunks(ref jobData, query); return default; }
        public static JobHandle ScheduleParallel<T>(this T jobData, EntityQuery query, JobHandle dependsOn = default) where T : struct, IJobChunk
        { dependsOn.Complete(); RunChunks(ref jobData, query); return default; }
        /// <summary>
        /// This stub ignores chunkBaseEntityIndices. In Unity, it supplies each chunk's first
        /// entity index within the query.
        /// </summary>
        public static JobHandle ScheduleParallel<T>(this T jobData, EntityQuery query, NativeArray<int> chunkBaseEntityIndices, JobHandle dependsOn) where T : struct, IJobChunk
        { dependsOn.Complete(); RunChunks(ref jobData, query); return default; }
        public static void Run<T>(this T jobData, EntityQuery query) where T : struct, IJobChunk => RunChunks(ref jobData, query);
        public static JobHandle ScheduleParallelByRef<T>(ref this T jobData, EntityQuery query, JobHandle dependsOn = default) where T : struct, IJobChunk
        { dependsOn.Complete(); RunChunks(ref jobData, query); return default; }
    }

    public static class JobEntityExtensions
    {
        /// <summary>
        /// Unity's generated code chains this call onto the system's Dependency and stores the new
        /// handle there. This stub changes no Dependency and returns a default handle.
        /// </summary>
        public static JobHandle Schedule<T>(this T job) where T : struct, IJobEntity { JobEntityRunner.Run(ref job, null); return default; }
        public static JobHandle Schedule<T>(this T job, JobHandle dependsOn) where T : struct, IJobEntity { dependsOn.Complete(); JobEntityRunner.Run(ref job, null); return default; }
        public static JobHandle Schedule<T>(this T job, EntityQuery query) where T : struct, IJobEntity { JobEntityRunner.Run(ref job, query); return default; }
        public static JobHandle Schedule<T>(this T job, EntityQuery query, JobHandle dependsOn) where T : struct, IJobEntity { dependsOn.Complete(); JobEntityRunner.Run(ref job, query); return default; }
        /// <summary>
        /// The parallel overloads run sequentially here, chunk by chunk, on the calling thread.
        /// Unity splits the chunks across worker threads.
        /// </summary>
        public static JobHandle ScheduleParallel<T>(this T job) where T : struct, IJobEntity { JobEntityRunner.Run(ref job, null); return default; }
        public static JobHandle ScheduleParallel<T>(this T job, JobHandle dependsOn) where T : struct, IJobEntity { dependsOn.Complete(); JobEntityRunner.Run(ref job, null); return default; }
        public static JobHandle ScheduleParallel<T>(this T job, EntityQuery query) where T : struct, IJobEntity { JobEntityRunner.Run(ref job, query); return default; }
        public static JobHandle ScheduleParallel<T>(this T job, EntityQuery query, JobHandle dependsOn) where T : struct, IJobEntity { dependsOn.Complete(); JobEntityRunner.Run(ref job, query); return default; }
        public static void Run<T>(this T job) where T : struct, IJobEntity => JobEntityRunner.Run(ref job, null);
        public static void Run<T>(this T job, EntityQuery query) where T : struct, IJobEntity => JobEntityRunner.Run(ref job, query);
        public static JobHandle ScheduleParallelByRef<T>(ref this T job, JobHandle dependsOn = default) where T : struct, IJobEntity { dependsOn.Complete(); JobEntityRunner.Run(ref job, null); return default; }
        public static JobHandle ScheduleParallelByRef<T>(ref this T job, EntityQuery query, JobHandle dependsOn) where T : struct, IJobEntity { dependsOn.Complete(); JobEntityRunner.Run(ref job, query); return default; }
    }

    /// <summary>Reads an IJobEntity's Execute signature and calls it for each matching entity.</summary>
    internal static unsafe class JobEntityRunner
    {
        enum Kind { Component, Buffer, Entity, EntityIndexInQuery, ChunkIndexInQuery, EntityIndexInChunk, RefRW, RefRO, EnabledRW, EnabledRO, Aspect, Shared }

        sealed class Param
        {
            public Kind Kind;
            public TypeIndex Type;      // component / buffer / ref type
            public Type ClrType;        // parameter's element type
            public bool WriteBack;      // ref component
            public AspectPlan Aspect;
            public Func<IntPtr, object> Make; // buffers, RefRW/RefRO
        }

        sealed class AspectPlan
        {
            public Type Type;
            public List<(FieldInfo field, Kind kind, TypeIndex type, bool optional, Func<IntPtr, object> make, AspectPlan nested, Type enabledType)> Fields =
                new List<(FieldInfo, Kind, TypeIndex, bool, Func<IntPtr, object>, AspectPlan, Type)>();
            public List<ComponentType> Required = new List<ComponentType>();
        }

        sealed class Plan
        {
            public MethodInfo Execute;
            public Param[] Params;
            public EntityQueryDesc Desc;
            public TypeIndex[] ChangeFilter;
        }

        static readonly Dictionary<Type, Plan> s_Plans = new Dictionary<Type, Plan>();
        static readonly Dictionary<Type, AspectPlan> s_Aspects = new Dictionary<Type, AspectPlan>();

        static object MakeBuffer<T>(IntPtr h) where T : unmanaged => new DynamicBuffer<T>((BufferHeader*)h);
        static object MakeRefRW<T>(IntPtr p) where T : struct, IComponentData => new RefRW<T>((void*)p);
        static object MakeRefRO<T>(IntPtr p) where T : struct, IComponentData => new RefRO<T>((void*)p);
        static object MakeEnabledRW<T>(Column c, int i) where T : unmanaged, IEnableableComponent => new EnabledRefRW<T>(c, i);
        static object MakeEnabledRO<T>(Column c, int i) where T : unmanaged, IEnableableComponent => new EnabledRefRO<T>(c, i);

        static Func<IntPtr, object> Maker(string name, Type arg)
        {
            var m = typeof(JobEntityRunner).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).MakeGenericMethod(arg);
            return (Func<IntPtr, object>)m.CreateDelegate(typeof(Func<IntPtr, object>));
        }

        static readonly Dictionary<(bool, Type), Func<Column, int, object>> s_EnabledMakers = new Dictionary<(bool, Type), Func<Column, int, object>>();
        static object MakeEnabled(bool rw, Type t, Column c, int i)
        {
            Func<Column, int, object> f;
            lock (s_EnabledMakers)
            {
                if (!s_EnabledMakers.TryGetValue((rw, t), out f))
                {
                    var m = typeof(JobEntityRunner).GetMethod(rw ? nameof(MakeEnabledRW) : nameof(MakeEnabledRO), BindingFlags.NonPublic | BindingFlags.Static).MakeGenericMethod(t);
                    f = (Func<Column, int, object>)m.CreateDelegate(typeof(Func<Column, int, object>));
                    s_EnabledMakers[(rw, t)] = f;
                }
            }
            return f(c, i);
        }

        static bool IsGeneric(Type t, Type def) => t.IsGenericType && t.GetGenericTypeDefinition() == def;

        static AspectPlan GetAspect(Type t)
        {
            lock (s_Aspects)
            {
                if (s_Aspects.TryGetValue(t, out var a)) return a;
                a = new AspectPlan { Type = t };
                s_Aspects[t] = a;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    bool optional = f.GetCustomAttribute<OptionalAttribute>() != null;
                    var ft = f.FieldType;
                    if (IsGeneric(ft, typeof(RefRW<>)))
                    {
                        var ct = ft.GetGenericArguments()[0];
                        a.Fields.Add((f, Kind.RefRW, TypeManager.GetTypeIndex(ct), optional, Maker(nameof(MakeRefRW), ct), null, null));
                        if (!optional) a.Required.Add(ComponentType.ReadWrite(ct));
                    }
                    else if (IsGeneric(ft, typeof(RefRO<>)))
                    {
                        var ct = ft.GetGenericArguments()[0];
                        a.Fields.Add((f, Kind.RefRO, TypeManager.GetTypeIndex(ct), optional, Maker(nameof(MakeRefRO), ct), null, null));
                        if (!optional) a.Required.Add(ComponentType.ReadOnly(ct));
                    }
                    else if (IsGeneric(ft, typeof(DynamicBuffer<>)))
                    {
                        var ct = ft.GetGenericArguments()[0];
                        a.Fields.Add((f, Kind.Buffer, TypeManager.GetTypeIndex(ct), optional, Maker(nameof(MakeBuffer), ct), null, null));
                        if (!optional) a.Required.Add(ComponentType.ReadWrite(ct));
                    }
                    else if (IsGeneric(ft, typeof(EnabledRefRW<>)) || IsGeneric(ft, typeof(EnabledRefRO<>)))
                    {
                        var ct = ft.GetGenericArguments()[0];
                        bool rw = IsGeneric(ft, typeof(EnabledRefRW<>));
                        a.Fields.Add((f, rw ? Kind.EnabledRW : Kind.EnabledRO, TypeManager.GetTypeIndex(ct), optional, null, null, ct));
                        if (!optional) a.Required.Add(ComponentType.ReadOnly(ct));
                    }
                    else if (ft == typeof(Entity))
                        a.Fields.Add((f, Kind.Entity, default, false, null, null, null));
                    else if (typeof(IAspect).IsAssignableFrom(ft) && ft.IsValueType)
                    {
                        var nested = GetAspect(ft);
                        a.Fields.Add((f, Kind.Aspect, default, optional, null, nested, null));
                        a.Required.AddRange(nested.Required);
                    }
                }
                return a;
            }
        }

        static Plan GetPlan(Type jobType)
        {
            lock (s_Plans)
            {
                if (s_Plans.TryGetValue(jobType, out var plan)) return plan;
                var exec = jobType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(m => m.Name == "Execute" && m.DeclaringType == jobType).OrderByDescending(m => m.GetParameters().Length).FirstOrDefault();
                if (exec == null) throw new InvalidOperationException($"{jobType.Name}: an IJobEntity needs an Execute method");
                Type[] Attr<TA>(Func<TA, Type[]> f) where TA : Attribute =>
                    jobType.GetCustomAttributes<TA>(true).SelectMany(f).ToArray();
                var extra = new EntityQueryDesc
                {
                    All = Attr<WithAllAttribute>(a => a.Types).Select(ComponentType.ReadOnly).ToArray(),
                    None = Attr<WithNoneAttribute>(a => a.Types).Select(ComponentType.ReadOnly).ToArray(),
                    Any = Attr<WithAnyAttribute>(a => a.Types).Select(ComponentType.ReadOnly).ToArray(),
                    Disabled = Attr<WithDisabledAttribute>(a => a.Types).Select(ComponentType.ReadOnly).ToArray(),
                    Absent = Attr<WithAbsentAttribute>(a => a.Types).Select(ComponentType.ReadOnly).ToArray(),
                    Present = Attr<WithPresentAttribute>(a => a.Types).Select(ComponentType.ReadOnly).ToArray(),
                    Options = jobType.GetCustomAttribute<WithOptionsAttribute>()?.Options ?? EntityQueryOptions.Default,
                };
                plan = BuildPlan(jobType.Name, exec, extra);
                plan.ChangeFilter = Attr<WithChangeFilterAttribute>(a => a.Types).Select(TypeManager.GetTypeIndex).ToArray();
                s_Plans[jobType] = plan;
                return plan;
            }
        }

        static Plan BuildPlan(string owner, MethodInfo exec, EntityQueryDesc extra)
        {
                var all = new List<ComponentType>();
                var present = new List<ComponentType>();
                var ps = new List<Param>();
                foreach (var p in exec.GetParameters())
                {
                    var t = p.ParameterType.IsByRef ? p.ParameterType.GetElementType() : p.ParameterType;
                    var param = new Param { ClrType = t };
                    if (p.GetCustomAttribute<EntityIndexInQueryAttribute>() != null) param.Kind = Kind.EntityIndexInQuery;
                    else if (p.GetCustomAttribute<ChunkIndexInQueryAttribute>() != null) param.Kind = Kind.ChunkIndexInQuery;
                    else if (p.GetCustomAttribute<EntityIndexInChunkAttribute>() != null) param.Kind = Kind.EntityIndexInChunk;
                    else if (t == typeof(Entity)) param.Kind = Kind.Entity;
                    else if (IsGeneric(t, typeof(DynamicBuffer<>)))
                    {
                        var ct = t.GetGenericArguments()[0];
                        param.Kind = Kind.Buffer; param.Type = TypeManager.GetTypeIndex(ct); param.Make = Maker(nameof(MakeBuffer), ct);
                        all.Add(p.IsIn ? ComponentType.ReadOnly(ct) : ComponentType.ReadWrite(ct));
                    }
                    else if (IsGeneric(t, typeof(RefRW<>)) || IsGeneric(t, typeof(RefRO<>)))
                    {
                        var ct = t.GetGenericArguments()[0];
                        bool rw = IsGeneric(t, typeof(RefRW<>));
                        param.Kind = rw ? Kind.RefRW : Kind.RefRO; param.Type = TypeManager.GetTypeIndex(ct);
                        param.Make = Maker(rw ? nameof(MakeRefRW) : nameof(MakeRefRO), ct);
                        all.Add(rw ? ComponentType.ReadWrite(ct) : ComponentType.ReadOnly(ct));
                    }
                    else if (IsGeneric(t, typeof(EnabledRefRW<>)) || IsGeneric(t, typeof(EnabledRefRO<>)))
                    {
                        var ct = t.GetGenericArguments()[0];
                        param.Kind = IsGeneric(t, typeof(EnabledRefRW<>)) ? Kind.EnabledRW : Kind.EnabledRO;
                        param.Type = TypeManager.GetTypeIndex(ct);
                        param.ClrType = ct;
                        present.Add(ComponentType.ReadOnly(ct));
                    }
                    else if (typeof(IAspect).IsAssignableFrom(t))
                    {
                        param.Kind = Kind.Aspect; param.Aspect = GetAspect(t);
                        all.AddRange(param.Aspect.Required);
                    }
                    else if (typeof(ISharedComponentData).IsAssignableFrom(t))
                    {
                        param.Kind = Kind.Shared; param.Type = TypeManager.GetTypeIndex(t);
                        all.Add(ComponentType.ReadOnly(t));
                    }
                    else if (typeof(IComponentData).IsAssignableFrom(t))
                    {
                        param.Kind = Kind.Component; param.Type = TypeManager.GetTypeIndex(t);
                        param.WriteBack = p.ParameterType.IsByRef && !p.IsIn;
                        all.Add(param.WriteBack ? ComponentType.ReadWrite(t) : ComponentType.ReadOnly(t));
                    }
                    else if (typeof(IBufferElementData).IsAssignableFrom(t))
                        throw new NotSupportedException($"{owner}: parameter {p.Name}: a buffer element is taken as DynamicBuffer<{t.Name}>");
                    else throw new NotSupportedException($"{owner}: parameter {p.Name} of type {t.Name} is not supported by this stand-in");
                    ps.Add(param);
                }
                all.AddRange(extra.All ?? Array.Empty<ComponentType>());
                var desc = new EntityQueryDesc
                {
                    All = all.GroupBy(c => c.TypeIndex).Select(g => g.First()).ToArray(),
                    None = extra.None ?? Array.Empty<ComponentType>(),
                    Any = extra.Any ?? Array.Empty<ComponentType>(),
                    Disabled = extra.Disabled ?? Array.Empty<ComponentType>(),
                    Absent = extra.Absent ?? Array.Empty<ComponentType>(),
                    Present = (extra.Present ?? Array.Empty<ComponentType>()).Concat(present).ToArray(),
                    Options = extra.Options,
                };
                return new Plan { Execute = exec, Params = ps.ToArray(), Desc = desc, ChangeFilter = Array.Empty<TypeIndex>() };
        }

        /// <summary>Runs an Entities.ForEach lambda over the entities its parameters and the With* calls select.</summary>
        internal static void RunDelegate(Delegate lambda, EntityQueryDesc extra, SystemState state)
        {
            if (lambda == null) throw new InvalidOperationException("Entities.ForEach was not given a lambda");
            var plan = BuildPlan("Entities.ForEach", lambda.GetType().GetMethod("Invoke"), extra);
            var world = state?.World ?? World.DefaultGameObjectInjectionWorld
                ?? throw new InvalidOperationException("Entities.ForEach outside a system and with no default world");
            var key = state != null ? state.ForEachQuery(lambda.Method, plan.Desc) : new QueryData(world._store, new[] { plan.Desc });
            Iterate(plan, key, args => lambda.DynamicInvoke(args));
            if (state == null) key.Release();
        }

        static object BuildAspect(AspectPlan a, Chunk c, int i)
        {
            object box = Activator.CreateInstance(a.Type);
            foreach (var (field, kind, type, optional, make, nested, enabledType) in a.Fields)
            {
                object value = null;
                switch (kind)
                {
                    case Kind.Entity: value = c.Entities[i]; break;
                    case Kind.RefRW:
                    case Kind.RefRO:
                    case Kind.Buffer:
                    {
                        var col = c.GetColumn(type);
                        if (col != null) value = make((IntPtr)col.SlotPtr(i));
                        break;
                    }
                    case Kind.EnabledRW:
                    case Kind.EnabledRO:
                    {
                        var col = c.GetColumn(type);
                        value = MakeEnabled(kind == Kind.EnabledRW, enabledType, col, i);
                        break;
                    }
                    case Kind.Aspect: value = BuildAspect(nested, c, i); break;
                }
                if (value != null) field.SetValue(box, value);
            }
            return box;
        }

        static void Iterate(Plan plan, QueryData qd, Func<object[], object> invoke)
        {
            var args = new object[plan.Params.Length];
            int entityInQuery = 0;
            var chunks = qd.Chunks();
            for (int ci = 0; ci < chunks.Count; ci++)
            {
                var c = chunks[ci];
                int count = c.Count;
                foreach (var p in plan.Params)
                    if (p.Type.Value != 0 && !c.Archetype.Has(p.Type))
                        throw new InvalidOperationException(
                            $"{plan.Execute.DeclaringType?.Name}.{plan.Execute.Name}: the query matched entities without {TypeManager.GetType(p.Type)?.Name}, which a parameter needs");
                for (int i = 0; i < count && i < c.Count; i++)
                {
                    if (!qd.EntityMatches(c, i)) continue;
                    for (int k = 0; k < plan.Params.Length; k++)
                    {
                        var p = plan.Params[k];
                        switch (p.Kind)
                        {
                            case Kind.Entity: args[k] = c.Entities[i]; break;
                            case Kind.EntityIndexInQuery: args[k] = entityInQuery; break;
                            case Kind.ChunkIndexInQuery: args[k] = ci; break;
                            case Kind.EntityIndexInChunk: args[k] = i; break;
                            case Kind.Component: args[k] = c.GetColumn(p.Type).GetBoxed(i); break;
                            case Kind.Shared: args[k] = c.Store.GetSharedValue(p.ClrType, c.SharedIndexOf(p.Type)); break;
                            case Kind.Buffer:
                            case Kind.RefRW:
                            case Kind.RefRO:
                                args[k] = p.Make((IntPtr)c.GetColumn(p.Type).SlotPtr(i)); break;
                            case Kind.EnabledRW:
                            case Kind.EnabledRO:
                                args[k] = MakeEnabled(p.Kind == Kind.EnabledRW, p.ClrType, c.GetColumn(p.Type), i); break;
                            case Kind.Aspect: args[k] = BuildAspect(p.Aspect, c, i); break;
                        }
                    }
                    try { invoke(args); }
                    catch (TargetInvocationException e) when (e.InnerException != null)
                    {
                        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                    }
                    for (int k = 0; k < plan.Params.Length; k++)
                    {
                        var p = plan.Params[k];
                        if (p.Kind == Kind.Component && p.WriteBack)
                        {
                            var col = c.GetColumn(p.Type);
                            col.SetBoxed(i, args[k]);
                            col.Version = qd.Store.GlobalSystemVersion;
                        }
                    }
                    entityInQuery++;
                }
            }
        }

        internal static void Run<T>(ref T job, EntityQuery? explicitQuery) where T : struct, IJobEntity
        {
            var plan = GetPlan(typeof(T));
            QueryData qd;
            if (explicitQuery.HasValue)
                qd = explicitQuery.Value._d ?? throw new InvalidOperationException("IJobEntity scheduled on a query that is not created");
            else
            {
                var state = SystemState.Current;
                var world = state?.World ?? World.DefaultGameObjectInjectionWorld
                    ?? throw new InvalidOperationException($"{typeof(T).Name} scheduled outside a system and with no default world");
                qd = state != null ? state.JobQuery(typeof(T), plan.Desc) : world._store.JobQuery(typeof(T), plan.Desc);
                if (plan.ChangeFilter.Length > 0) { qd.ChangeFilter.Clear(); qd.ChangeFilter.AddRange(plan.ChangeFilter); }
            }

            object boxed = job;
            Iterate(plan, qd, args => plan.Execute.Invoke(boxed, args));
            job = (T)boxed;
        }
    }
}
