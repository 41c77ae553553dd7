/*
 * Holds one serialized clear coat normal map intensity, limited to 0–1 in the Inspector and
 * defaulting to 1.
 */
using UnityEngine;
using Drasario.Serialization;

namespace Drasario.GCA.Racing.Catalogs
{
    /// <summary>
    /// GCA Specific
    /// </summary>
    public class GCAVehicleClearCoatSettings
    {
       [DtdSerializeField, Range(0f, 1f)]
       private float _clearCoatNormalMapIntensity = 1f;
       
       public float NormalMapIntensity => _clearCoatNormalMapIntensity; 
    }
}
