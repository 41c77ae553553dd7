/*
 * Base for paint modes: each subclass names one PaintMode, and ApplySettings switches the
 * material's mode keywords to match it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Racing.Catalogs
{
    public abstract class IPaintSettingsMode
    {
        public abstract PaintMode GetMode();

        public virtual void ApplySettings(ref Material material)
        {
            EnableMode(GetMode(), ref material);
        }

        private static readonly Dictionary<PaintMode, string> PAINT_MODE_KEYWORDS = new()
        {
            {PaintMode.Bright, "_MODE_BRIGHT"},
            {PaintMode.Matte, "_MODE_MATTE"},
            {PaintMode.Carbon, "_MODE_CARBON"},
        };
        
        protected static void EnableMode(PaintMode mode, ref Material material)
        {
            // Every listed keyword is visited, so keywords left on by an earlier mode are turned
            // off; for Matte, _MODE_MATTE is enabled and _MODE_BRIGHT and _MODE_CARBON are
            // disabled.
            foreach (KeyValuePair<PaintMode, string> pair in PAINT_MODE_KEYWORDS)
            {
                if (mode.Equals(pair.Key))
                {
                    material.EnableKeyword(pair.Value);
                }
                else
                {
                    material.DisableKeyword(pair.Value);
                }
            }
        }
    }
}
