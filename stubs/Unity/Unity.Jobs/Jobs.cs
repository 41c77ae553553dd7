// Stand-in for Unity.Jobs (job interfaces and their Schedule/Run extensions): not the engine's job system; a
// scheduled job runs at once on the calling thread, every index in order, and returns a completed JobHandle.
using System;
using Unity.Collections;
using Unity.Jobs.LowLevel.Unsafe;

namespace Unity.Jobs
{
    public interface IJob { void Execute(); }

    public interface IJobParallelFor { void Execute(int index); }

    public interface IJobFor { void Execute(int index); }

    public interface IJobParallelForBatch { void Execute(int startIndex, int count); }

    public interface IJobParallelForDefer { void Execute(int index); }

    /// <summary>After a job has run: disposes its fields marked [DeallocateOnJobCompletion], as the engine does.</summary>
    internal static class JobCompletion<T> where T : struct
    {
        static readonly System.Reflection.FieldInfo[] s_Fields = FindFields();
        static System.Reflection.FieldInfo[] FindFields()
        {
            var list = new System.Collections.Generic.List<System.Reflection.FieldInfo>();
            foreach (var f in typeof(T).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                if (f.IsDefined(typeof(DeallocateOnJobCompletionAttribute), false) && typeof(IDisposable).IsAssignableFrom(f.FieldType)) list.Add(f);
            return list.ToArray();
        }
        public static void Done(ref T job)
        {
            if (s_Fields.Length == 0) return;
            object boxed = job;
            foreach (var f in s_Fields) ((IDisposable)f.GetValue(boxed)).Dispose();
        }
    }

    public static class IJobExtensions
    {
        public static JobHandle Schedule<T>(this T jobData, JobHandle dependsOn = default) where T : struct, IJob { dependsOn.Complete(); jobData.Execute(); JobCompletion<T>.Done(ref jobData); return default; }
        public static void Run<T>(this T jobData) where T : struct, IJob { jobData.Execute(); }
    }

    public static class IJobParallelForExtensions
    {
        /// <summary>
        /// The innerloopBatchCount argument is ignored here and in every overload below that takes
        /// it; Unity uses it as the number of indices per batch when it shares the range among
        /// worker threads.
        /// </summary>
        public static JobHandle Schedule<T>(this T jobData, int arrayLength, int innerloopBatchCount, JobHandle dependsOn = default) where T : struct, IJobParallelFor
        { dependsOn.Complete(); for (int i = 0; i < arrayLength; i++) jobData.Execute(i); JobCompletion<T>.Done(ref jobData); return default; }
        public static void Run<T>(this T jobData, int arrayLength) where T : struct, IJobParallelFor { for (int i = 0; i < arrayLength; i++) jobData.Execute(i); }
    }

    public static class IJobForExtensions
    {
        public static JobHandle Schedule<T>(this T jobData, int arrayLength, JobHandle dependency) where T : struct, IJobFor
        { dependency.Complete(); for (int i = 0; i < arrayLength; i++) jobData.Execute(i); JobCompletion<T>.Done(ref jobData); return default; }
        public static JobHandle ScheduleParallel<T>(this T jobData, int arrayLength, int innerloopBatchCount, JobHandle dependency) where T : struct, IJobFor
        { dependency.Complete(); for (int i = 0; i < arrayLength; i++) jobData.Execute(i); JobCompletion<T>.Done(ref jobData); return default; }
        public static JobHandle ScheduleParallelByRef<T>(ref this T jobData, int arrayLength, int innerloopBatchCount, JobHandle dependency) where T : struct, IJobFor
        { dependency.Complete(); for (int i = 0; i < arrayLength; i++) jobData.Execute(i); JobCompletion<T>.Done(ref jobData); return default; }
        public static void Run<T>(this T jobData, int arrayLength) where T : struct, IJobFor { for (int i = 0; i < arrayLength; i++) jobData.Execute(i); }
    }

    public static class IJobParallelForBatchExtensions
    {
        static void RunAll<T>(ref T jobData, int arrayLength, int indicesPerJobCount) where T : struct, IJobParallelForBatch
        {
            if (indicesPerJobCount <= 0) indicesPerJobCount = Math.Max(1, arrayLength);
            for (int start = 0; start < arrayLength; start += indicesPerJobCount) jobData.Execute(start, Math.Min(indicesPerJobCount, arrayLength - start));
        }
        public static JobHandle Schedule<T>(this T jobData, int arrayLength, int indicesPerJobCount, JobHandle dependsOn = default) where T : struct, IJobParallelForBatch
        { dependsOn.Complete(); RunAll(ref jobData, arrayLength, indicesPerJobCount); JobCompletion<T>.Done(ref jobData); return default; }
        public static JobHandle ScheduleParallel<T>(this T jobData, int arrayLength, int indicesPerJobCount, JobHandle dependsOn) where T : struct, IJobParallelForBatch
        { dependsOn.Complete(); RunAll(ref jobData, arrayLength, indicesPerJobCount); JobCompletion<T>.Done(ref jobData); return default; }
        public static JobHandle ScheduleParallelByRef<T>(ref this T jobData, int arrayLength, int indicesPerJobCount, JobHandle dependsOn) where T : struct, IJobParallelForBatch
        { dependsOn.Complete(); RunAll(ref jobData, arrayLength, indicesPerJobCount); JobCompletion<T>.Done(ref jobData); return default; }
    }

    public static unsafe class IJobParallelForDeferExtensions
    {
        public static JobHandle Schedule<T, U>(this T jobData, NativeList<U> list, int innerloopBatchCount, JobHandle dependsOn = default) where T : struct, IJobParallelForDefer where U : unmanaged
        { dependsOn.Complete(); int n = list.Length; for (int i = 0; i < n; i++) jobData.Execute(i); JobCompletion<T>.Done(ref jobData); return default; }
        public static JobHandle Schedule<T>(this T jobData, int* forEachCount, int innerloopBatchCount, JobHandle dependsOn = default) where T : struct, IJobParallelForDefer
        { dependsOn.Complete(); int n = *forEachCount; for (int i = 0; i < n; i++) jobData.Execute(i); JobCompletion<T>.Done(ref jobData); return default; }
    }
}

namespace Unity.Jobs.LowLevel.Unsafe
{
    public static class JobsUtility
    {
        static int s_WorkerCount = Math.Max(1, Environment.ProcessorCount - 1);
        public static int JobWorkerMaximumCount => Math.Max(1, Environment.ProcessorCount - 1);
        public static int JobWorkerCount { get => s_WorkerCount; set => s_WorkerCount = Math.Max(0, Math.Min(value, JobWorkerMaximumCount)); }
    }
}
