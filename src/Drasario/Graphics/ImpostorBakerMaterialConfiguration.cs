/*
 * A settings asset for baking impostors and building their material. It holds the shader, prefab,
 * output paths, frame graph, bake settings, material suffix, parallax and a list that pairs
 * property kinds with shader property names. ApplyProperty writes one value from a material
 * description into a material under the configured name, picking SetFloat or SetVector by kind.
 * This lets each entry in materialProperties bind one description value to whatever name the
 * shader uses.
 */
using System;
using UnityEngine;

namespace Drasario.Graphics
{
    [CreateAssetMenu(fileName = "ImpostorBakerMaterialConfiguration", menuName = "Drasario/Graphics/Impostor/Material Configuration")]
    public class ImpostorBakerMaterialConfiguration : ScriptableObject
    {
        /// <summary>
        /// Selects which field of ImpostorMaterialDescription ApplyProperty writes and which setter
        /// it uses.
        /// </summary>
        public enum ImpostorMaterialPropertyType
        {
            GridSize,
            ImpostorSize,
            ImpostorCenter,
            Parallax
        }

        [Serializable]
        public struct ImpostorMaterialSettings
        {
            /// <summary>
            /// The range only limits the inspector slider; code that sets the field is not clamped.
            /// </summary>
            [Range(0f, 1f)]
            public float parallax;
        }

        [Serializable]
        public struct ImpostorMaterialProperty
        {
            public ImpostorMaterialPropertyType type;
            /// <summary>
            /// Shader property name passed unchanged to the material setter.
            /// </summary>
            public string name;
        }

        /// <summary>
        /// Not marked Serializable, so it only carries values at run time.
        /// </summary>
        public struct ImpostorMaterialDescription
        {
            public float gridSize;
            public Vector3 impostorSize;
            public Vector3 impostorCenter;
            public float parallax;
        }

        public Shader impostorShader;
        public GameObject impostorPrefab;

        public string materialRelativePath = string.Empty;
        public Framegraph frameGraph;

        public string textureRelativePath = string.Empty;
        public ImpostorBaker.ImpostorBakerSettings settings;

        public string materialSuffix = string.Empty;
        public ImpostorMaterialSettings materialSettings;

        public ImpostorMaterialProperty[] materialProperties;

        /// <summary>
        /// A kind outside the four cases leaves the material unchanged. The Vector3 fields are
        /// widened to a four-component vector with w set to 0.
        /// </summary>
        public static void ApplyProperty(Material material, ImpostorMaterialProperty materialProperty, ImpostorMaterialDescription materialDesc)
        {
            switch (materialProperty.type)
            {
                case ImpostorMaterialPropertyType.GridSize:
                    material.SetFloat(materialProperty.name, materialDesc.gridSize);
                    break;

                case ImpostorMaterialPropertyType.ImpostorSize:
                    material.SetVector(materialProperty.name, materialDesc.impostorSize);
                    break;

                case ImpostorMaterialPropertyType.ImpostorCenter:
                    material.SetVector(materialProperty.name, materialDesc.impostorCenter);
                    break;

                case ImpostorMaterialPropertyType.Parallax:
                    material.SetFloat(materialProperty.name, materialDesc.parallax);
                    break;
            }
        }
    }
}
