namespace Drasario.CoreUI.Animation
{
    /// <summary>
    /// Property paths matching the serialized field names used when binding animation curves; a
    /// path that no longer matches binds to nothing.
    /// </summary>
    public static class AnimationFieldsNames
    {
        public static class Transform
        {
            /// <summary>
            /// Path relative to <see cref="UnityEngine.Transform"/> in which the property localPosition is stored.
            /// </summary>
            public class LocalPosition
            {
                /// <summary>
                /// Transform paths use the public property names without the m_ prefix.
                /// </summary>
                public const string X = "localPosition.x";
                public const string Y = "localPosition.y";
                public const string Z = "localPosition.z";
            }
        }

        public static class RectTransform
        {
            /// <summary>
            /// Path relative to <see cref="UnityEngine.RectTransform"/> in which the property anchoredPosition is stored.
            /// </summary>
            public class AnchoredPosition
            {
                /// <summary>
                /// RectTransform position and size are addressed by their serialized m_ field
                /// names.
                /// </summary>
                public const string X = "m_AnchoredPosition.x";
                public const string Y = "m_AnchoredPosition.y";
            }

            /// <summary>
            /// Path relative to <see cref="UnityEngine.RectTransform"/> in which the property sizeDelta is stored.
            /// </summary>
            public class SizeDelta
            {
                public const string X = "m_SizeDelta.x";
                public const string Y = "m_SizeDelta.y";
            }

            /// <summary>
            /// Path relative to <see cref="UnityEngine.RectTransform"/> in which the property localEulerAngles is stored.
            /// </summary>
            public class LocalEulerAngles
            {
                /// <summary>
                /// Rotation and scale use the same paths as on a plain Transform.
                /// </summary>
                public const string X = "localEulerAngles.x";
                public const string Y = "localEulerAngles.y";
                public const string Z = "localEulerAngles.z";
            }

            /// <summary>
            /// Path relative to <see cref="UnityEngine.RectTransform"/> in which the property localScale is stored.
            /// </summary>
            public class LocalScale
            {
                public const string X = "localScale.x";
                public const string Y = "localScale.y";
                public const string Z = "localScale.z";
            }
        }

        /// <summary>
        /// Paths are relative to the component holding the field, so the curve must target that
        /// component type.
        /// </summary>
        public static class Graphic
        {
            /// <summary>
            /// Path relative to <see cref="UnityEngine.UI.Graphic"/> in which the property color is stored.
            /// </summary>
            public class Color
            {
                /// <summary>
                /// Colour channels are animated one at a time, each as its own float curve.
                /// </summary>
                public const string R = "m_Color.r";
                public const string G = "m_Color.g";
                public const string B = "m_Color.b";
                public const string A = "m_Color.a";
            }
        }

        public static class TextMeshProUGUI
        {
            /// <summary>
            /// This path is for TextMeshPro's font colour field, distinct from the Graphic colour
            /// field.
            /// </summary>
            public class FontColor
            {
                public const string R = "m_fontColor.r";
                public const string G = "m_fontColor.g";
                public const string B = "m_fontColor.b";
                public const string A = "m_fontColor.a";
            }
        }

        public static class CanvasGroup
        {
            /// <summary>
            /// The canvas group has a single float, so there is no per-axis class here.
            /// </summary>
            public const string Alpha = "m_Alpha";
        }
    }
}
