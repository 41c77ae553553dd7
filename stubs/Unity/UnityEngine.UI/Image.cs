// Stand-in for Unity's UI package (UnityEngine.UI.Image): not the engine; the sprite, type and fill amount held as
// set (the fill amount clamped to 0..1); nothing is drawn.
namespace UnityEngine.UI
{
    /// <summary>
    /// The mesh stays Graphic's plain full-rect quad whatever the sprite, type or fill amount.
    /// Unity's Image builds sliced, tiled and filled geometry with sprite UVs.
    /// </summary>
    public class Image : MaskableGraphic
    {
        public enum Type
        {
            Simple = 0,
            Sliced = 1,
            Tiled = 2,
            Filled = 3,
        }

        [SerializeField] private Sprite m_Sprite;
        [SerializeField] private Type m_Type = Type.Simple;
        [Range(0, 1)] [SerializeField] private float m_FillAmount = 1.0f;

        protected Image() { }

        public Sprite sprite
        {
            get => m_Sprite;
            set
            {
                if (ReferenceEquals(m_Sprite, value)) return;
                m_Sprite = value;
                SetAllDirty();
            }
        }

        public Type type
        {
            get => m_Type;
            set { if (m_Type == value) return; m_Type = value; SetVerticesDirty(); }
        }

        public float fillAmount
        {
            get => m_FillAmount;
            set
            {
                float v = Mathf.Clamp01(value);
                if (m_FillAmount == v) return;
                m_FillAmount = v;
                SetVerticesDirty();
            }
        }

        public override Texture mainTexture
        {
            get
            {
                if (m_Sprite != null) return m_Sprite.texture;
                if (material != null && material.mainTexture != null) return material.mainTexture;
                return s_WhiteTexture;
            }
        }
    }
}
