/*
 * On enable, builds a lookup from each character to its UV rectangle in a square glyph atlas. The
 * atlas has _subdivision cells per side, and characters fill it row by row from the top-left cell
 * in the order of _characters.
 */
using System.Collections.Generic;
using Drasario.Common;
using UnityEngine;

namespace Drasario.Racing.Rendering
{
    [CreateAssetMenu(fileName = "NumberPlateSettings", menuName = "Drasario/Cars/NumberPlateSettings", order = 0)]
    public class NumberPlateSettings : ScriptableObject
    {
        [SerializeField]
        string _name = "";
        [HideInInspector]
        public string Name => _name;

        [SerializeField]
        int _subdivision = 1;
        [SerializeField]
        string _characters = "";
        private Dictionary<char, Rect> _uvs;

        public Dictionary<char, Rect> Uvs => _uvs;

        private void OnEnable()
        {
            _uvs = new Dictionary<char, Rect>();

            // _subdivision must be positive: with 0, the integer modulo below throws for any
            // non-empty _characters.
            Vector2 step = new Vector2(1.0f / _subdivision, 1.0f / _subdivision);

            int length = _characters.Length;

            for (int characterIndex = 0; characterIndex < length; characterIndex++)
            {
                char character = _characters[characterIndex];

                // A repeated character keeps its first cell, but its index is still used up, so
                // the characters after it keep their grid positions.
                if (_uvs.ContainsKey(character))
                {
                    Drasario.Common.Logger.LogWarning(GetType().Name, "Duplicated character '" + character + "' in " + name + ", it will be ignored");
                    continue;
                }

                int x = characterIndex % _subdivision;
                int y = (characterIndex - x) / _subdivision;

                // Example with _subdivision 4: index 5 gives x 1 and y 1, so the rect starts at
                // (0.25, 0.5) with size 0.25. UV y counts up from the bottom, and row 0 is the top
                // row.
                Vector2 pos = new Vector2((float)x / _subdivision, 1 - ((float)y / _subdivision) - step.y);

                _uvs[character] = new Rect(pos, step);
            }
        }
    }
}
