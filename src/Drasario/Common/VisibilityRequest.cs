using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Drasario.Common
{
    /// <summary>
    /// <para>Draws objects in temporary render texture and uses Texture2D.GetPixels32 that result in Gpu pipeline flush, effectively stalling the graphics thread
    /// until the operation has completed which in its turn means waiting for the GPU.</para>
    /// <para>result should be as «realtime» as possible so it’s recommended to test this shortly before using that data because even a small change of the view might invalidate the test</para>
    /// </summary>
    public class VisibilityRequest
    {
        /// <summary>
        /// Image used to draws the MeshRenderer 
        /// </summary>
        public RenderTexture RenderTexture { get { return _renderTexture; } }
        /// <summary>
        /// Bitmap, result of RenderTexture.
        /// </summary>
        public Texture2D ReadTexture { get { return _readTexture; } }

        /// <summary>
        /// Initialise the camera script, texture and materials.
        /// </summary>
        public VisibilityRequest()
        {
            //Create a hidden camera gameobject
            var go = new GameObject();
            go.name = "Camera";
            go.hideFlags = HideFlags.HideAndDontSave;
            _camera = go.AddComponent<Camera>();
            _camera.enabled = false; //Only rendered on demand through Render().
            // NameToLayer returns -1 if the layer is missing. 1 << -1 then sets the top bit, so
            // the mask would exclude layer 31.
            _camera.cullingMask = ~(1 << LayerMask.NameToLayer( "IgnoreReflection" )); //Render everything that isn't maked as ignored for reflection.
            // setup camera
            _camera.clearFlags = CameraClearFlags.SolidColor;
            // The background is cleared to transparent black before each render.
            _camera.backgroundColor = new Color( 0.0f, 0.0f, 0.0f, 0.0f );
            // setup temporary render texture
            _renderTexture = new RenderTexture( 512, 512, 24, RenderTextureFormat.ARGB32 ); //Higher size means more precision
            // Create new texture for mesh visibility test
            _readTexture = new Texture2D( _renderTexture.width, _renderTexture.height, TextureFormat.ARGB32, false );
            // create a simple unlit material so that we can force to render meshes as shadow occluders
            // we need to override all shaders when to render meshes because we want to ignore transparency!

            _occludeeMaterial = new Material( Shader.Find( "Unlit/Color" ) );
            // The replacement material is opaque white, so an object drawn with it gives alpha 1
            // whatever its real material.
            _occludeeMaterial.color = new Color( 1, 1, 1, 1 );
        }

        /// <summary>
        /// Destroys the camera, texture and unity objects used by the class.
        /// </summary>
        public void Destroy()
        {
            if ( _camera != null )
                UnityEngine.Object.DestroyImmediate( _camera.gameObject );

            if ( _renderTexture != null )
                _renderTexture.Release();
        }

        /// <summary>
        /// <para>Draws a rect using a render texture containing the MeshRenderer using an occluderMaterial replacing everything around.</para>
        /// <para>Count the number of pixel that are visible.</para>
        /// </summary>
        /// <param name="sourcePosition">position of the camera</param>
        /// <param name="targetPosition">position the camera looks at</param>
        /// <param name="mesh">mesh to test if visible</param>
        /// <returns>Number of visible pixels.</returns>
        public int Test( Vector3 sourcePosition, Vector3 targetPosition, MeshRenderer mesh )
        {
            // Update the Renderer Texture Size of the Camera to Force a Viewport Refresh
            _camera.targetTexture = _renderTexture; //Make the camera draw on it.
            // Render to Texture
            var transform = _camera.transform;
            transform.position = sourcePosition;
            transform.forward = ( targetPosition - sourcePosition ).normalized;

            // Storing Current RenderTexture and Setting our RenderTexture as Current
            var currentRenderTexture = RenderTexture.active;

            // Overide the mesh material with the occludee material

            var oldMaterial = mesh.sharedMaterial;
            // Only the tested renderer is given the opaque material; others keep theirs and may
            // occlude it.
            mesh.sharedMaterial = _occludeeMaterial;

            // First pass with the tested mesh drawn black, to compare with the white pass below.
            _occludeeMaterial.color = new Color( 0, 0, 0, 1 );
            _camera.Render();
            RenderTexture.active = _renderTexture;
            _readTexture.ReadPixels( new Rect( 0, 0, _renderTexture.width, _renderTexture.height ), 0, 0 );
            Color32[] otherPixels = _readTexture.GetPixels32();
            _occludeeMaterial.color = new Color( 1, 1, 1, 1 );

            _camera.Render();


            // Reseting GOCamera to Render to ScreenBuffer
            _camera.targetTexture = null; //Back it is in our little gameObject.

            if ( RenderTexture.active != _renderTexture )
            {//Force our texture as target, following code rely on the reference of our _renderTexture and not the new render texture.
                RenderTexture.active = _renderTexture;
            }
            //Read texture
            _readTexture.ReadPixels( new Rect( 0, 0, _renderTexture.width, _renderTexture.height ), 0, 0 );
            _readTexture.Apply();

            // Re-Storing Old Render Texture
            RenderTexture.active = currentRenderTexture;

            mesh.sharedMaterial = oldMaterial;
            // Get Pixels from Texture and Calculate Visible Pixels
            Color32[] pixels = _readTexture.GetPixels32();
            int pixelCount = pixels.Length;
            int visiblePixels = 0;
            for ( int i = 0; i < pixelCount; i++ )
                if ( pixels[ i ].r != otherPixels[ i ].r || pixels[ i ].g != otherPixels[ i ].g || pixels[ i ].b != otherPixels[ i ].b || pixels[ i ].a != otherPixels[ i ].a )
                    visiblePixels++;
            

            return visiblePixels;
        }

        private Camera _camera;
        private Texture2D _readTexture; //Copy of the render texture read back for pixel counting.
        private RenderTexture _renderTexture;
        private Material _occludeeMaterial;
    }
}
