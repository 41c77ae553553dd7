/*
 * Adds one stand-alone configuration file to a buildable catalog. Its category is the
 * configuration type's name without its namespace, "Catalog" or "Description"
 * (Game.AudioConfigDescription gives AudioConfig), and it is appended to the base categories.
 * Files of that category are decoded into the configuration stored on Data, and a deleted one
 * resets it to default. All other files go to the base handlers. TryRetrieveConfiguration reads
 * the configuration back through the catalog found on the DatabaseManager instance.
 */
using Drasario.Common;
using Drasario.Core.Network;
using Drasario.Core.FileSystem;
using System.Collections.Generic;

namespace Drasario.Core.FileSystem
{
	/// <summary>
	/// Base of a database catalog that handles a stand alone configuration (<see cref="t_configuration)</see>.<br/>
	/// Configuration description are essentially used in the dynamic game library.<br/>
	/// <see cref="IExternalizedDescriptionLibraryCatalog{t_catalog, t_data, t_description}"/>
	/// </summary>
	public abstract class IConfigurationBuildableCatalog<t_catalog, t_data, t_description, t_configuration> : IBuildableCatalog<t_catalog, t_data, t_description>
		where t_catalog : ICatalog
		where t_data : IConfigurationDatabaseData<t_description, t_configuration>, new()
		where t_description : IDescription, new()
		where t_configuration : IDescription, new()
	{
		#region Var
		private static readonly string CONFIGURATION_FILE_CATEGORY = ICatalog.ComputeFileCategory<t_configuration>();
		#endregion

		#region Utils
		private static List<string> SelfHandledFileCategories
		{
			get
			{
				// The list is built anew on each read, so callers that change the returned list do
				// not affect later calls.
				return new List<string>
				{
					CONFIGURATION_FILE_CATEGORY
				};
			}
		}
		#endregion

		#region API
		///<inheritdoc cref="IConfigurationDatabaseData{TConfiguration}.Configuration"/>
		public static bool TryRetrieveConfiguration(out t_configuration configuration)
		{
			// A missing catalog or Data makes the result null, so the method returns false.
			configuration = BaseSceneSingleton<DatabaseManager, SingletonNotAutoCreatable>.Instance.GetCatalog<IConfigurationBuildableCatalog<t_catalog, t_data, t_description, t_configuration>>()?.Data?.Configuration;
			return configuration != null;
		}
		#endregion

		#region IExternalizedDescriptionLibrary
		protected sealed override void PopulateWithHandledFileCategories(ref List<string> allHandledFileCategories)
		{
			base.PopulateWithHandledFileCategories(ref allHandledFileCategories);

			allHandledFileCategories.AddRange(SelfHandledFileCategories);
		}

		protected sealed override void HandleLoadedFile(IFile loadedFile)
		{
			// Null files and files of any other category fall through to the base handler.
			if (loadedFile != null && loadedFile.Category == CONFIGURATION_FILE_CATEGORY)
			{
				t_configuration configuration = default;
				configuration = DtdTools.Deserialize<t_configuration>(loadedFile.BytesContent);

				Data.SetConfiguration(configuration);
			}
			else
			{
				base.HandleLoadedFile(loadedFile);
			}
		}

		protected sealed override void HandleDeletedFile(MetaFile file)
		{
			if (file.Category == CONFIGURATION_FILE_CATEGORY)
			{
				Data.SetConfiguration(default);
			}
			else
			{
				base.HandleDeletedFile(file);
			}
		}
		#endregion
	}
}
