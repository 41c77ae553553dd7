/*
 * Holds the project's level table as a ScriptableObject, each entry with a name, path, GUID and
 * enabled flag. Instance loads the LevelList asset from Resources once and caches it in a static
 * field, creating an empty instance when the asset is absent. Name lookups scan _levels in order
 * and take the first match.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using UnityEngine;

namespace Drasario.Core.Game
{
	/// <summary>
	/// A content holder for LevelList.asset bank used to fix level references
	/// </summary>
	public class LevelList : ScriptableObject
	{
		#region Public Structures

		[Serializable]
		public class Level
		{
			[SerializeField]
			private string _name = string.Empty;
			[SerializeField]
			private string _path = string.Empty;
			[SerializeField]
			private string _guid = string.Empty;
			[SerializeField]
			private bool _enabled = true;

			public string Path
			{
				get { return _path; }
				set { _path = value; }
			}

			public string Guid
			{
				get { return _guid; }
				set { _guid = value; }
			}

			public string Name
			{
				get { return _name; }
				set { _name = value; }
			}

			public bool Enabled
			{
				get { return _enabled; }
				set { _enabled = value; }
			}
		}

		#endregion Public Structures

		#region Public Properties

		/// <summary>
		/// The list itself is returned, so callers edit the asset's data directly.
		/// </summary>
		public List<Level> Levels
		{
			get { return _levels; }
		}

		public List<Level> LevelsFullAssetBundle
		{
			get { return _levelsFullAssetBundle; }
		}


		private static LevelList _instance;

		public static LevelList Instance
		{
			get
			{
				if (_instance == null)
				{
					// Without the asset, the created instance has empty lists, so every name
					// lookup misses.
					_instance = Resources.Load<LevelList>(LevelListFileName);
					if (_instance == null)
					{
						_instance = CreateInstance<LevelList>();
					}
				}
				return _instance;
			}
		}

		#endregion Public Properties

		#region Private Methods

		private bool IsAssetBundleLevel(string assetBundleName)
		{
			string[] prefixes = IAsyncResourceManager.Instance.LevelPrefixs;
			for (int i = 0; i < prefixes.Length; i++)
			{
				if (assetBundleName.StartsWith(prefixes[i]))
				{
					return true;
				}
			}
			return false;
		}

		private bool IsLevel(string path)
		{
			path = path.ToLower();
			for (int iterationIndex = 0, count = _levels.Count; iterationIndex < count; iterationIndex++)
			{
				if (_levels[iterationIndex].Path.ToLower() == path)
				{
					return true;
				}
			}
			return false;
		}

		#endregion Private Methods

		#region Public Methods

		public bool IsEnabled(string levelName)
		{
			// The query is lowercased but Name is compared as stored, so a stored name with any
			// uppercase letter never matches; a miss returns false.
			levelName = levelName.ToLower();
			for (int iterationIndex = 0, count = _levels.Count; iterationIndex < count; iterationIndex++)
			{
				Level level = _levels[iterationIndex];
				if (level.Name == levelName)
				{
					return level.Enabled;
				}
			}
			return false;
		}

		/// <summary>
		/// The first matching entry's path is returned even when it is disabled, with false as the
		/// result; on no match the lowercased name is used as the path, so "Forest" gives "forest"
		/// and false.
		/// </summary>
		public bool GetLevelPath(string levelName, out string levelPath)
		{
			levelName = levelName.ToLower();
			for (int iterationIndex = 0, count = _levels.Count; iterationIndex < count; iterationIndex++)
			{
				Level level = _levels[iterationIndex];
				if (level.Name == levelName)
				{
					levelPath = level.Path;
					return level.Enabled;
				}
			}

			levelPath = levelName;
			return false;
		}

		#endregion Public Methods

		#region Private Members

		[SerializeField]
		private List<Level> _levels = new List<Level>();
		[SerializeField]
		private List<Level> _levelsFullAssetBundle = new List<Level>();

		private static readonly string LevelListFileName = "LevelList";

		#endregion
	}
}
