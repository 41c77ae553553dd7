/*
 * Carries the outcome of loading a default snapshot: the loaded sprite and a flag telling whether
 * the load succeeded.
 */
using Drasario.Common;
using UnityEngine;

namespace Drasario.Racing.Vehicle.VehicleSnapshot.Helpers
{
    public struct DefaultSnapshotLoadingResult:IDeletable
    {
        public Sprite LoadedSprite;
        public bool IsSuccessFul;

        public DefaultSnapshotLoadingResult(Sprite loadedSprite, bool isSuccessFul)
        {
            LoadedSprite = loadedSprite;
            IsSuccessFul = isSuccessFul;
        }
        
        /// <summary>
        /// Drops only the sprite reference; the success flag keeps its value.
        /// </summary>
        public void Delete()
        {
            LoadedSprite = null;
        }
    }
}
