/*
 * Stores baked irradiance probes as an asset: per-probe L2 spherical harmonics and a validity
 * value, together with the uniform grid description they belong to. Serialize copies the data into
 * the asset and stamps the save time, and Deserialize sizes fresh arrays from the saved grid and
 * copies the data back.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    [System.Serializable]
    public struct IrradianceProbeBakeData
    {
        public static IrradianceProbeBakeData Create(int probeCount)
        {
            IrradianceProbeBakeData data = new IrradianceProbeBakeData();
            data.shs = new SphericalHarmonicsL2[probeCount];
            data.probeValidity = new float[probeCount];
            return data;
        }

        /// <summary>
        /// Only drops the array references for the garbage collector.
        /// </summary>
        public static void Dispose(ref IrradianceProbeBakeData data)
        {
            data.shs = null;
            data.probeValidity = null;
        }

        public SphericalHarmonicsL2[] shs;
        public float[] probeValidity;
    }

    [CreateAssetMenu(fileName = "IrradianceProbeBakeSave", menuName = "Drasario/Graphics/IrradianceProbe/Bake Save")]
    public class IrradianceProbeBakeSave : ScriptableObject
    {
        public IrradianceProbeBakeData data;
        public ProbeUniformGridDescription desc;
        public string serializedDate = string.Empty;

         /// <summary>
         /// The arrays are sized from the grid's probe count but filled to the source lengths. If
         /// data holds more entries than the grid has probes, Array.Copy throws; shorter sources
         /// leave the remaining probes at default values.
         /// </summary>
         public static void Serialize(IrradianceProbeBakeSave save, IrradianceProbeBakeData data, ProbeUniformGridDescription desc)
        {
            int probCount = ProbeUniformGrid.GetProbeCount(desc.resolution);

            save.data = IrradianceProbeBakeData.Create(probCount);
            System.Array.Copy(data.shs, save.data.shs, data.shs.Length);
            System.Array.Copy(data.probeValidity, save.data.probeValidity, data.probeValidity.Length);
            save.desc = desc;
            // Local time rendered with the invariant culture, so the text format does not depend
            // on the machine's locale.
            save.serializedDate = System.DateTime.Now.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Copies the destination length, so the saved arrays must be at least as long as the probe
        /// count of save.desc.
        /// </summary>
        public static void Deserialize(IrradianceProbeBakeSave save, out IrradianceProbeBakeData data, out ProbeUniformGridDescription desc)
        {
            int probCount = ProbeUniformGrid.GetProbeCount(save.desc.resolution);

            data = IrradianceProbeBakeData.Create(probCount);
            System.Array.Copy(save.data.shs, data.shs, data.shs.Length);
            System.Array.Copy(save.data.probeValidity, data.probeValidity, data.probeValidity.Length);
            desc = save.desc;
        }
    }
}
