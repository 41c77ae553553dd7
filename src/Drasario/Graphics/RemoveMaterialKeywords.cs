/*
 * A component whose RemoveKeywords method, marked with ShowMethod, disables each listed non-empty
 * shader keyword on each non-null listed material; it does nothing if either array is unassigned.
 */
using Drasario.Common;
using UnityEngine;

namespace Drasario.Graphics
{

[UseLegacyInspector]
public class RemoveMaterialKeywords : MonoBehaviour
{
    [SerializeField]
    private string[] _keywords;
    [SerializeField]
    private Material[] _materials;

    [ShowMethod]
    public void RemoveKeywords()
    {
        if (_keywords == null || _materials == null)
            return;
        for (int i = 0; i < _materials.Length; ++i)
        {
            Material material = _materials[i];
            if (material == null)
                continue;

            for (int j = 0; j < _keywords.Length; ++j)
            {
                string keyword = _keywords[j];
                if (!string.IsNullOrEmpty(keyword))
                    material.DisableKeyword(keyword);
            }
        }
    }
}

}
