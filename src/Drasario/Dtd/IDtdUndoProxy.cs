/*
 * Exposes a DtdInstance with its owner, handler and context, plus undo and redo callbacks.
 */
using UnityEngine;
using System;


namespace Drasario.Dtd
{
	public interface IDtdUndoProxy
	{
		DtdInstance Instance { get; }
		UnityEngine.Object Owner { get; }
		UnityEngine.Object Handler { get; }
		int Context { get; }

		void OnUndo();

		void OnRedo();
	}
}
