/*
 * Forwards Replace and Restore to each replacer in the serialized list, in list order and skipping
 * null entries; each replacer decides for itself whether it needs to act.
 */
using System.Collections.Generic;
using Drasario.Core;
using UnityEngine;
using UnityEngine.Scripting;

namespace Drasario.AK.UI
{
	public sealed class GroupReplacer : MonoBehaviour
	{
		[SerializeField]
		private List<IReplacer> _replacersList = new List<IReplacer>();

		/// <summary>
		/// Preserve keeps this method through managed code stripping even without direct callers.
		/// </summary>
		[Preserve]
		public void Replace()
		{
			var count = _replacersList.Count;
			for (var i = 0; i < count; i++)
				_replacersList[i]?.ReplaceIfNeeded();
		}

		[Preserve]
		public void Restore()
		{
			var count = _replacersList.Count;
			for (var i = 0; i < count; i++)
				_replacersList[i]?.RestoreIfNeeded();
		}
	}
}
