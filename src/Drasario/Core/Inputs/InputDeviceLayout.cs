/*
 * Asset type holding a single public Name string and nothing else.
 */
using UnityEngine;

namespace Drasario.Core.Inputs
{
    public class InputDeviceLayout : ScriptableObject
    {
        #region Member Accessors

        public string Name;

        #endregion
    }
}
