// Stand-in for Unity Entities (SystemBase.Entities.ForEach): not the package; the lambda is called for
// each entity that has its parameters' components (and the With* types), at once when scheduled.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Jobs;

namespace Unity.Entities
{
    public struct ForEachLambdaJobDescription
    {
        internal SystemBase _system;
        internal List<ComponentType> _all, _any, _none;
        internal EntityQueryOptions _options;
        internal Delegate _lambda;

        internal ForEachLambdaJobDescription(SystemBase system)
        {
            _system = system; _all = new List<ComponentType>(); _any = new List<ComponentType>(); _none = new List<ComponentType>();
            _options = default; _lambda = null;
        }

        ForEachLambdaJobDescription Add(List<ComponentType> l, params Type[] types) { l.AddRange(types.Select(ComponentType.ReadOnly)); return this; }

        /// <summary>
        /// The name is ignored in this stub; in Unity it names the generated job.
        /// </summary>
        public ForEachLambdaJobDescription WithName(string name) => this;
        public ForEachLambdaJobDescription WithAll<T0>() => Add(_all, typeof(T0));
        public ForEachLambdaJobDescription WithAll<T0, T1>() => Add(_all, typeof(T0), typeof(T1));
        public ForEachLambdaJobDescription WithAll<T0, T1, T2>() => Add(_all, typeof(T0), typeof(T1), typeof(T2));

        internal ForEachLambdaJobDescription With(Delegate lambda) { _lambda = lambda; return this; }

        void Execute()
        {
            var desc = new EntityQueryDesc { All = _all.ToArray(), Any = _any.ToArray(), None = _none.ToArray(), Options = _options };
            JobEntityRunner.RunDelegate(_lambda, desc, _system?.m_State);
        }

        public void Run() => Execute();
        /// <summary>
        /// This stub returns a default handle and leaves the system's Dependency as it was. In
        /// Unity, Schedule queues a job, chains it onto Dependency and returns a handle that later
        /// work can wait on.
        /// </summary>
        public JobHandle Schedule() { Execute(); return default; }
        /// <summary>
        /// This stub completes dependsOn on the spot. Unity instead makes it the new job's
        /// dependency and returns without waiting.
        /// </summary>
        public JobHandle Schedule(JobHandle dependsOn) { dependsOn.Complete(); Execute(); return default; }
        /// <summary>
        /// No worker threads are used here, so chunks are visited one after another on the calling
        /// thread. In Unity, ScheduleParallel spreads chunks across worker threads.
        /// </summary>
        public JobHandle ScheduleParallel() { Execute(); return default; }
        public JobHandle ScheduleParallel(JobHandle dependsOn) { dependsOn.Complete(); Execute(); return default; }

        public ForEachLambdaJobDescription ForEach<T0>(FE_R<T0> lambda) => With(lambda);
        public ForEachLambdaJobDescription ForEach<T0>(FE_ER<T0> lambda) => With(lambda);
        public ForEachLambdaJobDescription ForEach<T0>(FE_I<T0> lambda) => With(lambda);
        public ForEachLambdaJobDescription ForEach<T0>(FE_EI<T0> lambda) => With(lambda);
        public ForEachLambdaJobDescription ForEach<T0, T1>(FE_RR<T0, T1> lambda) => With(lambda);
        public ForEachLambdaJobDescription ForEach<T0, T1>(FE_ERR<T0, T1> lambda) => With(lambda);
        public ForEachLambdaJobDescription ForEach<T0, T1>(FE_RI<T0, T1> lambda) => With(lambda);
        public ForEachLambdaJobDescription ForEach<T0, T1>(FE_ERI<T0, T1> lambda) => With(lambda);
        public ForEachLambdaJobDescription ForEach<T0, T1>(FE_IR<T0, T1> lambda) => With(lambda);
        public ForEachLambdaJobDescription ForEach<T0, T1>(FE_EIR<T0, T1> lambda) => With(lambda);
        public ForEachLambdaJobDescription ForEach<T0, T1>(FE_II<T0, T1> lambda) => With(lambda);
        public ForEachLambdaJobDescription ForEach<T0, T1>(FE_EII<T0, T1> lambda) => With(lambda);
        public ForEachLambdaJobDescription ForEach<T0, T1, T2>(FE_RRR<T0, T1, T2> lambda) => With(lambda);
        public ForEachLambdaJobDescription ForEach<T0, T1, T2>(FE_ERRR<T0, T1, T2> lambda) => With(lambda);
        public ForEachLambdaJobDescription ForEach<T0, T1, T2>(FE_RRI<T0, T1, T2> lambda) => With(lambda);
        public ForEachLambdaJobDescription ForEach<T0, T1, T2>(FE_ERRI<T0, T1, T2> lambda) => With(lambda);
        public ForEachLambdaJobDescription ForEach<T0, T1, T2>(FE_RIR<T0, T1, T2> lambda) => With(lambda);
        public ForEachLambdaJobDescription ForEach<T0, T1, T2>(FE_ERIR<T0, T1, T2> lambda) => With(lambda);
        public ForEachLambdaJobDescription ForEach<T0, T1, T2>(FE_RII<T0, T1, T2> lambda) => With(lambda);
        public ForEachLambdaJobDescription ForEach<T0, T1, T2>(FE_ERII<T0, T1, T2> lambda) => With(lambda);
        public ForEachLambdaJobDescription ForEach<T0, T1, T2>(FE_IRR<T0, T1, T2> lambda) => With(lambda);
        public ForEachLambdaJobDescription ForEach<T0, T1, T2>(FE_EIRR<T0, T1, T2> lambda) => With(lambda);
        public ForEachLambdaJobDescription ForEach<T0, T1, T2>(FE_IRI<T0, T1, T2> lambda) => With(lambda);
        public ForEachLambdaJobDescription ForEach<T0, T1, T2>(FE_EIRI<T0, T1, T2> lambda) => With(lambda);
        public ForEachLambdaJobDescription ForEach<T0, T1, T2>(FE_IIR<T0, T1, T2> lambda) => With(lambda);
        public ForEachLambdaJobDescription ForEach<T0, T1, T2>(FE_EIIR<T0, T1, T2> lambda) => With(lambda);
        public ForEachLambdaJobDescription ForEach<T0, T1, T2>(FE_III<T0, T1, T2> lambda) => With(lambda);
        public ForEachLambdaJobDescription ForEach<T0, T1, T2>(FE_EIII<T0, T1, T2> lambda) => With(lambda);
        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3>(FE_RRRR<T0, T1, T2, T3> lambda) => With(lambda);
        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3>(FE_ERRRR<T0, T1, T2, T3> lambda) => With(lambda);
        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3>(FE_RRRI<T0, T1, T2, T3> lambda) => With(lambda);
        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3>(FE_ERRRI<T0, T1, T2, T3> lambda) => With(lambda);
        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3>(FE_RRIR<T0, T1, T2, T3> lambda) => With(lambda);
        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3>(FE_ERRIR<T0, T1, T2, T3> lambda) => With(lambda);
        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3>(FE_RRII<T0, T1, T2, T3> lambda) => With(lambda);
        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3>(FE_ERRII<T0, T1, T2, T3> lambda) => With(lambda);
        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3>(FE_RIRR<T0, T1, T2, T3> lambda) => With(lambda);
        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3>(FE_ERIRR<T0, T1, T2, T3> lambda) => With(lambda);
        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3>(FE_RIRI<T0, T1, T2, T3> lambda) => With(lambda);
        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3>(FE_ERIRI<T0, T1, T2, T3> lambda) => With(lambda);
        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3>(FE_RIIR<T0, T1, T2, T3> lambda) => With(lambda);
        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3>(FE_ERIIR<T0, T1, T2, T3> lambda) => With(lambda);
        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3>(FE_RIII<T0, T1, T2, T3> lambda) => With(lambda);
        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3>(FE_ERIII<T0, T1, T2, T3> lambda) => With(lambda);
        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3>(FE_IRRR<T0, T1, T2, T3> lambda) => With(lambda);
        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3>(FE_EIRRR<T0, T1, T2, T3> lambda) => With(lambda);
        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3>(FE_IRRI<T0, T1, T2, T3> lambda) => With(lambda);
        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3>(FE_EIRRI<T0, T1, T2, T3> lambda) => With(lambda);
        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3>(FE_IRIR<T0, T1, T2, T3> lambda) => With(lambda);
        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3>(FE_EIRIR<T0, T1, T2, T3> lambda) => With(lambda);
        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3>(FE_IRII<T0, T1, T2, T3> lambda) => With(lambda);
        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3>(FE_EIRII<T0, T1, T2, T3> lambda) => With(lambda);
        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3>(FE_IIRR<T0, T1, T2, T3> lambda) => With(lambda);
        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3>(FE_EIIRR<T0, T1, T2, T3> lambda) => With(lambda);
        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3>(FE_IIRI<T0, T1, T2, T3> lambda) => With(lambda);
        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3>(FE_EIIRI<T0, T1, T2, T3> lambda) => With(lambda);
        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3>(FE_IIIR<T0, T1, T2, T3> lambda) => With(lambda);
        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3>(FE_EIIIR<T0, T1, T2, T3> lambda) => With(lambda);
        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3>(FE_IIII<T0, T1, T2, T3> lambda) => With(lambda);
        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3>(FE_EIIII<T0, T1, T2, T3> lambda) => With(lambda);
    }

    public delegate void FE_R<T0>(ref T0 c0);
    public delegate void FE_ER<T0>(Entity entity, ref T0 c0);
    public delegate void FE_I<T0>(in T0 c0);
    public delegate void FE_EI<T0>(Entity entity, in T0 c0);
    public delegate void FE_RR<T0, T1>(ref T0 c0, ref T1 c1);
    public delegate void FE_ERR<T0, T1>(Entity entity, ref T0 c0, ref T1 c1);
    public delegate void FE_RI<T0, T1>(ref T0 c0, in T1 c1);
    public delegate void FE_ERI<T0, T1>(Entity entity, ref T0 c0, in T1 c1);
    public delegate void FE_IR<T0, T1>(in T0 c0, ref T1 c1);
    public delegate void FE_EIR<T0, T1>(Entity entity, in T0 c0, ref T1 c1);
    public delegate void FE_II<T0, T1>(in T0 c0, in T1 c1);
    public delegate void FE_EII<T0, T1>(Entity entity, in T0 c0, in T1 c1);
    public delegate void FE_RRR<T0, T1, T2>(ref T0 c0, ref T1 c1, ref T2 c2);
    public delegate void FE_ERRR<T0, T1, T2>(Entity entity, ref T0 c0, ref T1 c1, ref T2 c2);
    public delegate void FE_RRI<T0, T1, T2>(ref T0 c0, ref T1 c1, in T2 c2);
    public delegate void FE_ERRI<T0, T1, T2>(Entity entity, ref T0 c0, ref T1 c1, in T2 c2);
    public delegate void FE_RIR<T0, T1, T2>(ref T0 c0, in T1 c1, ref T2 c2);
    public delegate void FE_ERIR<T0, T1, T2>(Entity entity, ref T0 c0, in T1 c1, ref T2 c2);
    public delegate void FE_RII<T0, T1, T2>(ref T0 c0, in T1 c1, in T2 c2);
    public delegate void FE_ERII<T0, T1, T2>(Entity entity, ref T0 c0, in T1 c1, in T2 c2);
    public delegate void FE_IRR<T0, T1, T2>(in T0 c0, ref T1 c1, ref T2 c2);
    public delegate void FE_EIRR<T0, T1, T2>(Entity entity, in T0 c0, ref T1 c1, ref T2 c2);
    public delegate void FE_IRI<T0, T1, T2>(in T0 c0, ref T1 c1, in T2 c2);
    public delegate void FE_EIRI<T0, T1, T2>(Entity entity, in T0 c0, ref T1 c1, in T2 c2);
    public delegate void FE_IIR<T0, T1, T2>(in T0 c0, in T1 c1, ref T2 c2);
    public delegate void FE_EIIR<T0, T1, T2>(Entity entity, in T0 c0, in T1 c1, ref T2 c2);
    public delegate void FE_III<T0, T1, T2>(in T0 c0, in T1 c1, in T2 c2);
    public delegate void FE_EIII<T0, T1, T2>(Entity entity, in T0 c0, in T1 c1, in T2 c2);
    public delegate void FE_RRRR<T0, T1, T2, T3>(ref T0 c0, ref T1 c1, ref T2 c2, ref T3 c3);
    public delegate void FE_ERRRR<T0, T1, T2, T3>(Entity entity, ref T0 c0, ref T1 c1, ref T2 c2, ref T3 c3);
    public delegate void FE_RRRI<T0, T1, T2, T3>(ref T0 c0, ref T1 c1, ref T2 c2, in T3 c3);
    public delegate void FE_ERRRI<T0, T1, T2, T3>(Entity entity, ref T0 c0, ref T1 c1, ref T2 c2, in T3 c3);
    public delegate void FE_RRIR<T0, T1, T2, T3>(ref T0 c0, ref T1 c1, in T2 c2, ref T3 c3);
    public delegate void FE_ERRIR<T0, T1, T2, T3>(Entity entity, ref T0 c0, ref T1 c1, in T2 c2, ref T3 c3);
    public delegate void FE_RRII<T0, T1, T2, T3>(ref T0 c0, ref T1 c1, in T2 c2, in T3 c3);
    public delegate void FE_ERRII<T0, T1, T2, T3>(Entity entity, ref T0 c0, ref T1 c1, in T2 c2, in T3 c3);
    public delegate void FE_RIRR<T0, T1, T2, T3>(ref T0 c0, in T1 c1, ref T2 c2, ref T3 c3);
    public delegate void FE_ERIRR<T0, T1, T2, T3>(Entity entity, ref T0 c0, in T1 c1, ref T2 c2, ref T3 c3);
    public delegate void FE_RIRI<T0, T1, T2, T3>(ref T0 c0, in T1 c1, ref T2 c2, in T3 c3);
    public delegate void FE_ERIRI<T0, T1, T2, T3>(Entity entity, ref T0 c0, in T1 c1, ref T2 c2, in T3 c3);
    public delegate void FE_RIIR<T0, T1, T2, T3>(ref T0 c0, in T1 c1, in T2 c2, ref T3 c3);
    public delegate void FE_ERIIR<T0, T1, T2, T3>(Entity entity, ref T0 c0, in T1 c1, in T2 c2, ref T3 c3);
    public delegate void FE_RIII<T0, T1, T2, T3>(ref T0 c0, in T1 c1, in T2 c2, in T3 c3);
    public delegate void FE_ERIII<T0, T1, T2, T3>(Entity entity, ref T0 c0, in T1 c1, in T2 c2, in T3 c3);
    public delegate void FE_IRRR<T0, T1, T2, T3>(in T0 c0, ref T1 c1, ref T2 c2, ref T3 c3);
    public delegate void FE_EIRRR<T0, T1, T2, T3>(Entity entity, in T0 c0, ref T1 c1, ref T2 c2, ref T3 c3);
    public delegate void FE_IRRI<T0, T1, T2, T3>(in T0 c0, ref T1 c1, ref T2 c2, in T3 c3);
    public delegate void FE_EIRRI<T0, T1, T2, T3>(Entity entity, in T0 c0, ref T1 c1, ref T2 c2, in T3 c3);
    public delegate void FE_IRIR<T0, T1, T2, T3>(in T0 c0, ref T1 c1, in T2 c2, ref T3 c3);
    public delegate void FE_EIRIR<T0, T1, T2, T3>(Entity entity, in T0 c0, ref T1 c1, in T2 c2, ref T3 c3);
    public delegate void FE_IRII<T0, T1, T2, T3>(in T0 c0, ref T1 c1, in T2 c2, in T3 c3);
    public delegate void FE_EIRII<T0, T1, T2, T3>(Entity entity, in T0 c0, ref T1 c1, in T2 c2, in T3 c3);
    public delegate void FE_IIRR<T0, T1, T2, T3>(in T0 c0, in T1 c1, ref T2 c2, ref T3 c3);
    public delegate void FE_EIIRR<T0, T1, T2, T3>(Entity entity, in T0 c0, in T1 c1, ref T2 c2, ref T3 c3);
    public delegate void FE_IIRI<T0, T1, T2, T3>(in T0 c0, in T1 c1, ref T2 c2, in T3 c3);
    public delegate void FE_EIIRI<T0, T1, T2, T3>(Entity entity, in T0 c0, in T1 c1, ref T2 c2, in T3 c3);
    public delegate void FE_IIIR<T0, T1, T2, T3>(in T0 c0, in T1 c1, in T2 c2, ref T3 c3);
    public delegate void FE_EIIIR<T0, T1, T2, T3>(Entity entity, in T0 c0, in T1 c1, in T2 c2, ref T3 c3);
    public delegate void FE_IIII<T0, T1, T2, T3>(in T0 c0, in T1 c1, in T2 c2, in T3 c3);
    public delegate void FE_EIIII<T0, T1, T2, T3>(Entity entity, in T0 c0, in T1 c1, in T2 c2, in T3 c3);
}
