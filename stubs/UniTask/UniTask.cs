// Stand-in for the UniTask plug-in (Cysharp.Threading.Tasks): not the library; no part file calls a UniTask
// member (they only import the namespace), so this is a small awaitable over System.Threading.Tasks (no async
// UniTask method builder). Its continuations run on the SynchronizationContext current where the await happens, which on the main thread is
// the engine stand-in's frame-loop context.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Cysharp.Threading.Tasks
{
    public readonly struct UniTask
    {
        private readonly Task _task;
        public UniTask(Task task) { _task = task; }

        public static UniTask CompletedTask => new UniTask(Task.CompletedTask);

        public Task AsTask() => _task ?? Task.CompletedTask;
        public TaskAwaiter GetAwaiter() => AsTask().GetAwaiter();

        public static UniTask<T> FromResult<T>(T value) => new UniTask<T>(Task.FromResult(value));

        public static UniTask Delay(int millisecondsDelay, CancellationToken cancellationToken = default)
            => new UniTask(Task.Delay(millisecondsDelay, cancellationToken));

        public static UniTask Delay(TimeSpan delay, CancellationToken cancellationToken = default)
            => new UniTask(Task.Delay(delay, cancellationToken));

        /// <summary>Resumes at the next turn of the current context (the next frame on the main thread).</summary>
        public static UniTask Yield() => new UniTask(YieldOnce());

        public static UniTask NextFrame() => Yield();

        public static UniTask WaitUntil(Func<bool> predicate, CancellationToken cancellationToken = default)
            => new UniTask(WaitUntilCore(predicate, cancellationToken));

        public static UniTask WhenAll(params UniTask[] tasks) => new UniTask(Task.WhenAll(tasks.Select(t => t.AsTask())));

        public static UniTask WhenAll(IEnumerable<UniTask> tasks) => new UniTask(Task.WhenAll(tasks.Select(t => t.AsTask())));

        public static UniTask<int> WhenAny(params UniTask[] tasks)
        {
            Task[] all = tasks.Select(t => t.AsTask()).ToArray();
            return new UniTask<int>(Task.WhenAny(all).ContinueWith(t => Array.IndexOf(all, t.Result), TaskContinuationOptions.ExecuteSynchronously));
        }

        private static async Task YieldOnce() { await Task.Yield(); }

        private static async Task WaitUntilCore(Func<bool> predicate, CancellationToken cancellationToken)
        {
            while (!predicate())
            {
                cancellationToken.ThrowIfCancellationRequested();
                await Task.Yield();
            }
        }

        public static implicit operator UniTask(Task task) => new UniTask(task);
    }

    public readonly struct UniTask<T>
    {
        private readonly Task<T> _task;
        public UniTask(Task<T> task) { _task = task; }

        public Task<T> AsTask() => _task ?? Task.FromResult(default(T));
        public TaskAwaiter<T> GetAwaiter() => AsTask().GetAwaiter();

        public static implicit operator UniTask<T>(Task<T> task) => new UniTask<T>(task);
        public static implicit operator UniTask(UniTask<T> task) => new UniTask(task.AsTask());
    }

    /// <summary>The result of a fire-and-forget async method.</summary>
    public readonly struct UniTaskVoid
    {
        public void Forget() { }
    }

    public class UniTaskCompletionSource : TaskCompletionSource<bool>
    {
        public new UniTask Task => new UniTask(base.Task);
        public bool TrySetResult() => TrySetResult(true);
    }

    public class UniTaskCompletionSource<T> : TaskCompletionSource<T>
    {
        public new UniTask<T> Task => new UniTask<T>(base.Task);
    }

    public static class UniTaskExtensions
    {
        /// <summary>Runs the task without awaiting it; a fault is reported to the unobserved-exception log.</summary>
        public static void Forget(this UniTask task)
        {
            task.AsTask().ContinueWith(t => Console.Error.WriteLine(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
        }

        public static void Forget<T>(this UniTask<T> task) => Forget((UniTask)task);

        public static UniTask AsUniTask(this Task task) => new UniTask(task);
        public static UniTask<T> AsUniTask<T>(this Task<T> task) => new UniTask<T>(task);
    }
}
