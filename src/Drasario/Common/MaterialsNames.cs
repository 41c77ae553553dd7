using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Common
{
    /// <summary>
	/// This class store the name of every material in the scene. Getting a string from the name property allocates, therefore
	/// we store the material name to avoid recomputing it every Frame.
    /// </summary>
    public class MaterialsNames
    {
		public static Dictionary<Material, string> _materialsNames = new Dictionary<Material, string>();

		public static string Get(Material material)
		{
			// Null and destroyed materials return an empty string and are not cached.
			if (material == null)
				return String.Empty;
			
			// Entries are never evicted, so a renamed material keeps its cached name until Clear.
			if (!_materialsNames.TryGetValue(material, out string materialName))
			{ 
				materialName = material.name;
				_materialsNames.Add(material, materialName);
			}

			return materialName;
		}

		public static void	Clear()
		{
			_materialsNames.Clear();
		}
	}
}
