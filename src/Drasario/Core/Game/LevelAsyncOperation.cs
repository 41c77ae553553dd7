/*
 * Level load and unload operations built on the shared async operation type. The base stores the
 * level name and asynchronous flag and reports progress from a Unity AsyncOperation set later
 * through _SetAsyncOperation; each subclass gets its coroutine from LevelManager in its
 * constructor, passing itself in.
 */
using System;
using Drasario.Common;
using UnityEngine;

namespace Drasario.Core.Game
{
	public abstract class ILevelAsyncOperation : IAsyncOperation
	{
		#region Public Properties

		public string Level { get { return _level; } }
		public bool IsAsynchronous { get { return _isAsynchronous; } }

		public override bool HasProgress
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// Done operations report 1; before an AsyncOperation is set, 0; otherwise its progress
		/// capped at 1, so 0.9 stays 0.9 and 1.2 would read 1.
		/// </summary>
		public override float Progress
		{
			get
			{
				float progress = 0.0f;
				if (IsDone)
				{
					return 1.0f;
				}
				if (_asyncOperation != null)
				{
					progress = _asyncOperation.progress;
				}

				return Mathf.Min(progress, 1.0f);
			}
		}

		#endregion Public Properties

		#region Public Members

		// Useful only in debugging
		public TimeSpan _waitLength = TimeSpan.FromSeconds(1);

		#endregion Public Members

		#region Public constructors
		internal ILevelAsyncOperation(string level, AsyncOperationEvent doneEvent, bool isAsynchronous)
		{
			_level = level;
			_isAsynchronous = isAsynchronous;
			// The caller's done handler joins Done here, before the subclass creates its
			// coroutine.
			Done += doneEvent;
			ShowProgression = true;
		}
		#endregion Public constructors

		#region Private Members
		private string _level;
		private AsyncOperation _asyncOperation;
		private bool _isAsynchronous;
		#endregion Private Members

		#region Internal Functions
		internal void _SetAsyncOperation(AsyncOperation asyncOperation)
		{
			_asyncOperation = asyncOperation;
		}
		#endregion Internal Functions
	}

	public class LoadLevelOperation : ILevelAsyncOperation
	{
		#region Public Constructors

		internal LoadLevelOperation(string level, AsyncOperationEvent doneEvent = null, bool isAsynchronous = true)
			: base(level, doneEvent, isAsynchronous)
		{
			// Progression display is turned off after the base turned it on, so load operations
			// hide it.
			Enumerator = LevelManager.Instance.LoadLevelCoroutine(this);
			ShowProgression = false;
		}

		#endregion
	}

	public class UnloadLevelOperation : ILevelAsyncOperation
	{
		#region Public Properties

		public override string FormatName { get { return ""; } }

		#endregion Public Properties

		#region Public Constructors

		internal UnloadLevelOperation(string level, AsyncOperationEvent doneEvent = null, 
			bool isAsynchronous = true) : base(level, doneEvent, isAsynchronous)
		{
			Enumerator = LevelManager.Instance.UnloadLevelCoroutine(this);
		}

		#endregion
	}
}
