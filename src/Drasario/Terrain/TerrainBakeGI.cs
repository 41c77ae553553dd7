/*
 * Component that also runs in edit mode and stores an LOD level, default 4; its enable and disable
 * hooks do nothing.
 */
using System.Diagnostics;
using Drasario.Common;
using Drasario.Graphics;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Drasario.Terrain;
using Rect = UnityEngine.Rect;
using Drasario.Graphics.ProceduralPlacement;

namespace Drasario.Terrain
{
    [ExecuteInEditMode]
    public class TerrainBakeGI : MonoBehaviour
    {
        public int _lodLevel = 4;

        void OnEnable()
        {

        }

        void OnDisable()
        {
        }
    }
}
