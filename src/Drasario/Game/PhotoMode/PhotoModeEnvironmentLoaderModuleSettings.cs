/*
 * Asset holding the ordered environment list; the loader treats index 0 as the default, so the
 * list must not be empty.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Game.PhotoMode
{
    public class PhotoModeEnvironmentLoaderModuleSettings : ScriptableObject
    {
        [SerializeField] List<PhotoModeEnvironment> _environments = new List<PhotoModeEnvironment>();

        public List<PhotoModeEnvironment> Environments => _environments;
    }
}
