/*
 * Adds one configuration description to a typed description collection and includes it in every
 * lifecycle hook the base class runs on its descriptions. The second class fixes the catalog type
 * through a third type parameter.
 */
using System;

namespace Drasario.Core.FileSystem
{
	[Serializable]
	public abstract class IConfigurationDatabaseData<t_description, t_configuration> : IDatabaseData<t_description> 
		where t_description : IDescription
		where t_configuration : IDescription
	{
		//==================================================================================================================
		//	Serialized fields
		//==================================================================================================================

		[Serialization.DtdSerializeField]
		private t_configuration _configuration;

		//==================================================================================================================
		//	Public API
		//==================================================================================================================

		public t_configuration Configuration
		{
			get { return _configuration; }
		}

		public override IDescription GetConfiguration()
		{
			return _configuration;
		}

		internal void SetConfiguration(t_configuration configuration)
		{
			// Assigning the same reference does nothing, so hooks never fire twice. Otherwise the
			// old configuration gets OnPreRemove before it is replaced, and the new one gets
			// OnPostAdd after.
			if(_configuration != configuration)
			{
				if (_configuration != null)
				{
					_configuration.OnPreRemove();
				}

				_configuration = configuration;

				if (_configuration != null)
				{
					_configuration.OnPostAdd();
				}
			}
		}

		public override void Clear()
		{
			base.Clear();
			// Passing default, which is null here, gives the old configuration OnPreRemove and
			// adds nothing in its place.
			SetConfiguration(default(t_configuration));
		}

		public override void OnPostDeserialize(ICatalog catalog)
		{
			// In each hook below the configuration is handled before the descriptions in the base
			// call, and a null configuration is skipped.
			if(_configuration != null)
			{
				_configuration.OnPostDeserialize(catalog);
			}
			
			base.OnPostDeserialize(catalog);
		}

		public override void OnPreSerialize(ICatalog catalog)
		{
			if (_configuration != null)
			{
				_configuration.OnPreSerialize(catalog);
			}

			base.OnPreSerialize(catalog);
		}

		public override void OnPreRemove()
		{
			if (_configuration != null)
			{
				_configuration.OnPreRemove();
			}

			base.OnPreRemove();
		}

		public override void OnPostAdd()
		{
			if (_configuration != null)
			{
				_configuration.OnPostAdd();
			}

			base.OnPostAdd();
		}
	}

	[Serializable]
	public abstract class IConfigurationDatabaseData<t_description, t_configuration, t_catalog> : IConfigurationDatabaseData<t_description, t_configuration>
		where t_description : IDescription 
		where t_configuration : IDescription
		where t_catalog : ICatalog
	{
		public override Type GetCatalogType()
		{
			return typeof(t_catalog);
		}
	}
}
