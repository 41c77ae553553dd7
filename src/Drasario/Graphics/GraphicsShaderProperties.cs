/*
 * Pushes a serialized list of named values into Unity's global shader state.
 * SetGlobalShaderProperties walks the list in order and calls the Shader.SetGlobal method that
 * matches each entry's type, or toggles a global keyword for booleans. It keeps no state between
 * calls, so the globals reflect the list only as of the last call.
 */
namespace Drasario.Graphics
{
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>
    /// Asset to store graphics properties to be bound at each frame
    /// </summary>
    [CreateAssetMenu(fileName = "GraphicsShaderProperties", menuName = "Drasario/Graphics/SRP/Graphics Shader Properties", order = 0)]
    public class GraphicsShaderProperties : ScriptableObject
    {
        /// <summary>
        /// Entries are applied in list order, so when two entries share a name and a type, the
        /// later one wins.
        /// </summary>
        [SerializeField]
        List<GraphicsProperty> _shaderProperties = new List<GraphicsProperty>();

        public void SetGlobalShaderProperties()
        {
            for (int i = 0; i < _shaderProperties.Count; ++i)
            {
                GraphicsProperty property = _shaderProperties[i];
                // An entry whose type matches no case is skipped with no error.
                switch (property.type)
                {
                    case GraphicsPropertyType.Float:
                        Shader.SetGlobalFloat(property.name, property.floatValue);
                        break;
                    case GraphicsPropertyType.Texture:
                        Shader.SetGlobalTexture(property.name, property.textureValue);
                        break;
                    case GraphicsPropertyType.Int:
                        Shader.SetGlobalInt(property.name, property.intValue);
                        break;
                    case GraphicsPropertyType.Vector:
                        Shader.SetGlobalVector(property.name, property.vectorValue);
                        break;
                    case GraphicsPropertyType.Matrix:
                        Shader.SetGlobalMatrix(property.name, property.matrixValue);
                        break;
                    case GraphicsPropertyType.Color:
                        Shader.SetGlobalColor(property.name, property.colorValue);
                        break;
                    // Booleans set no uniform: the entry's name is used as a global keyword,
                    // enabled when true and disabled when false, which picks shader variants
                    // instead of passing a value.
                    case GraphicsPropertyType.Boolean:
                        if (property.boolValue)
                        {
                            Shader.EnableKeyword(property.name);
                        }
                        else
                        {
                            Shader.DisableKeyword(property.name);
                        }
                        break;
                }
            }
        }
    }
}
