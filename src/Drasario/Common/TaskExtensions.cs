/*
 * Lets a coroutine wait on a Task. The extension methods wrap the task in a TaskYieldInstruction,
 * which sets a flag once the task completes. Unity polls keepWaiting each frame until that flag is
 * set, then rethrows any task exception on that poll. The generic subclass also exposes the task's
 * result.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;

namespace Drasario.Common
{
    public static class TaskExtensions
	{
		public static TaskYieldInstruction AsCoroutine(this Task task)
		{
			if (task == null)
			{
				throw new NullReferenceException();
			}

			return new TaskYieldInstruction(task);
		}

		public static TaskYieldInstruction<TResult> AsCoroutine<TResult>(this Task<TResult> task)
		{
			if (task == null)
			{
				throw new NullReferenceException();
			}

			return new TaskYieldInstruction<TResult>(task);
		}
	}

	/// <summary>
	/// Custom YieldInstruction for using Task in Coroutines.  Use in
	/// coroutines just like <code>yield return new TaskYieldInstruction(task);</code>
	/// </summary>
	public class TaskYieldInstruction : CustomYieldInstruction
	{
		private bool taskComplete;

		public TaskYieldInstruction(Task task)
		{
			if (task == null)
			{
				throw new ArgumentNullException("task");
			}

			Task = task;

			if (task.IsCompleted)
			{
				taskComplete = true;
			}
			else
			{
				// The continuation runs when the task ends in any state, faulted or cancelled
				// included, so the wait always ends.
				task.ContinueWith(t => taskComplete = true);
			}
		}

		public Task Task { get; protected set; }

		public override bool keepWaiting
		{
			get
			{
				if (taskComplete)
				{
					// Rethrow exceptions
					if (Task.Exception != null)
					{
						// Task.Exception is an AggregateException that wraps the faults; a
						// cancelled task has none, so it ends the wait without throwing.
						throw Task.Exception;
					}

					return false;
				}

				return true;
			}
		}
	}

	public class TaskYieldInstruction<TResult> : TaskYieldInstruction
	{
		public TaskYieldInstruction(Task<TResult> task)
			: base(task)
		{ }

		public new Task<TResult> Task
		{
			get { return base.Task as Task<TResult>; }
			protected set { base.Task = value; }
		}

		public TResult Result
		{
			// Task.Result blocks if it is read before the wait ends, and it throws an
			// AggregateException for a faulted task.
			get { return Task.Result; }
		}
	}
}
