using Drasario.Core.Network;
using Drasario.Serialization;
using System;
using UnityEngine;

namespace Drasario.Core.FileSystem
{
    /// <summary>
    /// Represent a unique description of an object, it defines how an instance of an object should look like
    /// <para><see cref="Drasario.Core.FileSystem.Database"/> is a list of <see cref="Drasario.Core.FileSystem.ICatalog"/>.</para>
    /// <para><see cref="Drasario.Core.FileSystem.ICatalog"/> is a list of <see cref="Drasario.Core.FileSystem.IDescription"/> serialized as files (<see cref="Drasario.Core.FileSystem.Database"/>).</para>
    /// <para><see cref="Drasario.Core.FileSystem.IDescription"/> should have a use (enable a feature, spawn a card...).</para>
    /// </summary>
    public abstract class IDescription : IUnique
    {
        #region Var
		[DtdSerializeField]
		[HideInInspector]
		private UniqueId _uniqueId = UniqueId.NeedsRegistration;

		[DtdSerializeField]
		private DescriptionExtensionsList _managedExtensions;
		#endregion

		#region Utils
		public override string ToString()
        {
            return $"{GetType().Name} ({_uniqueId.ToString()})";
        }

		private static string ComputeFileCategory(IDescription description)
		{
			string[] type = description.GetType().ToString().Split('.');
			// Must give the same result as ICatalog.ComputeFileCategory so paths match the file
			// categories.
			return type[type.Length - 1].Replace("Catalog", "").Replace("Description", "");
		}
		#endregion

		#region API
		public UniqueId UniqueId
		{
			get
			{
				return _uniqueId;
			}
		}

		public virtual void OnPostDeserialize(ICatalog catalog) { }
        public virtual void OnPreSerialize(ICatalog catalog) { }

		public virtual void OnPostAdd() { }
		public virtual void OnPreRemove() { }

        public virtual JsonDTO GetJsonDescription()
        {
            return null;
        }

        public t_extension GetExtension<t_extension>() where t_extension : class, IDescriptionExtension
        {
			// Throws if the extensions list was never assigned.
			int extensionCount = _managedExtensions.Count;
			for (int i = 0; i < extensionCount; i++)
			{
				// Returns the first extension assignable to the type, so with several matches the
				// earlier one wins.
				var extension = _managedExtensions[i] as t_extension;
				if (extension != null)
				{
					return extension;
				}
			}

			return null;
		}

		public static string FormatNFIPath(ICatalog catalog, IDescription description)
		{
			string catalogName = catalog.name;
			string fileName = ComputeFileCategory(description) + description.UniqueId.ToString();
			// Example: catalog "Cards" and a CardDescription with id 42 give
			// "Cards/Card42/Card42".
			return catalogName + "/" + fileName + "/" + fileName;
		}
		#endregion
	}
}
