// Stand-in for Unity.Jobs (JobHandle): not the engine's job system; jobs run to completion when scheduled,
// so every handle is already complete.
using Unity.Collections;

namespace Unity.Jobs
{
    public struct JobHandle : System.IEquatable<JobHandle>
    {
        internal ulong jobGroup;
        internal int version;

        public bool IsCompleted => true;
        public void Complete() { }
        public static void CompleteAll(ref JobHandle job0, ref JobHandle job1) { job0.Complete(); job1.Complete(); }
        public static void CompleteAll(ref JobHandle job0, ref JobHandle job1, ref JobHandle job2) { job0.Complete(); job1.Complete(); job2.Complete(); }
        public static void CompleteAll(NativeArray<JobHandle> jobs) { for (int i = 0; i < jobs.Length; i++) jobs[i].Complete(); }
        public static void ScheduleBatchedJobs() { }
        /// <summary>
        /// CombineDependencies returns default here instead of a new handle that finishes when all
        /// its inputs finish, as in Unity; since every handle in this stub is default, all handles
        /// compare equal.
        /// </summary>
        public static JobHandle CombineDependencies(JobHandle job0, JobHandle job1) { return default; }
        public static JobHandle CombineDependencies(JobHandle job0, JobHandle job1, JobHandle job2) { return default; }
        public static JobHandle CombineDependencies(NativeArray<JobHandle> jobs) { return default; }
        public static JobHandle CombineDependencies(NativeArray<JobHandle>.ReadOnly jobs) { return default; }
        public bool Equals(JobHandle other) { return jobGroup == other.jobGroup && version == other.version; }
        public override bool Equals(object obj) { return obj is JobHandle h && Equals(h); }
        public override int GetHashCode() { return jobGroup.GetHashCode() ^ version; }
        public static bool operator ==(JobHandle a, JobHandle b) { return a.Equals(b); }
        public static bool operator !=(JobHandle a, JobHandle b) { return !a.Equals(b); }
    }
}
