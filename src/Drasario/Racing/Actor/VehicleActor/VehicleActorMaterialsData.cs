/*
 * Serializable list of named material values. Initialize indexes the list by name into a
 * dictionary, and lookups return the matching value or 0.5 for any name that is not indexed.
 */
using Drasario.Common;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Racing.Actor.VehicleActor
{

[Serializable]
public class VehicleActorMaterialData
{
	public string materialName = string.Empty;
	public float materialValue;

	public VehicleActorMaterialData(string materialName, float materialValue)
	{
		this.materialName = materialName;
		this.materialValue = materialValue;
	}
}

[Serializable]
public class VehicleActorMaterialsData : IDeletable
{
	[SerializeField]
	private List<VehicleActorMaterialData> _materialsData;

	/// <summary>
	/// Built only by Initialize; Unity does not serialize dictionaries, so this is null after
	/// loading until Initialize runs.
	/// </summary>
	private Dictionary<string, VehicleActorMaterialData> _materialsDataByName;

	public void Delete()
	{
		if(_materialsDataByName != null)
		{
			_materialsDataByName.Clear();
		}
	}

	public void Initialize()
	{
		if (_materialsData == null)
		{
			return;
		}

		int count = _materialsData.Count;
		_materialsDataByName = new Dictionary<string, VehicleActorMaterialData>(count);
		for (int i = 0; i < count; i++)
		{
			// Dictionary.Add throws on a duplicate or null material name, so every name in the
			// list must be set and unique.
			_materialsDataByName.Add(_materialsData[i].materialName, _materialsData[i]);
		}
	}

	public float GetMaterialValue(string materialName)
	{
		if(_materialsDataByName != null && _materialsDataByName.TryGetValue(materialName, out var materialData))
		{
			return materialData.materialValue;
		}

		// Fallback used when Initialize has not run, when Delete has emptied the index, or when
		// the name is not in the index.
		return 0.5f;
	}
}

}
