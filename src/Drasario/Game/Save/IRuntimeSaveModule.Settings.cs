/*
 * Empty ScriptableObject base that every settings type of a typed save module must derive from.
 */
using UnityEngine;

namespace Drasario.Game.Save
{
    public abstract class ISaveModuleSettings : ScriptableObject
    {
    }
}
