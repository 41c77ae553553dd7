/*
 * Defines terrain bigfile settings: a ladder of reduced resolutions for decal and detail textures,
 * and a patches-per-tile choice restricted to square counts. It also holds cook flags that pick
 * which kinds of data get cooked, plus a set of absolute node indices.
 */
using Drasario.Graphics;
using Drasario.Streaming.BigFile;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Terrain
{
    public enum DecalAndDetailTextureResolution
    {
        /// <summary>
        /// Each following member names the next halving step, from full resolution down to one
        /// sixteenth.
        /// </summary>
        FullRes,
        HalfRes,
        QuarterRes,
        EighthRes,
        SixteenthRes
    }

    public enum PatchPerTile
    {
        /// <summary>
        /// Every value is a perfect square, n by n patches, running from 1x1 up to 16x16.
        /// </summary>
        PatchPerTile1 = 1,
        PatchPerTile4 = 4,
        PatchPerTile9 = 9,
        PatchPerTile16 = 16,
        PatchPerTile25 = 25,
        PatchPerTile36 = 36,
        PatchPerTile49 = 49,
        PatchPerTile64 = 64,
        PatchPerTile81 = 81,
        PatchPerTile100 = 100,
        PatchPerTile121 = 121,
        PatchPerTile144 = 144,
        PatchPerTile169 = 169,
        PatchPerTile196 = 196,
        PatchPerTile225 = 225,
        PatchPerTile256 = 256,
        /// <summary>
        /// Max shares the value 256 with PatchPerTile256, so both names convert to the same number.
        /// </summary>
        Max = 256
    }

    public struct TerrainBigfileCookOptions
    {
        public bool CookTerrainTiles;
        public bool CookMaterialLibrairies;
        public bool CookPhysicsMaterials;
        public bool CookSpawnedCollisions;
        public bool CookClusterInstancingData;

        public HashSet<int> NodeAbsoluteIndicesToCook;
    }
}
