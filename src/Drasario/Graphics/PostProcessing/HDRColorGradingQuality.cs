/*
 * Quality asset holding the colour grading LUT render texture format, LUT size (8 to 64 in the
 * inspector) and pool size (1 to 16). All three are stored and read back through read-only
 * properties.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.PostProcessing
{
    /// <summary>
    /// Use this class to specify LUT quality
    /// </summary>
    [CreateAssetMenu(order = 0, fileName = nameof(HDRColorGradingQuality), menuName = "Drasario/Graphics/SRP/PostProcessQuality/" + nameof(HDRColorGradingQuality))]
    public class HDRColorGradingQuality : PostProcessQuality
    {
        public RenderTextureFormat LUTFormat => _lutFormat;

        [SerializeField]
        private RenderTextureFormat _lutFormat = RenderTextureFormat.ARGBHalf;

        public int LUTSize => _lutSize;

        [SerializeField, Range(8, 64)]
        private int _lutSize = 32;

        public int LUTPoolSize => _lutPoolSize;

        [SerializeField, Range(1, 16)]
        private int _lutPoolSize = 8;
    }
}
