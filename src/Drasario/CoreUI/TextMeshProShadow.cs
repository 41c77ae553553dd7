/*
 * Holds a shadow color and offset for TextMeshPro text and builds shadow geometry from character
 * vertices. ModifyVertices doubles the vertex array, moving the original vertices to the back half
 * and putting offset, recolored copies in the front half. Changing the color or distance asks the
 * cached text mesh, when set, to rebuild.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Drasario.CoreUI
{
    [AddComponentMenu("UI/Effects/TextMeshProShadow", 14)]
    public class TextMeshProShadow : UIBehaviour
    {
        [SerializeField]
        private Color _effectColor = new Color(0f, 0f, 0f, 0.5f);

        [SerializeField]
        private Vector2 _effectDistance = new Vector2(1f, -1f);

        protected TextMeshProShadow()
        {
        }

        /// <summary>
        /// Copies the fields directly, bypassing the EffectDistance clamp and the mesh dirtying.
        /// </summary>
        public void ImportSettingsFromShadow(Shadow shad)
        {
            _effectDistance = shad.effectDistance;
            _effectColor = shad.effectColor;
        }

        private TextMeshProUGUI _textMesh;

        protected TextMeshProUGUI TextMesh
        {
            get { return _textMesh; }
        }

        /// <summary>
        /// The color for the effect
        /// </summary>
        public Color EffectColor
        {
            get { return _effectColor; }
            set
            {
                _effectColor = value;
                FlagMeshDirty();
            }
        }

        /// <summary>
        /// How far is the shadow from the graphic.
        /// </summary>
        public Vector2 EffectDistance
        {
            get { return _effectDistance; }
            set
            {
                // Each component is clamped to [-600, 600], so (700, -5) becomes (600, -5); an
                // unchanged result then returns without dirtying the mesh.
                if (value.x > 600)
                {
                    value.x = 600;
                }

                if (value.x < -600)
                {
                    value.x = -600;
                }

                if (value.y > 600)
                {
                    value.y = 600;
                }

                if (value.y < -600)
                {
                    value.y = -600;
                }

                if (_effectDistance == value)
                {
                    return;
                }

                _effectDistance = value;
                FlagMeshDirty();
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            _textMesh = null;
        }

        /// <summary>
        /// Expects the first characterCount × 4 vertices to be the text quads; Array.Resize keeps
        /// that prefix while sizing the array to twice the count. For 3 characters, the 12 source
        /// vertices become a 24-element array with shadows in 0–11 and the text in 12–23.
        /// </summary>
        protected void ApplyShadow(ref UIVertex[] verts, Color32 color, float x, float y, int characterCount)
        {
            UIVertex vt;
            int vertCountPerCharacter = characterCount * 4;
            int vertCount = vertCountPerCharacter * 2;
            if (verts.Length != vertCount)
            {
                Array.Resize(ref verts, vertCount);
            }

            for (int i = 0; i < vertCountPerCharacter; ++i)
            {
                vt = verts[i];
                Vector3 position = vt.position;
                position.x += x;
                position.y += y;
                vt.position = position;
                vt.color = color;
                // vt is a struct copy, so verts[i] still holds the unshifted vertex when it is
                // copied to the back half, before slot i is overwritten.
                verts[i + vertCountPerCharacter] = verts[i];
                verts[i] = vt;
            }
        }

        public void ModifyVertices(ref UIVertex[] verts, int characterCount)
        {
            ApplyShadow(ref verts, EffectColor, EffectDistance.x, EffectDistance.y, characterCount);
        }

        private void FlagMeshDirty()
        {
            if (TextMesh != null)
            {
                TextMesh.SetAllDirty();
            }
        }
    }
}
