/*
 * Catalog-wide configuration shared by all vehicle descriptions: the registered constructors,
 * nationalities and vehicle tags. VehicleGameplay resolves each vehicle's constructor and
 * nationality ids through FindConstructor and FindNationality after deserialization. Lookups are
 * linear scans over the lists that return the first entry whose UniqueId matches, so with
 * duplicate ids only the earliest entry is ever found.
 */
using System;
using System.Collections.Generic;
using Drasario.Core;
using Drasario.Core.Catalogs;
using Drasario.Core.FileSystem;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Racing.Catalogs
{
    public class VehicleCatalogConfigurationDescription : IDescription
    {
        [DtdSerializeField]
        private List<VehicleConstructor> _constructorList = new List<VehicleConstructor>();
        [DtdSerializeField]
        private RegisteredTagCollection _tagCollection = new RegisteredTagCollection();
        [DtdSerializeField]
        private List<VehicleNationality> _nationalityList = new List<VehicleNationality>();

        /// <summary>
        /// List of all vehicle _tagCollection registered (unique names)
        /// </summary>
        public RegisteredTagCollection TagCollection => _tagCollection;

        /// <summary>
        /// Returns the serialized list itself, so edits made by callers change what later lookups
        /// see.
        /// </summary>
        public List<VehicleConstructor> Constructors => _constructorList;

        public List<VehicleNationality> Nationalities => _nationalityList;

        /// <summary>
        /// Returns null when nothing matches; VehicleGameplay treats that as an error only if the
        /// id it searched for is not UniqueId.Invalid.
        /// </summary>
        public VehicleConstructor FindConstructor(UniqueId constructorUniqueID)
        {
            foreach (var constructor in _constructorList)
            {
                if (constructor.UniqueId.Equals(constructorUniqueID))
                {
                    return constructor;
                }
            }
            return null;
        }

        public bool ContainsConstructor(int constructorUniqueID)
        {
            foreach (var constructor in _constructorList)
            {
                if (constructor.UniqueId.Equals(constructorUniqueID))
                {
                    return true;
                }
            }

            return false;
        }

        public VehicleNationality FindNationality(UniqueId nationalityUniqueID)
        {
            foreach (var nationality in _nationalityList)
            {
                if (nationality.UniqueId.Equals(nationalityUniqueID))
                {
                    return nationality;
                }
            }
            return null;
        }
    }
}
