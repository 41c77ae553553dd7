/*
 * Captures a still frame of the camera for use while the camera is switched off. DisableCamera
 * disables the camera, renders it once into a new offscreen texture and returns that texture. When
 * blur is requested, the Blur handler is attached to the pipeline's end-of-camera event only for
 * that single forced render, so the two-pass blur runs on the captured image. EnableCamera turns
 * the camera back on and frees the texture, and calls in between hand back the same cached
 * texture.
 */
using System;
using Drasario.Common;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.Controllers
{
    [RequireComponent(typeof(UnityEngine.Camera))]
    public class GameCameraController : MonoBehaviour
    {   
        /// <summary>
        /// Used both to find the blur shader and as the label for the temporary render texture
        /// allocated in Blur.
        /// </summary>
        private static readonly string BlurShaderName = "Drasario/SRP/Tools/Blur";

        private Camera _camera = null;

        private CommandBuffer _commandBuffer = null;
        private RenderTexture _renderTexture = null;

        private Material _material = null;
        
        private LocalKeyword _keywordFilterVertical = default;
        
        private Mesh _blitMesh = null;
        
        /// <summary>
        /// Property IDs are computed once so the command buffer calls in Blur avoid string lookups.
        /// </summary>
        public static class Uniforms
        {
            public static int ColorTex = Shader.PropertyToID("_ColorTex");
            public static int BlurTex = Shader.PropertyToID("_BlurTex");
        }
        
        public static class Keywords
        {
            public static string FilterVertical = "FILTER_VERTICAL";
        }

        public void EnableCamera()
        {
            _camera.enabled = true;
            // Destroying the capture here means the next DisableCamera call renders a fresh frame.
            if (_renderTexture != null)
            {
                UnityEngine.Object.DestroyImmediate(_renderTexture);
                _renderTexture = null;
            }
        }
        
        public RenderTexture DisableCamera(bool blur = true)
        {
            _camera.enabled = false;

            // While a capture exists it is returned as is, so a second call neither re-renders nor
            // honours a different blur argument until EnableCamera clears it.
            if (_renderTexture != null)
            {
                return _renderTexture;
            }
            
            if (blur)
            {
                RenderPipelineManager.endCameraRendering += Blur;
            }

            RenderTextureFormat format = RenderTextureFormat.ARGB32;
            // Blurred captures are half resolution and integer division rounds down, e.g.
            // 1921x1080 gives 960x540.
            int textureWidth = blur ? _camera.pixelWidth / 2 : _camera.pixelWidth;
            int textureHeight = blur ? _camera.pixelHeight / 2 : _camera.pixelHeight;
            
            _renderTexture = new RenderTexture(textureWidth, textureHeight,
                0, format, 0);
            _renderTexture.name = "_renderTexture";
            _renderTexture.useMipMap = false;
            _renderTexture.Create();

            // The previous target is saved so the camera's normal output is restored after the
            // one-off render.
            RenderTexture originalTargetTexture = _camera.targetTexture;

            // force a render on current frame - should only happen once
            _camera.targetTexture = _renderTexture;

            _camera.RenderDontRestore();

            _camera.targetTexture = originalTargetTexture;

            if (blur)
            {
                // Unsubscribing right after the forced render keeps later frames from being
                // blurred.
                RenderPipelineManager.endCameraRendering -= Blur;
            }

            return _renderTexture;
        }
        
        private void Awake()
        {
            _camera = gameObject.GetComponentNoAlloc<Camera>();
            _commandBuffer = new CommandBuffer() {name = this.GetType().Name};
            var shader = Shader.Find(BlurShaderName);
            _material = new Material(shader);
            _keywordFilterVertical = new LocalKeyword(shader, Keywords.FilterVertical);
            _blitMesh = GraphicsHelper.GetBlitMesh(true);
       }


        private void OnDestroy()
        {
            if (_renderTexture != null)
            {
                UnityEngine.Object.DestroyImmediate(_renderTexture);
                _renderTexture = null;
            }

            _camera = null;

            if (_commandBuffer != null)
            {
                _commandBuffer.Dispose();
                _commandBuffer = null;
            }

            GraphicsHelper.DisposeMaterial(ref _material);
            _blitMesh = null;
        }
        
        private void Blur(ScriptableRenderContext context, Camera camera)
        {
            // With the vertical keyword off, the first draw filters horizontally from the captured
            // texture into a temporary texture of the same size and format.
            _commandBuffer.DisableKeyword(_material, in _keywordFilterVertical);
            
            _commandBuffer.SetGlobalTexture(Uniforms.ColorTex, camera.targetTexture);
            
            RenderTextureAllocator.GetTemporaryRT(_commandBuffer, BlurShaderName, Uniforms.BlurTex, camera.targetTexture.width, camera.targetTexture.height, 0,
                FilterMode.Bilinear, camera.targetTexture.format);
            
            _commandBuffer.SetRenderTarget(new RenderTargetIdentifier(Uniforms.BlurTex));
            _commandBuffer.DrawMesh(_blitMesh, Matrix4x4.identity, _material, 0, 0);
            
            // With the keyword on, the second draw filters the temporary texture vertically and
            // writes back into the capture, so the blurred result ends up in the texture
            // DisableCamera returns.
            _commandBuffer.EnableKeyword(_material, in _keywordFilterVertical);

            _commandBuffer.SetGlobalTexture(Uniforms.ColorTex, new RenderTargetIdentifier(Uniforms.BlurTex));
            _commandBuffer.SetRenderTarget(camera.targetTexture);
            _commandBuffer.DrawMesh(_blitMesh, Matrix4x4.identity, _material, 0, 0);
            
            RenderTextureAllocator.ReleaseTemporaryRT(_commandBuffer, BlurShaderName, Uniforms.BlurTex);
            
            // Clearing after execution lets the same command buffer be reused by the next call.
            context.ExecuteCommandBuffer(_commandBuffer);
            _commandBuffer.Clear();
        }
    }
}
