// Stand-in for the Unity engine (UnityEngine.CanvasRenderer): not the engine; holds the color, material and
// texture it is given and draws nothing.
namespace UnityEngine
{
    [DisallowMultipleComponent]
    public sealed class CanvasRenderer : Component
    {
        Color m_Color = Color.white;
        Material m_Material;
        Texture m_Texture;

        public int materialCount { get; set; }

        public void SetColor(Color color) => m_Color = color;
        public Color GetColor() => m_Color;

        public void SetMaterial(Material material, int index)
        {
            m_Material = material;
            if (materialCount < index + 1) materialCount = index + 1;
        }

        public Material GetMaterial(int index) => m_Material;
        public void SetTexture(Texture texture) => m_Texture = texture;
    }
}
