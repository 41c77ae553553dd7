/*
 * ScriptableObject asset holding the folder name that the save module appends to the persistent
 * data path.
 */
using UnityEngine;

namespace Drasario.Game.PhotoMode
{
    public class PhotoModeSaveModuleSettings : ScriptableObject
    {
        [SerializeField]
        private string _folderName = string.Empty;
        
        public string FolderName => _folderName;
    }
}
