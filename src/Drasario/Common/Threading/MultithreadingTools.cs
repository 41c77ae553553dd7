/*
 * Threading helpers for a Unity game: a reusable async barrier that participants await phase by
 * phase, a dispatcher that runs queued work on Unity's player-loop update, a main-thread check,
 * and task runners that log failures. The dispatcher, MainThreadHelper and TaskHelper all set
 * themselves up before the splash screen through RuntimeInitializeOnLoadMethod, so IsMainThread
 * and the thread checks built on it only work after that point. Work enqueued on the dispatcher
 * from any thread runs during the next update on the main thread.
 */
using System;
using System.Collections.Concurrent;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.LowLevel;

namespace Drasario.Common.Threading
{
    /// <summary>
    /// Each participant calls SignalAndWait once per phase and awaits the returned task, which the
    /// last arrival completes with true before a new phase begins. TryCancel ends the current phase
    /// with false instead.
    /// </summary>
    public class AsyncBarrier
    {
        private int _participantsCount;
        private int _currentPhase;

        public int ParticipantCount
        {
            get { return _participantsCount; }
        }

        public int ParticipantsRemaining
        {
            get { return _remainingParticipants; }
        }

        public int CurrentPhase
        {
            get { return _currentPhase; }
        }


        /// <summary>
        /// Replaced by the constructor, which rejects counts below 1.
        /// </summary>
        private int _remainingParticipants = int.MaxValue;

        private TaskCompletionSource<bool> _barrierCompletionSource = new TaskCompletionSource<bool>();

        private object _lock = new object();

        public AsyncBarrier(int participantsCount)
        {
            if(participantsCount <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(participantsCount));
            }

            _remainingParticipants = _participantsCount = participantsCount ;
            _currentPhase = 0;
        }

        public Task SignalAndWait()
        {
            TaskCompletionSource<bool> currentTaskCompletionSource = _barrierCompletionSource;

            Monitor.Enter(_lock);

            // If the phase has already completed, a cancelled phase (result false) is handed back
            // so the caller simply sees it finished; a successful phase means a surplus signal,
            // and the call throws.
            if(currentTaskCompletionSource.Task.IsCompleted)
            {
                if(currentTaskCompletionSource.Task.Result == true) //Also checks if wasn't cancelled
                {
                    Monitor.Exit(_lock);
                    throw new InvalidOperationException($"SignalAndWait is being called even if the ongoing phase's CompletionSource has successfully completed. Check the participants or the barrier code.");
                }

                Monitor.Exit(_lock);
                return currentTaskCompletionSource.Task;
            }

            try
            {
                // The last arrival resets the count and installs a new source before completing
                // the old one, so continuations that SetResult runs synchronously and that signal
                // again join the next phase. For example, with 3 participants the third call takes
                // the count from 1 to 0 and releases all three.
                if(Interlocked.Decrement(ref _remainingParticipants) == 0)
                {
                    _remainingParticipants = _participantsCount;
                    _barrierCompletionSource = new TaskCompletionSource<bool>();
                    currentTaskCompletionSource.SetResult(true);
                    ++_currentPhase;
                }
            }
            finally
            {
                Monitor.Exit(_lock);
            }

            return currentTaskCompletionSource.Task;
        }

        /// <summary>
        /// Raises both the total and the count still awaited in this phase, so the newcomer must
        /// also signal before the phase completes.
        /// </summary>
        public void AddParticipant()
        {
            Monitor.Enter(_lock);

            Interlocked.Increment(ref _remainingParticipants);
            Interlocked.Increment(ref _participantsCount);

            Monitor.Exit(_lock);
        }

        public void AddParticipants(int additionnalParticipants)
        {
            Monitor.Enter(_lock);

            Interlocked.Add(ref _remainingParticipants, additionnalParticipants);
            Interlocked.Add(ref _participantsCount, additionnalParticipants);
            
            Monitor.Exit(_lock);
        }

        /// <summary>
        /// Completes the current phase with false without replacing the source or advancing
        /// CurrentPhase, so later SignalAndWait calls keep getting that finished task. Returns
        /// false if the phase had already completed.
        /// </summary>
        public bool TryCancel()
        {
            return _barrierCompletionSource.TrySetResult(false);
        }
    }

    [ExecuteInEditMode]
    public static class MainThreadDispatcher
    {
        // INITIALIZATION

        [RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.BeforeSplashScreen)]
        private static void ConnectToPlayerLoopUpdate()
        {
            // Removing first keeps Update from being hooked twice if initialization runs again.
            PlayerLoopHelper.RemoveMethodFromPlayerLoopUpdate(Update);
            PlayerLoopHelper.AddMethodToPlayerLoopUpdate(Update);

            Application.quitting += OnApplicationQuit;
        }

        private static void OnApplicationQuit()
        {
            Application.quitting -= OnApplicationQuit;
            PlayerLoopHelper.RemoveMethodFromPlayerLoopUpdate(Update);
        }

        private static void Update() 
        {
            Dequeue();
        }

        // PUBLIC API

        public static void Enqueue(Func<Task> task)
        {
            // The function is invoked on the main thread, but the task it returns is dropped
            // without being awaited.
            _pendingTasks.Enqueue(task);
        }

        public static void Enqueue(Action action)
        {
            _pendingActions.Enqueue(action);
        }

        // PRIVATE

        private static void Dequeue()
        {
            // All actions run before any task function, and work enqueued while draining runs in
            // the same pass. An exception stops the drain and leaves the rest for a later update.
            while(!_pendingActions.IsEmpty)
            {
                if (!_pendingActions.TryDequeue(out var action))
                    break;

                action();
            }

            while(!_pendingTasks.IsEmpty)
            {
                if (!_pendingTasks.TryDequeue(out var task))
                    break;

                task();
            }
        }

        private static readonly ConcurrentQueue<Action> _pendingActions = new ConcurrentQueue<Action>();
        private static readonly ConcurrentQueue<Func<Task>> _pendingTasks = new ConcurrentQueue<Func<Task>>();
    }
    
    public static class MainThreadHelper
    {
        /// <summary>
        /// Null until SetInitialMainThread runs, so before then IsMainThread returns false on every
        /// thread.
        /// </summary>
        private static Thread MAIN_THREAD;

        // INITIALIZATION

        [RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.BeforeSplashScreen)]
        private static void SetInitialMainThread()
        {
            MAIN_THREAD = Thread.CurrentThread;
        }

        // PUBLIC API`

        public static bool IsMainThread()
        {
            return Thread.CurrentThread == MAIN_THREAD;
        }
    }

    public static class TaskHelper
    {
        // INITIALIZATION

        [RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.BeforeSplashScreen)]
        private static void RegisterToUnobservedTaskExceptionEvent()
        {
            // Unsubscribing first avoids a double subscription if initialization runs again.
            TaskScheduler.UnobservedTaskException -= OnUnobservedTaskException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        }

        // PUBLIC API

        public static async Task CheckMainThreadAndExecute(Task task)
        {
            // Off the main thread, the task is not awaited here and the caller gets a
            // TaskCanceledException.
            if(!MainThreadHelper.IsMainThread())
            {
                IDrasarioLogger.LogError<CommonRuntimeTags>($"Task {task.Id} can not be started on main thread as caller isn't on main thread");
                throw new TaskCanceledException();
            }

            await InternalExecute(task);
        }

        public static async Task CheckMainThreadAndExecute(Func<Task> task)
        {
            // The function is invoked only after this check, so off the main thread it never runs;
            // the Task overload then checks again.
            if(!MainThreadHelper.IsMainThread())
            {
                IDrasarioLogger.LogError<CommonRuntimeTags>($"Task can not be started on main thread as caller isn't on main thread");
                throw new TaskCanceledException();
            }

            await CheckMainThreadAndExecute(task.Invoke());
        }

        public static async Task ExecuteOnAnyThread(Task task)
        {
            // No thread check here; this only adds InternalExecute's logging.
            await InternalExecute(task);
        }

        public static async Task ExecuteOnAnyThread(Func<Task> task)
        {
            await InternalExecute(task.Invoke());
        }
        
        public static async Task WarningWhile<t_logTag>(Func<bool> whileCondition, string warningMessage, float timeout) where t_logTag : ILoggerTag
        {
            // Polls whileCondition once per yield and logs warningMessage each time another
            // timeout period passes while the condition stays true; with timeout 5, it warns at
            // about 5, 10 and 15 seconds. It stops only when the condition turns false or the play
            // state differs from what it was at the start.
            bool isEditorPlayingOnTaskStart = Application.isPlaying;

            if(MainThreadHelper.IsMainThread())
            {
                float timer = 0f;
                
                while(whileCondition.Invoke())
                {
                    if(isEditorPlayingOnTaskStart != Application.isPlaying)
                    {
                        IDrasarioLogger.Log<t_logTag>($"Application playing state changed: stop waiting (wait reason = {warningMessage})");
                        break;
                    }

                    // Waits on the main thread count unscaled frame time; other threads use
                    // wall-clock time below.
                    timer += Time.unscaledDeltaTime;

                    if (timer >= timeout)
                    {
                        timer = 0f;
                        IDrasarioLogger.LogWarning<t_logTag>(warningMessage);
                    }

                    await Task.Yield();
                }
            }
            else 
            {
                DateTime startTime = DateTime.Now;

                while (whileCondition.Invoke())
                {
                    if(isEditorPlayingOnTaskStart != Application.isPlaying)
                    {
                        IDrasarioLogger.Log<t_logTag>($"Application playing state changed: stop waiting (wait reason = {warningMessage})");
                        break;
                    }

                    if ((DateTime.Now - startTime).TotalSeconds >= timeout)
                    {
                        startTime = DateTime.Now;
                        IDrasarioLogger.LogWarning<t_logTag>(warningMessage);
                    }

                    await Task.Yield();
                }
            }
         }

        public static void LogAggregateExceptionError(AggregateException aggregateException)
        {
            // One static builder is reused across calls and emptied before each message.
            if(_stringBuilder == null)
            {
                _stringBuilder = new StringBuilder();
            }
            else
            {
                _stringBuilder.Length = 0;
            }

            // The entry holds the aggregate's message and stack trace, followed by each inner
            // exception numbered from 0.
            _stringBuilder.Append($"An aggregate exception occurred: {aggregateException.Message}\n{aggregateException.StackTrace}");

            if (aggregateException.InnerExceptions != null)
            {
                int innerExceptionCount = aggregateException.InnerExceptions.Count;

                for (int innerExceptionIndex = 0; innerExceptionIndex < innerExceptionCount; innerExceptionIndex++)
                {
                    Exception innerException = aggregateException.InnerExceptions[innerExceptionIndex];
                    _stringBuilder.Append($"\n\n- Inner exception {innerExceptionIndex}: {innerException.Message}\n{innerException.StackTrace}");
                }
            }

            IDrasarioLogger.LogError<CommonRuntimeTags>(_stringBuilder.ToString());
        }

        // PRIVATE

        private static void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs exceptionEventArgs)
        {
            // Null event args also reach the else branch through the null-conditional.
            if(exceptionEventArgs?.Exception is AggregateException aggregateException)
            {
                LogAggregateExceptionError(aggregateException);
            }
            else
            {
                IDrasarioLogger.LogError<CommonRuntimeTags>($"A null unobserved task exception occurred.");
            }
        }

        private static async Task InternalExecute(Task task)
        {
            // Awaiting rethrows the task's first inner exception, so failures are usually logged
            // by the general branch below and then rethrown to the caller.
            try
            {
                await task;

                if (task.Exception != null)
                {
                    LogAggregateExceptionError(task.Exception);
                }
            }
            catch(TaskCanceledException)
            {
                // Only cancellation of this task itself is swallowed; a TaskCanceledException from
                // a task that faulted is rethrown without logging.
                if(task.IsCompleted && task.IsCanceled)
                {
                    return;
                }

                throw;
            }
            catch (AggregateException aggregateException)
            {
                LogAggregateExceptionError(aggregateException);
                throw;
            }
            catch (Exception exception)
            {
                IDrasarioLogger.LogError<CommonRuntimeTags>($"An exception occurred: {exception.Message}\n{exception.StackTrace}");
                throw;
            }
        }

        private static StringBuilder _stringBuilder;
    }
}
