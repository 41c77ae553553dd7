/*
 * Tracks one level by name with a load status, optional root object and async resource reference;
 * status changes are reported to the level manager.
 */
using System;
using Drasario.Common;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Drasario.Core.Game
{
	public class Level : IDeletable
	{
		#region Public Properties

		public string Name { get { return _name; } }
		public GameObject RootGameObject { get { return _rootGameObject; } }
		public LevelStatus Status { get { return _status; } }

		public IAsyncRef AsyncRef { get { return _asyncRef; } set { _asyncRef = value; } } 

		#endregion Public Properties

		#region Constructors

		public Level(string name)
		{
			_status = LevelStatus.NotLoaded;
			_name = name;
		}

		#endregion Constructors

		#region Public API

		/// <summary>
		/// Releases the async reference through Unref before clearing it; the status is left as it
		/// was.
		/// </summary>
		public void Delete()
		{
			_name = null;
			_rootGameObject = null;

			if (_asyncRef != null)
			{
				_asyncRef.Unref();
				_asyncRef = null;
			}
		}

		#endregion Public API

		#region Private Members

		private string _name;
		private LevelStatus _status;
		private GameObject _rootGameObject;
		private IAsyncRef _asyncRef;

		#endregion Private Members

		#region Internal Functions
		/// <summary>
		/// Reports only real changes: setting the current status again does not notify
		/// LevelManager.
		/// </summary>
		internal void _SetStatus(LevelStatus status)
		{
			if (_status != status)
			{
				_status = status;
				LevelManager.Instance._LevelStatusChanged(this);
			}
		}

		internal void _SetRootGameObject(GameObject rootGameObject)
		{
			_rootGameObject = rootGameObject;
		}

		#endregion Internal Functions
	}
}
