/*
 * Asset whose CreateModule builds one module each time Setup runs.
 */
using UnityEngine;

namespace Drasario.Core.Inputs
{
    public abstract class IInputManagerModuleSettings : ScriptableObject
    {
        public abstract IInputManagerModule CreateModule();
    }
}
