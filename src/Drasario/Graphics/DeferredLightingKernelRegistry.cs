/*
 * Declares a designer-editable asset that groups shading models into lighting kernels. Each
 * shading model owns one bit, and each kernel entry lists by bitmask the models it shades as
 * primary and the ones it also absorbs. The defaults define five models on bits 1 to 5 and three
 * kernels.
 */
using UnityEngine;

namespace Drasario.Graphics
{
    [System.Serializable]
    public struct LightingKernelEntry
    {
        public string Name;
        public uint PrimaryShadingModels;
        public uint AbsorbsShadingModels;

        /// <summary>
        /// Union of both masks; for the uber entry, (4|32)|(2|16) gives 54, which covers Emissive,
        /// Translucent, Base and Anisotropic.
        /// </summary>
        public uint ShadingModelMask => PrimaryShadingModels | AbsorbsShadingModels;
    }

    [CreateAssetMenu(fileName = "DeferredLightingKernelRegistry",
        menuName = "Drasario/Graphics/SRP/Deferred/DeferredLightingKernelRegistry", order = 0)]
    public class DeferredLightingKernelRegistry : ScriptableObject
    {
        /// <summary>
        /// BitIndex is a shift amount, so Base is 1u &lt;&lt; 1 = 2; no default descriptor uses bit
        /// 0.
        /// </summary>
        [SerializeField] private ShadingModelDescriptor[] _shadingModels = new[]
        {
            new ShadingModelDescriptor{ Name = "Base",         BitIndex = 1 },
            new ShadingModelDescriptor{ Name = "Emissive",     BitIndex = 2 },
            new ShadingModelDescriptor{ Name = "ClearCoat",    BitIndex = 3 },
            new ShadingModelDescriptor{ Name = "Anisotropic",  BitIndex = 4 },
            new ShadingModelDescriptor{ Name = "Translucent",  BitIndex = 5 },
        };

        /// <summary>
        /// The default masks are written as shifts by the BitIndex values above, so renumbering a
        /// descriptor means editing these masks too; Base and Anisotropic appear both as primary
        /// models of LightingBase and as absorbed models of the uber kernel.
        /// </summary>
        [SerializeField] private LightingKernelEntry[] _entries = new[]
        {
            new LightingKernelEntry
            {
                Name = DefaultKernelNames.LightingBase,
                PrimaryShadingModels  = (1u << 1) | (1u << 4), // Base + Anisotropic
                AbsorbsShadingModels  = 0
            },
            new LightingKernelEntry
            {
                Name = DefaultKernelNames.LightingClearCoat,
                PrimaryShadingModels  = (1u << 3),             // ClearCoat
                AbsorbsShadingModels  = 0
            },
            new LightingKernelEntry
            {
                Name = DefaultKernelNames.LightingUberBaseEmissiveTranslucent,
                PrimaryShadingModels  = (1u << 2) | (1u << 5), // Emissive + Translucent
                AbsorbsShadingModels  = (1u << 1) | (1u << 4),            // Absorbs Base + Anisotropic
            }
        };
        
        public ShadingModelDescriptor[] ShadingModels => _shadingModels;
        public LightingKernelEntry[] Entries => _entries;
        
        public static class DefaultKernelNames
        {
            public const string LightingBase = "LightingBase";
            public const string LightingClearCoat = "LightingClearCoat";
            public const string LightingUberBaseEmissiveTranslucent = "LightingUberBaseEmissiveTranslucent";
        }
    }
}
