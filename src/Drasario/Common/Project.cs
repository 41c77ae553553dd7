/*
 * Loads project settings from a JSON text asset in a Resources folder into one private Data
 * instance, using Resources.Load and JsonUtility. The static constructor loads once, before any
 * static member is first used. Every static getter calls TryLoadData, which loads again only while
 * _data is still null. If the asset is missing or parsing yields null, an error is logged and
 * _data stays null, so the getter's next line throws a NullReferenceException.
 */
using System;
using System.IO;
using UnityEngine;

namespace Drasario.Common
{
	public static class Project
	{
		[System.Serializable]
		private class Data
		{
			private const int CURRENT_VERSION = 4;

			/// <summary>
			/// JsonUtility only overwrites fields present in the JSON, so a file holding "{}"
			/// leaves every field at the defaults written here, such as "NewProject".
			/// </summary>
			[SerializeField]
			private int _version = 1;
			
			[SerializeField]
			private string _projectName = "NewProject";

			[SerializeField]
			private string _projectRuntimeFolder = "NewProject/Runtime";
			
			[SerializeField]
			private string _rootManagerScenePath = "NewProject/Runtime/Scenes/RootManagerScene";

			[SerializeField]
			private bool _needsRootManagerScene = true;

			[SerializeField]
			private string _projectVersion = "0.0.0";

			[SerializeField]
			private string _buildNumber = "0";

			public string ProjectName
			{
				get{ return _projectName; }
				set{ _projectName = value; }
			}

			public string ProjectRuntimeFolder
			{
				get{ return _projectRuntimeFolder; }
				set{ _projectRuntimeFolder = value; }
			}

			public string RootManagerScenePath
			{
				get{ return _rootManagerScenePath; }
				set{ _rootManagerScenePath = value; }
			}

			public bool NeedsRootManagerScene
			{
				get{ return _needsRootManagerScene; }
				set{ _needsRootManagerScene = value; }
			}

			[Obsolete("Use Application.version instead")]
			public string ProjectVersion
			{
				get{ return _projectVersion; }
				set{ _projectVersion = value; }
			}
			
			[Obsolete("Use BuildInfos.BuildNumber instead")]
			public string BuildNumber
			{
				get{ return _buildNumber; }
				set{ _buildNumber = value; }
			}


			public override string ToString()
			{
				// Gives the project name and the stored _version, for example "Project.Data of
				// NewProject, version 1.".
				return string.Format( "Project.Data of {0}, version {1}.", _projectName, _version );
			}
		}

		#region Project data
		private static Data _data = null;
		public static string ProjectName
		{
			get
			{
				TryLoadData();
				return _data.ProjectName;
			}
		}

		public static string ProjectRuntimeFolder
		{
			get
			{
				TryLoadData();
				return _data.ProjectRuntimeFolder;
			}
		}

		public static string RootManagerScenePath
		{
			get
			{
				TryLoadData();
				return _data.RootManagerScenePath;
			}
		}

		public static bool NeedsRootManagerScene
		{
			get
			{
				TryLoadData();
				return _data.NeedsRootManagerScene;
			}
		}

		public static string ProjectVersion
		{
			get
			{
				TryLoadData();
				return _data.ProjectVersion;
			}
		}

		public static string BuildNumber
		{
			get
			{
				TryLoadData();
				return _data.BuildNumber;
			}
		}
		#endregion

		/// <summary>
		/// Resources.Load takes the name without extension, which is why the error messages speak
		/// of ProjectVariables.json.
		/// </summary>
		static readonly string RESOURCE_NAME = "ProjectVariables";
		
		static Project()
		{
			LoadData();
		}

		static void LoadData()
		{
			TextAsset jsonAsset = Resources.Load<TextAsset>( RESOURCE_NAME );
			if( jsonAsset != null )
			{
				_data = JsonUtility.FromJson<Data>( jsonAsset.text );
				// A null result from FromJson is treated as a parse failure.
				if( _data == null )
				{
					Logger.LogError( typeof( Project ).Name, "Failed to parse " + RESOURCE_NAME + ".json file. If setting it for the first time, just input \"{}\" inside the file." );
					return;
				}	
			}
			else
			{
				Logger.LogError("Project", "No ProjectVariables.json file could be found, it must be in a Resources folder inside the project.");
			}
		}

		static void TryLoadData()
		{
			// While _data is null, every property read repeats Resources.Load and logs the error
			// again.
			if( _data == null )
				LoadData();
		}

		public static string ProjectRootDirectory
		{
			get
			{
				// Returns the parent of the Assets folder, so "/proj/Assets" gives "/proj".
				return Path.GetDirectoryName(Application.dataPath);
			}
		}
	}
}
