/*
 * Keeps one instance of every spawn system, keyed by seed type, and routes cooked seed data to
 * them. The registry is built lazily by reflection on first use, and the component type checks
 * cache merged lists drawn from it. Loading copies cooked bytes into a single stream, created in
 * OnEnable and owned by this singleton. It then reads typed blocks one after another, hands each
 * to the matching system, and adds the seeds it returns to the caller's SpawnSeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using Drasario.Graphics;
using Drasario.Streaming;
using Drasario.Common;
using UnityEngine;
using Drasario.Serialization;
using BinaryWriter = System.IO.BinaryWriter;
using Unity.Collections;

namespace Drasario.Terrain
{
    public class WorldSpawnSystemsSingleton : TrueSingleton<WorldSpawnSystemsSingleton>
    {
        #region INITIALIZATION

        //COOK_INPUT_DATA_LAST_VERSION of data to be cooked
        public const byte COOK_INPUT_DATA_LATEST_VERSION = 0;
        public const byte COOK_OUTPUT_DATA_LATEST_VERSION = 0;

        #endregion

        #region WORLD SPAWN SYSTEM API

        /// <summary>
        /// All classes inheriting from WorldSpawnSystem
        /// </summary>
        private Dictionary<Type, WorldSpawnSystem> _spawnSystems;
        /// <summary>
        /// Reading this property builds the registry if needed, unlike TryGetSpawnSeedsEnumerator,
        /// which reads the field directly.
        /// </summary>
        public Dictionary<Type, WorldSpawnSystem> SpawnSystems
        {
            get
            {
                if (_spawnSystems == null)
                    BuildSpawnSystemsDictionary();

                return _spawnSystems;
            }
        }
        /// <summary>
        /// Logs and returns null when the type is null or no system declares it as its seed type.
        /// </summary>
        public WorldSpawnSystem GetSystem(Type systemType)
        {
            if (_spawnSystems == null)
                BuildSpawnSystemsDictionary();

            if (systemType!=null && _spawnSystems.ContainsKey(systemType))
            {
                return _spawnSystems[systemType];
            }
            else
            {
                IDrasarioLogger.LogError<TerrainTags.CookTerrainTags>("Given key does not exist: " + systemType?.Name);
                return null;
            }
        }

        /// <summary>
        /// Reads _spawnSystems without building it, so SpawnSystems, GetSystem or a component check
        /// must have run first for the result to list the systems.
        /// </summary>
        public bool TryGetSpawnSeedsEnumerator(ref IEnumerable<KeyValuePair<Type, WorldSpawnSystem>> dictionnary)
        {
            dictionnary = _spawnSystems.AsEnumerable();
            return dictionnary != null;
        }

        /// <summary>
        /// Transform and ConvertToEntity are always authorised, on top of whatever each system
        /// adds.
        /// </summary>
        private static readonly List<Type> DEFAULT_AUTHORISED_COMPONENT_TYPES = new List<Type>() { typeof(Transform), typeof(Unity.Entities.ConvertToEntity) };

        private List<Type> _convertibleComponents;
        /// <summary>
        /// The cache is rebuilt when it is null or when its count differs from the system count.
        /// Each rebuild collects each system's non-null convertible type once.
        /// </summary>
        public bool IsComponentConvertible(Type componentType)
        {
            if (_spawnSystems == null)
                BuildSpawnSystemsDictionary();

            if (_convertibleComponents == null || _convertibleComponents.Count != _spawnSystems.Count)
            {
                _convertibleComponents = new List<Type>();
                foreach (KeyValuePair<Type, WorldSpawnSystem> spawnSeed in _spawnSystems)
                {
                    var convertibleComponentType = spawnSeed.Value.GetConvertibleComponentType();
                    if (convertibleComponentType != null && !_convertibleComponents.Contains(convertibleComponentType))
                    {
                        _convertibleComponents.Add(convertibleComponentType);
                    }
                }
            }

            return _convertibleComponents.Contains(componentType);
        }

        private List<Type> _authorisedComponents;
        /// <summary>
        /// The merged list is built once from the defaults plus each system's non-null authorised
        /// types, without duplicates. It is never rebuilt, so later changes to a system's list are
        /// not seen.
        /// </summary>
        public bool IsComponentAuthorised(Type componentType)
        {
            if (_spawnSystems == null)
                BuildSpawnSystemsDictionary();

            if (_authorisedComponents == null)
            {
                _authorisedComponents = new List<Type>(DEFAULT_AUTHORISED_COMPONENT_TYPES);
                foreach (KeyValuePair<Type, WorldSpawnSystem> spawnSeed in _spawnSystems)
                {
                    var authorisedComponents = spawnSeed.Value.GetAuthorisedComponents();
                    if (authorisedComponents != null)
                    {
                        for (int i =0; i < authorisedComponents.Count;++i)
                        {
                            Type authorisedComponent = authorisedComponents[i];
                            if (authorisedComponent != null && !_authorisedComponents.Contains(authorisedComponent))
                            {
                                _authorisedComponents.Add(authorisedComponent);
                            }
                        }
                    }
                }
            }

            return _authorisedComponents.Contains(componentType);
        }



        #endregion

        #region LIFE CYCLE

        private MemoryStream _memoryStream;
        private BinaryReader _binaryReader;

        /// <summary>
        /// Every load reuses this stream and reader, so each load overwrites the bytes of the
        /// previous one.
        /// </summary>
        protected override void OnEnable()
        {
            _memoryStream = new MemoryStream();
            _binaryReader = new BinaryReader(_memoryStream);

            base.OnEnable();
        }

        protected override void OnNullify()
        {
            _binaryReader.Close();
            _memoryStream.Close();
            _binaryReader.Dispose(); _binaryReader.Dispose();

            base.OnNullify();
        }

        #endregion
        #region LOADING

        /// <summary>
        /// SetLength drops any longer previous contents before the copy. The copy leaves the
        /// position at the end, and ReadCookOutputData rewinds it.
        /// </summary>
        public void LoadCookOutputData(ref SpawnSeeds spawnSeeds, byte[] data)
        {
            _memoryStream.SetLength(data.Length);
            _memoryStream.Position = 0;
            _memoryStream.Write(data, 0, data.Length);
            ReadCookOutputData(ref spawnSeeds);
        }

        /// <summary>
        /// SetLength grows the stream's buffer to at least data.Length, so the raw copy into
        /// GetBuffer fits. The position is left as is because the read rewinds first.
        /// </summary>
        public unsafe void LoadCookOutputData(ref SpawnSeeds spawnSeeds, NativeArray<byte> data)
        {
            _memoryStream.SetLength(data.Length);
            fixed (byte* ptr = _memoryStream.GetBuffer())
            {
                Unity.Collections.LowLevel.Unsafe.UnsafeUtility.MemCpy(ptr, Unity.Collections.LowLevel.Unsafe.NativeArrayUnsafeUtility.GetUnsafeReadOnlyPtr(data), data.Length);
            }
            
            ReadCookOutputData(ref spawnSeeds);
        }

        /// <summary>
        /// The stream holds one version byte, then blocks until its end; each block is a type name
        /// string followed by that system's own block. Only blocks whose type resolves to a system
        /// are loaded and added to spawnSeeds.
        /// </summary>
        private void ReadCookOutputData(ref SpawnSeeds spawnSeeds)
        {
            _memoryStream.Position = 0;
            byte cookOutputDataVersion = _binaryReader.ReadByte();

            while (_binaryReader.BaseStream.Position < _binaryReader.BaseStream.Length)
            {
                Type seedTypeCooked = ReadType(_binaryReader);
                WorldSpawnSystem worldSpawnSystem = WorldSpawnSystemsSingleton.Instance.GetSystem(seedTypeCooked);

                if (worldSpawnSystem != null)
                {
                    List<ISpawnSeedBase> seeds = null;
                    worldSpawnSystem.LoadCookOutputData(ref seeds, _binaryReader);

                    /* Add element to dictionnary */
                    spawnSeeds.AddSpawnSeeds(seedTypeCooked, seeds);
                }
            }
        }

        /// <summary>
        /// Replaces the static collision seed list with an empty one.
        /// </summary>
        public void ResetCollisionSeeds(ref SpawnSeeds spawnSeeds)
        {
            spawnSeeds.SetSpawnSeeds<MultiInstanceStaticCollisionSpawnSeed>(new List<MultiInstanceStaticCollisionSpawnSeed>());
        }

        public void ClearSeedsByScene(ref SpawnSeeds spawnSeeds, string sceneGUID)
        {
            
        }

        #endregion

        #region COOK HELPERS

        public void CookDataBakeGraphicsSeed(ref SpawnSeeds seeds, PrefabInstanceSpawnSeed seed, TerrainBigFile terrainBigFile)
        {
        }

        #endregion

        #region COOK HELPERS

        /// <summary>
        /// Write and read type using a single string.
        /// </summary>
        private Type ReadType(BinaryReader binaryReader)
        {
            // The name is a length-prefixed string as written by WriteType. Type.GetType with a
            // name that isn't assembly-qualified resolves only types in the calling assembly or
            // the core library, and returns null otherwise, which GetSystem then logs.
            return Type.GetType(binaryReader.ReadString());
        }
        private void WriteType(BinaryWriter binaryWriter, Type type)
        {
            binaryWriter.Write(type.FullName);
        }

        #endregion

        #region HELPERS

        /// <summary>
        /// Scans only the assembly that declares WorldSpawnSystem for concrete subclasses, and
        /// creates each with its parameterless constructor. Dictionary.Add throws if two systems
        /// return the same seed type.
        /// </summary>
        private void BuildSpawnSystemsDictionary()
        {
            _spawnSystems = new Dictionary<Type, WorldSpawnSystem>();

            Type baseType = typeof(WorldSpawnSystem);
            var derivedTypes = Assembly.GetAssembly(baseType).GetTypes()
                .Where(t => t.IsClass && !t.IsAbstract && baseType.IsAssignableFrom(t));

            foreach (var derivedType in derivedTypes)
            {
                WorldSpawnSystem spawnSystemInstance = (WorldSpawnSystem)Activator.CreateInstance(derivedType);

                /* Add element to dictionnary */
                _spawnSystems.Add(spawnSystemInstance.GetSeedType(), spawnSystemInstance);
            }
        }

        #endregion
    }

    #region DRASARIO LOGGER

    /// <summary>
    /// Empty tag type passed as the generic argument of IDrasarioLogger.LogError to group spawn
    /// messages.
    /// </summary>
    public class WorldSpawnManagerTags : ILoggerTag
    { }

    #endregion
}
