/*
 * ScriptableObject asset, creatable from the asset menu, storing positions, rotations and scales
 * as three separate lists.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Drasario.Common
{
    [CreateAssetMenu(fileName = "PointCloud", menuName = "Assets/Create/Drasario/Common/PointCloud")]
    public class PointCloud : ScriptableObject
    {
        public List<Vector3> positions = new List<Vector3>();
        public List<Quaternion> rotations = new List<Quaternion>();
        public List<Vector3> scales = new List<Vector3>();
    }
}
