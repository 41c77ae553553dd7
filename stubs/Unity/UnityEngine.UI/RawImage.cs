// Stand-in for Unity's UI package (UnityEngine.UI.RawImage): not the engine; a texture held as set.
namespace UnityEngine.UI
{
    /// <summary>
    /// Unlike Unity's RawImage, this stub has no uvRect property.
    /// </summary>
    public class RawImage : MaskableGraphic
    {
        [SerializeField] private Texture m_Texture;

        protected RawImage() { }

        public override Texture mainTexture
        {
            get
            {
                if (m_Texture != null) return m_Texture;
                if (material != null && material.mainTexture != null) return material.mainTexture;
                return s_WhiteTexture;
            }
        }

        public Texture texture
        {
            get => m_Texture;
            set
            {
                if (m_Texture == value) return;
                m_Texture = value;
                SetVerticesDirty();
                SetMaterialDirty();
            }
        }
    }
}
