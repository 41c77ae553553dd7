/*
 * Groups spawn seeds by type key in one dictionary, created by whichever method first needs it.
 * Set methods replace the list stored for a type, Add methods append to it, and getters return the
 * stored list itself, or null for a type never added. Serialize visits every spawn system
 * registered in WorldSpawnSystemsSingleton and lets each one write or read the list for its own
 * seed type. A type therefore survives a round trip only if a registered system reports it from
 * GetSeedType.
 */
using System.Collections.Generic;
using System;
using Drasario.Serialization;
using System.Linq;

namespace Drasario.Terrain
{
    public class SpawnSeeds : ISerializable
    {
        /// <summary>
        /// Keyed by the type the caller passes or by T, not by each seed's runtime type. For
        /// example, AddSpawnSeed&lt;ISpawnSeedBase&gt;(decalSeed) files the seed under
        /// ISpawnSeedBase, where a lookup for DecalSpawnSeed will not find it.
        /// </summary>
        private Dictionary<Type, List<ISpawnSeedBase>> _seedDictionnaryInput;

        public void SetSpawnSeeds<T>(List<T> spawnSeeds) where T : ISpawnSeedBase
        {
            // ConvertAll builds a new list, so later changes to the caller's typed list are not
            // seen here.
            List<ISpawnSeedBase> convertedList = spawnSeeds.ConvertAll((p) => (ISpawnSeedBase)p);
            SetSpawnSeeds(typeof(T), convertedList);
        }

        /// <summary>
        /// Stores the given list object itself and replaces any earlier list for the type; a null
        /// list is stored as it is.
        /// </summary>
        public void SetSpawnSeeds(Type type, List<ISpawnSeedBase> spawnSeeds)
        {
            if (_seedDictionnaryInput == null)
            {
                _seedDictionnaryInput = new Dictionary<Type, List<ISpawnSeedBase>>();
            }

            if (!HasSeedType(type))
            {
                _seedDictionnaryInput.Add(type, spawnSeeds);
            }
            else
            {
                _seedDictionnaryInput[type] = spawnSeeds;
            }
        }

        public void SetSpawnSeed(Type type, ISpawnSeedBase spawnSeed)
        {
            if (_seedDictionnaryInput == null)
            {
                _seedDictionnaryInput = new Dictionary<Type, List<ISpawnSeedBase>>();
            }

            if (!_seedDictionnaryInput.ContainsKey(type))
            {
                _seedDictionnaryInput.Add(type, new List<ISpawnSeedBase>());
            }

            _seedDictionnaryInput[type].Add(spawnSeed);
        }

        public void AddSpawnSeeds<T>(List<T> spawnSeeds) where T : ISpawnSeedBase
        {
            // Empty lists are ignored, so no key is created for them.
            if (spawnSeeds.Count == 0) return;
            List<ISpawnSeedBase> convertedList = spawnSeeds.ConvertAll((p) => (ISpawnSeedBase)p);
            AddSpawnSeeds(typeof(T), convertedList);
        }

        public void AddSpawnSeeds(Type type, List<ISpawnSeedBase> spawnSeeds)
        {
            if (spawnSeeds == null || spawnSeeds.Count == 0) return;

            if (_seedDictionnaryInput == null)
            {
                _seedDictionnaryInput = new Dictionary<Type, List<ISpawnSeedBase>>();
            }

            if (!HasSeedType(type))
            {
                // A new type stores the caller's list object itself, so later AddRange calls for
                // that type grow the caller's list.
                _seedDictionnaryInput.Add(type, spawnSeeds);
            }
            else
            {
                // A null entry, which SetSpawnSeeds can leave behind, is replaced rather than
                // appended to.
                if (_seedDictionnaryInput[type] == null)
                {
                    _seedDictionnaryInput[type] = spawnSeeds;
                }
                else
                {
                    _seedDictionnaryInput[type].AddRange(spawnSeeds);
                }
            }
        }

        public void AddSpawnSeed<T>(T spawnSeed) where T : ISpawnSeedBase
        {
            if (_seedDictionnaryInput == null)
            {
                _seedDictionnaryInput = new Dictionary<Type, List<ISpawnSeedBase>>();
            }

            var type = typeof(T);
            if (!_seedDictionnaryInput.ContainsKey(type))
            {
                _seedDictionnaryInput.Add(type, new List<ISpawnSeedBase>());
            }

            _seedDictionnaryInput[type].Add((ISpawnSeedBase)spawnSeed);
        }

        /// <summary>
        /// Returns false while nothing has been stored and the dictionary is still null.
        /// </summary>
        public bool TryGetSpawnSeedsEnumerator(ref IEnumerable<KeyValuePair<Type, List<ISpawnSeedBase>>> dictionnary)
        {
            dictionnary = _seedDictionnaryInput.AsEnumerable();
            return dictionnary != null;
        }

        /// <summary>
        /// Returns the stored list itself, so a caller that modifies it changes this container's
        /// contents.
        /// </summary>
        public List<ISpawnSeedBase> GetSpawnSeedsFromType<T>() where T : ISpawnSeedBase
        {
            if (!HasSeedType<T>())
            {
                return null;
            }

            return _seedDictionnaryInput[typeof(T)];
        }

        public List<ISpawnSeedBase> GetSpawnSeedsFromType(Type type)
        {
            if (!HasSeedType(type))
            {
                return null;
            }

            return _seedDictionnaryInput[type];
        }

        public bool HasSeedType<T>() where T : ISpawnSeedBase
        {
            if (_seedDictionnaryInput == null) return false;
            return _seedDictionnaryInput.ContainsKey(typeof(T));
        }

        public bool HasSeedType(Type type)
        {
            if (_seedDictionnaryInput == null) return false;
            return _seedDictionnaryInput.ContainsKey(type);
        }

        public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            if (_seedDictionnaryInput == null)
            {
                _seedDictionnaryInput = new Dictionary<Type, List<ISpawnSeedBase>>();
            }

            // Every registered system gets one turn, whatever types the dictionary holds; types
            // with no registered system are neither written nor restored.
            var spawnSystems = TrueSingleton<WorldSpawnSystemsSingleton>.Instance.SpawnSystems;
            foreach (var spawnSystem in spawnSystems)
            {
                var worldSpawnSystem = spawnSystem.Value;
                var Type = worldSpawnSystem.GetSeedType();


                List<ISpawnSeedBase> seeds;

                if (serializer.IsWriting())
                {
                    // On write, a type with no stored list is skipped and writes nothing.
                    if (!_seedDictionnaryInput.ContainsKey(Type)) continue;
                    seeds = _seedDictionnaryInput[Type];
                }
                else
                {
                    // On read, each system starts from an empty list, and the list it fills is
                    // stored under its seed type.
                    seeds = new List<ISpawnSeedBase>();
                }

                worldSpawnSystem.SerializeSeeds(ref seeds, serializer, parentDataVersion);

                if (serializer.IsReading())
                {
                    _seedDictionnaryInput.Add(Type, seeds);
                }
            }
        }
    }
}
