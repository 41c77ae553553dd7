/*
 * Runs an iterator-based coroutine by keeping a list of pending waits, innermost first, ahead of
 * the root entry that holds the iterator. Update checks entries from the front, removes each
 * finished one and stops at the first unfinished one. An iterator entry is resumed in place and
 * inserts whatever it yields at the front. CoroutineManager calls Update on each scene update and
 * drops the coroutine once the list empties.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

using Drasario.Common;

public class CoroutineEx {

	private List<CoroutineEx> _coroutines = new List<CoroutineEx>();

	private object _data;
	private int _frame;
	private float _time;

	public CoroutineEx(object data) {
		_data = data;
		// The creation time and frame are the starting points for float and int waits.
		_time = Time.realtimeSinceStartup;
		_frame = Time.frameCount;
	}

	public bool IsDone {
		get { return _coroutines.Count == 0; }
	}

	public bool Update() {
		for (int i = 0; i < _coroutines.Count; i++) {
			CoroutineEx coroutine = _coroutines[i];
			bool status = Update(coroutine);
			if (!status) {
				break;
			}

			_coroutines.RemoveAt(i);
			// The index steps back so that the entry shifted into slot i is checked next.
			--i;
		}

		return _coroutines.Count == 0;
	}

	public void AddCoroutine(CoroutineEx coroutine) {
		_coroutines.Add(coroutine);
	}

	public void ClearCoroutines() {
		_coroutines.Clear();
	}

	public override string ToString() {
		if (this._data == null) return base.ToString();
		return this._data.ToString();
	}

	private bool Update(CoroutineEx coroutine) {
		if (coroutine == null) {
			return true;
		}

		object data = coroutine._data;
		if (data == null) {
			return true;
		}

		if (data is IEnumerator) {
			return UpdateEnumerator((IEnumerator)data);
		}

		if (data is int) {
			// An int waits for frames: a 2 yielded in frame 100 is done once Time.frameCount
			// reaches 102.
			return (Time.frameCount - coroutine._frame) >= ((int)data);
		}

		if (data is float) {
			// A float waits for real-time seconds since startup, so Time.timeScale does not affect
			// it.
			return (Time.realtimeSinceStartup - coroutine._time) >= ((float)data);
		}

		if (data is IAsyncOperation) {
			return ((IAsyncOperation)data).IsDone;
		}

		if (data is AsyncOperation) {
			return ((AsyncOperation)data).isDone;
		}

		if (data is CoroutineEx) {
			return ((CoroutineEx)data).IsDone;
		}

		if (data is Coroutine) {
			IDrasarioLogger.LogError<ILoggerTag>("Unity coroutines not supported, use CoroutineEx", null);
		}
		else {
			IDrasarioLogger.LogWarning<ILoggerTag>("Unknown yield operation : " + data, null);
		}

		// Unsupported items are logged and count as done, so the coroutine keeps going.
		return true;
	}

	private bool UpdateEnumerator(IEnumerator enumerator) {
		while (enumerator.MoveNext()) {
			object current = enumerator.Current;
			// Operation - wait for it
			IAsyncOperation operation = current as IAsyncOperation;
			if (operation != null) {
				if (!operation.IsRunning) {
					// An operation that is not yet running is started by AsyncOperationManager,
					// and the value it returns is waited on instead.
					current = AsyncOperationManager.Instance.ExecuteOperationCoroutine(operation);
				}
			}

			IEnumerator subEnumerator = current as IEnumerator;
			if (subEnumerator != null) {
				// A nested iterator gets its own entry and runs at once; its waits go in front of
				// it, so it resumes before the outer iterator.
				_coroutines.Insert(0, new CoroutineEx(subEnumerator));
				bool status = UpdateEnumerator(subEnumerator);
				if (!status) {
					return false;
				}
			}
			else if (current != null) {
				_coroutines.Insert(0, new CoroutineEx(current));
				return false;
			}
			else {
				// Yielding null queues a null entry, which the next Update counts as finished,
				// giving a one-update pause.
				_coroutines.Insert(0, null);
				return false;
			}
		}

		return true;
	}

}
