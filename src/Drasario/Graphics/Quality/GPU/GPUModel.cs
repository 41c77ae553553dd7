/*
 * Describes one GPU model as a set of space-separated name fragments, plus the tag to turn on when
 * a hardware string contains all of them.
 */
using System;
using Drasario.Common.Quality;
using UnityEngine;

namespace Drasario.Graphics.Quality.GPU
{
    [Serializable]
    public class GPUModel
    {
        public ContextualTag TagWhenIdentified => _tagWhenIdentified;

        [SerializeField]
        [Tooltip("Identifiers of that model, so we can System specs to know if this is the one. Separate each identifier with a space.")]
        private string _identifiers = "";
        
        [SerializeField]
        [Tooltip("This tag will be activated if this model is identified as the current one")]
        private ContextualTag _tagWhenIdentified = new ContextualTag();
        
        public override string ToString()
        {
            return $"{_identifiers} = {_tagWhenIdentified}";
        }

        public bool Matches(string graphicsDeviceHardware)
        {
            // Splitting on single spaces turns "Adreno 650" into two tokens. A double space or an
            // empty field yields an empty token, which Contains treats as present.
            string[] identifiers = _identifiers.Split(' ');
            if (identifiers.Length > 0)
            {
                // Are all identifiers inside the GraphicsDevice's name and version
                for (int index = 0; index < identifiers.Length; index++)
                {
                    // Every token must appear somewhere in the string, in any order and case:
                    // "Adreno 650" matches "Qualcomm ADRENO (TM) 650".
                    if (!graphicsDeviceHardware.ToLower().Contains(identifiers[index].ToLower()))
                    {
                        return false;
                    }
                }
                return true;
            }

            return false;
        }
    }
}
