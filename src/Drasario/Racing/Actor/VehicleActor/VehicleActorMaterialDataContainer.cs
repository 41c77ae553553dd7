/*
 * Unity asset holding serialized material values; each lookup is forwarded to the wrapped data,
 * which returns 0.5 for any name it has not indexed.
 */
using UnityEngine;

namespace Drasario.Racing.Actor.VehicleActor
{
public class VehicleActorMaterialDataContainer : ScriptableObject
{
	[SerializeField]
	private VehicleActorMaterialsData _materialsData;

	public float GetMaterialValue(string materialName)
	{
		return _materialsData.GetMaterialValue(materialName);
	}
}

}
