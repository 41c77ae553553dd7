using UnityEngine;
using System.Collections;
using System.Collections.Generic;

using Drasario.Common;

[StaticConstructor]
public class CoroutineManager {

	#region Static region

	private static List<CoroutineEx> _coroutines;
	private static List<CoroutineEx> _coroutinesToRemove;

	static CoroutineManager() {
		_coroutines = new List<CoroutineEx>();
		_coroutinesToRemove = new List<CoroutineEx>();

		SceneUpdateManager.UpdateEvent += UpdateCoroutines;
	}

	/// <summary>
	/// The coroutine holds itself as its only child, so its own enumerator drives it; the first
	/// step runs right away, before the next frame.
	/// </summary>
	public static CoroutineEx Start(IEnumerator enumerator) {
		CoroutineEx coroutine = new CoroutineEx(enumerator);
		_coroutines.Add(coroutine);

		coroutine.AddCoroutine(coroutine);

		coroutine.Update();

		return coroutine;
	}

	/// <summary>
	/// Removal is deferred to the next update so a coroutine can stop itself while it runs; its
	/// pending waits are dropped then, so it counts as done for whatever waits on it.
	/// </summary>
	public static void Stop(CoroutineEx coroutine) {
		_coroutinesToRemove.Add(coroutine);
	}

	private static void UpdateCoroutines() {
		int toRemoveCount = _coroutinesToRemove.Count;
		for (int i = 0; i < toRemoveCount; i++) {
			_coroutines.Remove(_coroutinesToRemove[i]);
			_coroutinesToRemove[i]?.ClearCoroutines();
		}
		_coroutinesToRemove.Clear();

		for (int i = 0; i < _coroutines.Count; i++) {
			CoroutineEx coroutine = _coroutines[i];

			// Skips coroutines stopped during this pass; they are removed on the next update.
			if (_coroutinesToRemove.Contains(coroutine)) {
				continue;
			}

			bool status = coroutine.Update();
			if (status) {
				_coroutines.RemoveAt(i);
				--i;
			}

		}
	}

	#endregion

}
