/*
 * Narrows the asset library base to ScriptableObject elements and adds no members.
 */
using UnityEngine;

namespace Drasario.Common
{
    public abstract class SerializableScriptableObjectLibrary<T_element> : SerializableAssetLibrary<T_element> where T_element : ScriptableObject
    {
    }
}
