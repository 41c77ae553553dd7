/*
 * Carries the per-frame state handed to each graphics module: the camera, the main command buffer,
 * the XR pass and the back-buffer target. It also records which global keywords and float flags
 * were turned on through it, so ClearKeywords can switch them all back off in one pass. Instances
 * must come from Default, which allocates the two 64-slot arrays. Those arrays are references, so
 * copies of the struct share them while each copy keeps its own counters.
 */
using Drasario.Common;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    public struct GraphicsModuleParams
    {
        public UnityEngine.Camera camera;
        public DrasarioSRPCamera srpCamera;

        public CommandBufferData mainCommandBuffer;
        public unsafe GraphicsDataBuffer* graphicsDataBuffer;
        public XRPass xrPass;

        public RenderTargetIdentifier backbufferRenderTargetID;
        public GraphicsFormat backbufferGraphicsFormat;
        public bool backbufferIsIntermediateTexture;

        /// <summary>
        /// Fields not set here take their default values. A struct made with new() instead has null
        /// arrays, so any call that stores a keyword would throw.
        /// </summary>
        public static unsafe GraphicsModuleParams Default
        {
            get
            {
                return new GraphicsModuleParams()
                {
                    camera = null,
                    srpCamera = null,
                    graphicsDataBuffer = null,
                    backbufferRenderTargetID = BuiltinRenderTextureType.CameraTarget,
                    _keywordsCount = 0,
                    _keywords = new GlobalKeyword[_MaximumKeywords],
                    _uniformKeywordsCount = 0,
                    _uniformKeywords = new int[_MaximumKeywords],
                };
            }
        }

        private static readonly int _MaximumKeywords = 64;

        private int _keywordsCount;

        private GlobalKeyword[] _keywords;

        private int _uniformKeywordsCount;

        private int[] _uniformKeywords;

        /// <summary>
        /// The keyword is always applied to the command buffer. Only true is recorded, and false
        /// does not remove an earlier entry.
        /// </summary>
        public void SetKeyword(GlobalKeyword keyword, bool value, CommandBuffer commandBuffer)
        {
            commandBuffer.SetKeyword(keyword, value);

            if (value)
            {
                // Once 64 keywords are recorded, later ones are still enabled on the command
                // buffer but not tracked, so ClearKeywords will not disable them.
                if (_keywordsCount >= _MaximumKeywords)
                {
                    IDrasarioLogger.LogError<GraphicsLogTag>(GetType().Name, "Reached maximum keywords count");
                    return;
                }

                _keywords[_keywordsCount++] = keyword;
            }
        }

        public void EnableKeyword(GlobalKeyword keyword, CommandBuffer commandBuffer)
        {
            commandBuffer.EnableKeyword(keyword);

            if (_keywordsCount >= _MaximumKeywords)
            {
                IDrasarioLogger.LogError<GraphicsLogTag>(GetType().Name, "Reached maximum keywords count");
                return;
            }

            _keywords[_keywordsCount++] = keyword;
        }


        /// <summary>
        /// Leaves the tracked list untouched, so a later ClearKeywords disables this keyword again
        /// if it was recorded.
        /// </summary>
        public void DisableKeyword(GlobalKeyword keyword, CommandBuffer commandBuffer)
        {
            commandBuffer.DisableKeyword(keyword);
        }

        /// <summary>
        /// Uniform keywords are global floats set to 1 here and reset to 0 by ClearKeywords; the
        /// same 64 limit applies.
        /// </summary>
        public void EnableUniformKeyword(int keyword, CommandBuffer commandBuffer)
        {
            commandBuffer.SetGlobalFloat(keyword, 1);

            if (_uniformKeywordsCount >= _MaximumKeywords)
            {
                IDrasarioLogger.LogError<GraphicsLogTag>(GetType().Name, "Reached maximum uniform keywords count");
                return;
            }

            _uniformKeywords[_uniformKeywordsCount++] = keyword;
        }

        /// <summary>
        /// Undoes each recorded entry in order, then resets both counts to 0 so the same arrays are
        /// reused by later calls.
        /// </summary>
        public void ClearKeywords(CommandBuffer commandBuffer)
        {
            for (int i = 0; i < _keywordsCount; ++i)
            {
                commandBuffer.DisableKeyword(_keywords[i]);
            }

            _keywordsCount = 0;

            for (int i = 0; i < _uniformKeywordsCount; ++i)
            {
                commandBuffer.SetGlobalFloat(_uniformKeywords[i], 0);
            }

            _uniformKeywordsCount = 0;
        }
    }
}
