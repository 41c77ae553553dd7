/*
 * Stores placement settings for field props in a spawn library: spacing between props and between
 * columns, each with a random amount, plus a placement type. Nothing here places props; the values
 * are only exposed through properties for other code to read. Spawn and Unspawn just log an error
 * and return, and Cleanup and Reset are empty.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Serialization;
using UnityEngine;
using UnityEngine.Rendering;
using Drasario.Terrain;
using Drasario.GCU3;
using Drasario.Core.Game;
using UnityEngine.AddressableAssets;

namespace Drasario.GCU3
{
    [System.Serializable]
    [CreateAssetMenu(fileName = "FieldAssetLibrary", menuName = "Drasario/Terrain/Spawn libraries/Field asset library", order = 0)]
    public class FieldAssetLibrary : PrefabSpawnAssetLibrary
    {
        /// <summary>
        /// The enum is byte-backed with explicit values. Unity saves enums by their number, so
        /// changing a number remaps the placement type of assets already saved.
        /// </summary>
        public enum E_PlacementType : byte
        {
            Random = 0,
            Column = 1,
            Row = 2,
            Slope = 3,
        }

        [SerializeField]
        private float    _propsSpacing = 1.0f;

        /// <summary>
        /// Defaults are a spacing of 1 with a random amount of 0.15, for both props and columns.
        /// </summary>
        [SerializeField]
        private float    _propsSpacingRandom = 0.15f;

        [SerializeField]
        private float    _columnSpacing = 1.0f;

        [SerializeField]
        private float    _columnSpacingRandom = 0.15f;

        /// <summary>
        /// The field has no initializer, so it defaults to Random, the enum's zero value.
        /// </summary>
        [SerializeField]
        private E_PlacementType    _placementType;


        #region Properties 
        public float        PropsSpacing => _propsSpacing;
        public float        PropsSpacingRandom => _propsSpacingRandom;
        public float        ColumnSpacing => _columnSpacing;
        public float        ColumnSpacingRandom => _columnSpacingRandom;
        public E_PlacementType PlacementType => _placementType;
        #endregion

        /// <inheritdoc cref="Spawn(Transform, ISpawnSeedBase)"/>
        public override int Spawn(Transform parent, ISpawnSeedBase seed)
        {
            // Returns 0 after logging, so callers get no instance from this library.
            IDrasarioLogger.LogError<TerrainTags>(GetType().Name,
                $"Spawn shouldn't be called for the {nameof(FieldAssetLibrary)}. Spawn is Handled through the {nameof(MultiInstanceSpawnSeed)} and cluster instancing. The standard seeds that points to a {nameof(FieldAssetLibrary)} should have been used during cooking and removed.");
            return 0;
        }

        /// <inheritdoc cref="Unspawn(int)"/>
        public override void Unspawn(int instanceHandle)
        {
            // Only logs the error; the handle is ignored.
            IDrasarioLogger.LogError<TerrainTags>(GetType().Name,
                $"Unspawn shouldn't be called for the {nameof(FieldAssetLibrary)}. Spawn is Handled through the {nameof(MultiInstanceSpawnSeed)} and cluster instancing. The standard seeds that points to a {nameof(FieldAssetLibrary)} should have been used during cooking and removed.");
        }

        /// <inheritdoc cref="Cleanup"/>
        public override void Cleanup()
        {
        }

        /// <inheritdoc cref="Reset"/>
        public override void Reset()
        {
        }
    }
}
