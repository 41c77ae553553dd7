/*
 * Serialized snapshot settings: the pixel size, 512x256 by default and exposed as a Vector2, and
 * the path of the default snapshots, which the manager returns.
 */
using UnityEngine;

namespace Drasario.Racing.Vehicle.VehicleSnapshot
{
    [System.Serializable]
    public class VehicleSnapshotSettings
    {
        [SerializeField] private Vector2Int _snapshotSize = new Vector2Int(512, 256);
        public Vector2 SnapshotSize => _snapshotSize;


        [SerializeField] private string _defaultSnapshotsPath = "GUI/SpritesBundles/Vehicles";
        public string DefaultSnapshotsPath => _defaultSnapshotsPath;
    }
}
