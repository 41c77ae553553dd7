/*
 * Drives tonemapping shader state for a caller. Global keywords select either a precomputed lookup
 * texture or an analytic curve, and curve parameters go to global uniforms. In lookup mode it
 * keeps an 8192×1 single-channel float render texture that a compute kernel fills. Update compares
 * the incoming settings and maximum output value with those cached from its previous call, and it
 * dispatches the kernel again only when they differ or when the texture has just been created. The
 * constructor resolves the kernel and the compute shader's local keywords, and Dispose releases
 * the kernel and the texture.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Experimental.Rendering;

using Unity.Mathematics;

namespace Drasario.Graphics.PostProcessing
{
    public class Tonemapper
    {
        /// <summary>
        /// Width of the one-row lookup texture; the same value is sent to shaders as the LUT size
        /// and used as the dispatch width.
        /// </summary>
        private static readonly int _LUT_SIZE = 8192;
        private static readonly GraphicsFormat _LUT_FORMAT = GraphicsFormat.R32_SFloat;

        private ComputeShader _computeShader;
        private TonemappingSettings.Parameters _parameters;

        private ComputeKernel _precomputeLUTKernel;
        /// <summary>
        /// Cached from the last Update and compared with the next call's value to decide whether
        /// the lookup texture is stale.
        /// </summary>
        private float _maximumOutputValue;
        /// <summary>
        /// Local keywords on the compute shader pick the curve variant the kernel bakes; they use
        /// the same names as the global keywords further down.
        /// </summary>
        private LocalKeyword _ACESFittedKeyword;
        private LocalKeyword _GranTurismoKeyword;

        private RenderTexture _lut;
        private int _lutProperty;
        private int _maximumOutputValueProperty;

        /// <summary>
        /// lutProperty is the global name the lookup texture is bound to; the default of -1 for
        /// maximumOutputValueProperty means the maximum output value is never published globally.
        /// </summary>
        public Tonemapper(ComputeShader shader, string kernelName, int lutProperty, int maximumOutputValueProperty = -1)
        {
            _computeShader = shader;
            // TryCreate may produce an invalid kernel; IsCreated checks validity instead of the
            // constructor failing.
            _precomputeLUTKernel = ComputeKernel.TryCreate(shader, kernelName);
            _ACESFittedKeyword = new LocalKeyword(shader, Keywords.ACESFittedName);
            _GranTurismoKeyword = new LocalKeyword(shader, Keywords.GranTurismoName);
            _lutProperty = lutProperty;
            _maximumOutputValueProperty = maximumOutputValueProperty;
        }

        public void Dispose()
        {
            _computeShader = null;
            ComputeKernel.Dispose(ref _precomputeLUTKernel);
            // Runs immediately rather than through a command buffer, so the global binding is
            // cleared before the texture is disposed.
            Shader.SetGlobalTexture(_lutProperty, null);
            GraphicsHelper.DisposeRenderTexture(ref _lut);
        }

        public bool IsCreated() { return _computeShader != null && ComputeKernel.IsValid(in _precomputeLUTKernel); }

        public bool Update(bool enableLut, in TonemappingSettings.Parameters settings, float maximumOutputValue, ref GraphicsModuleParams moduleParams, CommandBuffer commandBuffer)
        {
            // Float inequality and the parameters' Equals decide staleness, so any difference at
            // all, however small, counts as a change.
            bool parametersChanged = _maximumOutputValue != maximumOutputValue || !_parameters.Equals(settings);

            // At most one curve keyword is on. Example: enableLut false with GranTurismo turns on
            // only the Gran Turismo keyword; enableLut true turns on only the LUT keyword; an
            // algorithm other than the two named ones with enableLut false turns on none.
            moduleParams.SetKeyword(Keywords.PrecomputedLUT, enableLut, commandBuffer);
            moduleParams.SetKeyword(Keywords.ACESFitted, !enableLut && settings.algorithm == TonemappingSettings.Algorithm.ACESFitted, commandBuffer);
            moduleParams.SetKeyword(Keywords.GranTurismo, !enableLut && settings.algorithm == TonemappingSettings.Algorithm.GranTurismo, commandBuffer);

            // These uniforms are pushed whenever the algorithm is Gran Turismo, whether or not the
            // lookup path is enabled.
            if (settings.algorithm == TonemappingSettings.Algorithm.GranTurismo)
            {
                commandBuffer.SetGlobalFloat(Uniforms.GranTurismoContrastProperty, settings.granTurismoContrast);
                commandBuffer.SetGlobalFloat(Uniforms.GranTurismoLinearSectionStartProperty, settings.granTurismoLinearSectionStart);
                commandBuffer.SetGlobalFloat(Uniforms.GranTurismoLinearSectionLengthProperty, settings.granTurismoLinearSectionLength);
                commandBuffer.SetGlobalFloat(Uniforms.GranTurismoBlackTightnessProperty, settings.granTurismoBlackTightness);
            }

            // When the lookup path is off, the texture is disposed, so switching back on later
            // creates and fills a new one.
            if (enableLut)
            {
                // A newly created texture is always filled even if the parameters match the cache,
                // because its contents have not been computed yet.
                if (_lut == null || parametersChanged)
                {
                    if (_lut == null)
                        _lut = CreateLUT();

                    UpdateLUT(_lut, in _precomputeLUTKernel, in settings, maximumOutputValue, commandBuffer);
                }

            }
            else
                GraphicsHelper.DisposeRenderTexture(ref _lut);

            // The cache is written only after the comparison above, so the return value describes
            // this call against the previous one.
            _parameters = settings;
            _maximumOutputValue = maximumOutputValue;
            commandBuffer.SetGlobalInt(Uniforms.LUTSizeProperty, _LUT_SIZE);
            // Binds whatever _lut holds at this point, including after disposal in analytic mode.
            commandBuffer.SetGlobalTexture(_lutProperty, _lut);

            // Only published when the constructor was given a property other than -1.
            if (_maximumOutputValueProperty != -1)
                commandBuffer.SetGlobalFloat(_maximumOutputValueProperty, _maximumOutputValue);

            // True when settings or the maximum output differ from the previous call;
            // TonemappingPostProcessModule ignores it.
            return parametersChanged;
        }

        /// <summary>
        /// Turns off all three global tonemapping keywords; static, so it touches no instance state
        /// or texture.
        /// </summary>
        public static void Disable(ref GraphicsModuleParams moduleParams, CommandBuffer commandBuffer)
        {
            moduleParams.SetKeyword(Keywords.PrecomputedLUT, false, commandBuffer);
            moduleParams.SetKeyword(Keywords.ACESFitted, false, commandBuffer);
            moduleParams.SetKeyword(Keywords.GranTurismo, false, commandBuffer);
        }

        /// <summary>
        /// Random write lets the compute kernel write the texels, bilinear filtering blends
        /// neighbouring entries, clamp holds out-of-range lookups at the end values, and
        /// HideAndDontSave keeps the texture out of the hierarchy and out of saves.
        /// </summary>
        public static RenderTexture CreateLUT()
        {
            RenderTexture renderTexture = new RenderTexture(_LUT_SIZE, 1, 0, _LUT_FORMAT, 0)
            {
                name = "TonemapperLUT"
            };

            renderTexture.dimension = TextureDimension.Tex2D;
            renderTexture.wrapMode = TextureWrapMode.Clamp;
            renderTexture.filterMode = FilterMode.Bilinear;
            renderTexture.enableRandomWrite = true;
            renderTexture.hideFlags = HideFlags.HideAndDontSave;
            renderTexture.Create();

            return renderTexture;
        }

        //-----------------------------------------------------------------------------
        public void UpdateLUT(RenderTexture lut, in ComputeKernel kernel, in TonemappingSettings.Parameters settings, float maximumOutputValue, CommandBuffer commandBuffer)
        {
            // Chooses the kernel variant from the algorithm; with any other algorithm both local
            // keywords are off.
            commandBuffer.SetKeyword(kernel.ComputeShader, ref _ACESFittedKeyword, settings.algorithm == TonemappingSettings.Algorithm.ACESFitted);
            commandBuffer.SetKeyword(kernel.ComputeShader, ref _GranTurismoKeyword, settings.algorithm == TonemappingSettings.Algorithm.GranTurismo);

            kernel.SetComputeTextureParam(commandBuffer, Uniforms.LUTProperty, lut);
            commandBuffer.SetComputeIntParam(kernel.ComputeShader, Uniforms.LUTSizeProperty, _LUT_SIZE);
            commandBuffer.SetComputeFloatParam(kernel.ComputeShader, Uniforms.MaximumOutputValueProperty, maximumOutputValue);
            // The dispatch covers 8192×1×1 texels, one per lookup entry.
            kernel.CeilDispatch(commandBuffer, _LUT_SIZE, 1, 1);
        }

        #region Keyword Generator.
        /// <summary>
        /// Each curve name is used twice: for a local keyword on the compute shader and for a
        /// global keyword seen by other shaders.
        /// </summary>
        private static class Keywords
        {
            public static readonly string ACESFittedName = "DRASARIO_TONEMAPPING_ACES_FITTED";
            public static readonly string GranTurismoName = "DRASARIO_TONEMAPPING_GRAN_TURISMO";

            public static readonly GlobalKeyword ACESFitted = GlobalKeyword.Create(ACESFittedName);
            public static readonly GlobalKeyword GranTurismo = GlobalKeyword.Create(GranTurismoName);
            public static readonly GlobalKeyword PrecomputedLUT = GlobalKeyword.Create("DRASARIO_TONEMAPPING_LUT");
        }

        private static class Uniforms
        {
            public static readonly int MaximumOutputValueProperty = Shader.PropertyToID("_ToneMapperMaximumOutputValue");

            public static readonly int GranTurismoContrastProperty = Shader.PropertyToID("_GranTurismoContrast");
            public static readonly int GranTurismoLinearSectionStartProperty = Shader.PropertyToID("_GranTurismoLinearSectionStart");
            public static readonly int GranTurismoLinearSectionLengthProperty = Shader.PropertyToID("_GranTurismoLinearSectionLength");
            public static readonly int GranTurismoBlackTightnessProperty = Shader.PropertyToID("_GranTurismoBlackTightness");

            /// <summary>
            /// The kernel's write target, separate from the caller-chosen global property that
            /// later shaders sample.
            /// </summary>
            public static readonly int LUTProperty = Shader.PropertyToID("_ToneMapperLUT");
            public static readonly int LUTSizeProperty = Shader.PropertyToID("_ToneMapperLUTSize");
        }
        #endregion
    }
}
