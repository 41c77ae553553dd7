/*
 * Keeps a static table that maps a GameObject or Renderer key to outline settings, which hold a
 * color and per-renderer shader pass indices. The table is created on the first AddGameObject or
 * AddRenderer call. Both add methods fill their pass arrays through SetRendererSetting. SetColor
 * and Remove look entries up by the same key, and both return without effect while the table is
 * still null. The table is exposed through InternalOutlinedObjects.
 */
using System.Collections;
using UnityEngine;

using Drasario.Common;

namespace Drasario.Graphics.PostProcessing
{
    public static class OutlineManager
    {
        /// <summary>
        /// Pass name that SetRendererSetting looks up on each shared material.
        /// </summary>
        private const string ShaderPassName = "Outline";

        /// <summary>
        /// Starts at 3 and is shared by every caller; DilationCount reads it and SetDilatationCount
        /// is the only method that changes it.
        /// </summary>
        [SerializeField, Min(0)] 
        private static int _dilatationCount = 3;

        /// <summary>
        /// Null until the first add. Keys are GameObject or Renderer references and values are
        /// OutlineSettings.
        /// </summary>
        private static Hashtable _outlinedObjects = null;
        public static Hashtable InternalOutlinedObjects => _outlinedObjects;

        /// <summary>Gets the dilatation count.</summary>
        public static int DilationCount
        {
            get
            {
                return _dilatationCount;
            }
        }

        public static void SetDilatationCount(int count)
        {
            // Mathf.Max sets a floor of 0 on the stored value, so a negative request becomes 0.
            _dilatationCount = Mathf.Max(count, 0);
        }

        /// <summary>
        /// Fills settings in place with one pass index per shared material slot, in the same order,
        /// so ShaderPasses[i] belongs to sharedMaterials[i].
        /// </summary>
        private static void SetRendererSetting(ref OutlinePostProcessModule.DrawRendererSettings settings, Renderer renderer)
        {
            Material[] sharedMaterials = renderer.sharedMaterials;
            int[] shaderPasses = new int[sharedMaterials.Length];

            // The tag or a material's DisableDrasarioOutline tag set to "true" marks the pass as
            // -2; a material with no Outline pass gets FindPass's -1.
            bool isTagDisabled = renderer.tag.Contains("DisableDrasarioOutline");
            for (int sharedMaterialIdx = 0; sharedMaterialIdx < sharedMaterials.Length; sharedMaterialIdx++)
            {
                // The renderer tag is tested with Contains, so any tag that includes the text
                // disables every slot. The material tag is lowered first, so "True" also counts,
                // and a material without the tag returns an empty string and falls through to
                // FindPass.
                if ((isTagDisabled) ||
                    ((sharedMaterials[sharedMaterialIdx].GetTag("DisableDrasarioOutline", false)).ToLower() == "true"))
                {
                    shaderPasses[sharedMaterialIdx] = -2;
                }
                else
                {
                    shaderPasses[sharedMaterialIdx] = sharedMaterials[sharedMaterialIdx].FindPass(ShaderPassName);
                }
            }

            settings.Renderer      = renderer;
            settings.ShaderPasses  = shaderPasses;
        }

        /// <summary>
        /// GetComponentsInChildren includes the object itself and, by default, only active
        /// renderers. An object with no renderers still gets an entry with an empty array.
        /// Hashtable.Add throws if the key is already present, so an object must be removed before
        /// it is added again.
        /// </summary>
        public static void AddGameObject(GameObject gameObject, Color color)
        {
            if (_outlinedObjects == null)
            {
                _outlinedObjects = new Hashtable();
            }

            Renderer[] rendererList = gameObject.GetComponentsInChildren<Renderer>();

            var tempRendererSettings = new OutlinePostProcessModule.DrawRendererSettings[rendererList.Length];
            for (int rendererIdx = 0; rendererIdx < rendererList.Length; rendererIdx++)
            {
                SetRendererSetting(ref tempRendererSettings[rendererIdx], rendererList[rendererIdx]);
            }

            var outlineSettings = new OutlinePostProcessModule.OutlineSettings()
            {
                RendererSettings = tempRendererSettings,
                Color = color,
            };

            _outlinedObjects.Add(gameObject, outlineSettings);
        }

        /// <summary>
        /// Keys the entry on the Renderer itself, so it is separate from any entry keyed on that
        /// renderer's GameObject.
        /// </summary>
        public static void AddRenderer(Renderer renderer, Color color)
        {
            var tempRendererSetting = new OutlinePostProcessModule.DrawRendererSettings();
            SetRendererSetting(ref tempRendererSetting, renderer);

            var outlineSettings = new OutlinePostProcessModule.OutlineSettings()
            {
                RendererSettings = new[] { tempRendererSetting },
                Color = color,
            };

            if (_outlinedObjects == null)
            {
                _outlinedObjects = new Hashtable();
            }

            _outlinedObjects.Add(renderer, outlineSettings);
        }

        /// <summary>
        /// A missing table returns silently, while a missing key is logged as an error before
        /// returning.
        /// </summary>
        public static void SetColor(Object key, Color color)
        {
            if (_outlinedObjects == null)
            {
                return;
            }

            if (! _outlinedObjects.ContainsKey(key))
            {
                IDrasarioLogger.LogError<GraphicsLogTag>("OutlineManager", "Trying to set the color of an object that is not present.", null);
                return;
            }
            
            var outlineSettings = (OutlinePostProcessModule.OutlineSettings)_outlinedObjects[key];
            outlineSettings.Color = color;
        }

        /// <summary>
        /// Hashtable.Remove does nothing for a key that is not present, so removing the same key
        /// twice has no further effect.
        /// </summary>
        public static void Remove(Object key)
        {
            if (_outlinedObjects == null)
            {
                return;
            }
            _outlinedObjects.Remove(key);
        }
    }
}
