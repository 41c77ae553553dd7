/*
 * Component on a camera that bakes impostor texture atlases for one MeshRenderer and stores the
 * bounding sphere it used. Baking runs on demand through Bake, or on every Update while
 * _everyFrame is set; ExecuteInEditMode makes Update run in the editor too. The static Bake takes
 * the radius from the world bounds and an offset from the renderer's pivot to the bounds centre,
 * and passes them to ImpostorBaker. It renders into up to eight render textures, saves them to
 * disk when rendering succeeds, and then releases every texture.
 */
using UnityEngine;

namespace Drasario.Graphics
{
    [RequireComponent(typeof(Camera))]
    [ExecuteInEditMode]
    public class ImpostorBakerMeshRenderer : MonoBehaviour
    {
        [System.Serializable]
        public struct ImpostorBakerMeshRendererResult
        {
            public Vector3 meshCenter;
            public float meshRadius;
        }

        [SerializeField]
        private MeshRenderer _renderer;

        [SerializeField]
        private ImpostorBaker.ImpostorBakerSettings _settings;
        public ImpostorBaker.ImpostorBakerSettings Settings => _settings;

        [SerializeField]
        private string _texturePath = "";

        [SerializeField]
        private string _textureNamePrefix;
        [SerializeField]
        private bool _everyFrame;
        [SerializeField]
        private ImpostorBakerMeshRendererResult _results;

        /// <summary>
        /// Length of the texture arrays handed to ImpostorBaker, which caps how many atlases one
        /// bake can produce.
        /// </summary>
        static readonly int MaxTextureCache = 8;
        
        public void Bake()
        {
            var cam = GetComponent<Camera>();
            _results = Bake(_renderer, cam, _settings, _texturePath, _textureNamePrefix);
        }

        private void Update()
        {
            if (_everyFrame)
            {
                var cam = GetComponent<Camera>();
                _results = Bake(_renderer, cam, _settings, _texturePath, _textureNamePrefix);
            }
        }

        public static ImpostorBakerMeshRendererResult Bake(MeshRenderer renderer, Camera camera, ImpostorBaker.ImpostorBakerSettings settings, string texturePath, string textureNamePrefix)
        {
            // A missing renderer or camera returns a zero centre and radius, and nothing is
            // rendered.
            if (renderer == null)
            {
                return default(ImpostorBakerMeshRendererResult);
            }

            if (camera == null)
            {
                return default(ImpostorBakerMeshRendererResult);
            }

            var aabb = renderer.bounds;

            ImpostorBaker.ImpostorSize impostorSize = new ImpostorBaker.ImpostorSize();
            // Half the bounds diagonal, so the sphere encloses the whole box; extents (1, 2, 2)
            // give radius 3.
            impostorSize.radius = aabb.extents.magnitude;

            // The target is the renderer's pivot, and the offset points from it to the centre of
            // the world-space bounds.
            ImpostorBaker.ImpostorBakerDescription description = new ImpostorBaker.ImpostorBakerDescription
            {
                camera = camera,
                target = renderer.transform.position,
                size = impostorSize,
                offset = aabb.center - renderer.transform.position
            };

            // Takes the description by ref, so later steps and the returned result see any values
            // it writes.
            ImpostorBaker.ComputeAlphaFilledRatio(ref description, settings);

            RenderTexture[] textures = new RenderTexture[MaxTextureCache];

            // Render textures
            if (ImpostorBaker.Bake(description, settings, ref textures))
            {
                Texture2D[] texture2Ds = new Texture2D[MaxTextureCache];

                ImpostorBaker.ImpostorSaveDescription saveDesc = new ImpostorBaker.ImpostorSaveDescription
                {
                    textureAtlasesPath = texturePath,
                    textureNamePrefix = textureNamePrefix
                };

                // Save textures
                ImpostorBaker.SaveTexturesToDisk(saveDesc, settings, textures, ref texture2Ds);
            }

            // Runs whether or not the bake succeeded, so render textures from a failed bake are
            // released too.
            for (int i = 0; i < textures.Length; i++)
            {
                if (textures[i] != null)
                {
                    GraphicsHelper.DisposeRenderTexture(ref textures[i]);
                }
            }

            ImpostorBakerMeshRendererResult result = new ImpostorBakerMeshRendererResult();
            // The centre is stored relative to the pivot rather than in world space, and both
            // values are read back after the baker calls.
            result.meshCenter = description.offset;
            result.meshRadius = description.size.radius;
            return result;
        }
    }
}
