/*
 * Describes a vehicle's physics as a named list of dynamics entries, one per DynamicsMode, each
 * holding its DynamicsData and a list of context ids. GetDynamicsDataDynamicsMode selects an entry
 * by mode, and the description's post-deserialize and pre-remove hooks forward to every entry's
 * DynamicsData. BuildContextsDataDescription on an entry turns ids into ContextData: it finds
 * every loaded catalog whose descriptions implement IContextDescription, resolves the global
 * configuration's ids first and the entry's own ids second, and logs each id that resolves
 * nowhere. It then drops plain drift contexts when a leveled drift context is also present.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Racing.DynamicsContext;
using Drasario.Serialization;
using Drasario.Vehicle;
using UnityEngine;

namespace Drasario.Racing.Catalogs
{
    public class VehiclePhysicsDescription : IDescription, IPhysicsDescription
    {
        [DtdSerializeField] string _name = "To be rename";
        public string Name => _name;
        
        [DtdSerializeField] List<DynamicsDataDynamicsMode> _dynamicsDatas = new List<DynamicsDataDynamicsMode>();
        public List<DynamicsDataDynamicsMode> DynamicsDatas => _dynamicsDatas;

        /// <summary>
        /// A linear scan where the first entry with the mode wins, so a later duplicate mode is
        /// never returned; returns null when no entry has the mode.
        /// </summary>
        public DynamicsDataDynamicsMode GetDynamicsDataDynamicsMode(DynamicsMode dynamicsMode)
        {
            foreach(var dynamicsData in _dynamicsDatas)
            {
                if (dynamicsData.DynamicsMode == dynamicsMode)
                    return dynamicsData;
            }

            return null;
        }

        /// <summary>
        /// The base hook runs before each entry's DynamicsData hook.
        /// </summary>
        public override void OnPostDeserialize(ICatalog catalog)
        {
            base.OnPostDeserialize(catalog);
            foreach (DynamicsDataDynamicsMode dynamicsDataMode in _dynamicsDatas)
            {
                dynamicsDataMode.OnPostDeserialize();
            }
        }
        
        /// <summary>
        /// Runs in the reverse order of OnPostDeserialize: entries first, then the base hook.
        /// </summary>
        public override void OnPreRemove()
        {
            foreach (DynamicsDataDynamicsMode dynamicsDataMode in _dynamicsDatas)
            {
                dynamicsDataMode.OnPreRemove();
            }
            base.OnPreRemove();
        }

        /// <summary>
        /// Holds one drift context id; IsActive is true only when the id differs from
        /// UniqueId.Invalid, and both constructors used by DynamicsDataDynamicsMode leave it
        /// invalid.
        /// </summary>
        [Serializable]
        public class DriftContextDataConfiguration
        {
            [DtdSerializeField, UniqueIdLinker(typeof(DriftContextDescription))]
            UniqueId _driftContextDescriptionId;
            public bool IsActive => _driftContextDescriptionId != UniqueId.Invalid;
            public UniqueId DescriptionUniqueId => _driftContextDescriptionId;

            public DriftContextDataConfiguration()
            {
                _driftContextDescriptionId = UniqueId.Invalid;
            }
            
            public DriftContextDataConfiguration(UniqueId driftContextDescriptionId)
            {
                _driftContextDescriptionId = driftContextDescriptionId;
            }
        }
        
        /// <summary>
        /// Same shape and IsActive rule as the drift configuration, for a yaw damping context id.
        /// </summary>
        [Serializable]
        public class YawDampingContextDataConfiguration
        {
            [DtdSerializeField, UniqueIdLinker(typeof(YawDampingContextDescription))]
            UniqueId _yawDampingContextDescriptionId;
            public bool IsActive => _yawDampingContextDescriptionId != UniqueId.Invalid;
            public UniqueId DescriptionUniqueId => _yawDampingContextDescriptionId;

            public YawDampingContextDataConfiguration()
            {
                _yawDampingContextDescriptionId = UniqueId.Invalid;
            }
            
            public YawDampingContextDataConfiguration(UniqueId yawDampingContextDescriptionId)
            {
                _yawDampingContextDescriptionId = yawDampingContextDescriptionId;
            }
        }
        
        /// <summary>
        /// Same shape and IsActive rule as the drift configuration, for an air context id.
        /// </summary>
        [Serializable]
        public class AirContextDataConfiguration
        {
            [DtdSerializeField, UniqueIdLinker(typeof(AirContextDescription))]
            UniqueId _airContextDescriptionId;
            public bool IsActive => _airContextDescriptionId != UniqueId.Invalid;
            public UniqueId DescriptionUniqueId => _airContextDescriptionId;

            public AirContextDataConfiguration()
            {
                _airContextDescriptionId = UniqueId.Invalid;
            }
            
            public AirContextDataConfiguration(UniqueId airContextDescriptionId)
            {
                _airContextDescriptionId = airContextDescriptionId;
            }
        }
        
        /// <summary>
        /// A reference to any IContextDescription by id; the parameterless constructor leaves it at
        /// UniqueId.Invalid, which makes IsActive false.
        /// </summary>
        [Serializable]
        public class ContextDataConfiguration
        {
            [DtdSerializeField, UniqueIdLinker(typeof(IContextDescription))]
            UniqueId _contextDescriptionId;
            public bool IsActive => _contextDescriptionId != UniqueId.Invalid;
            public UniqueId ContextDescriptionId => _contextDescriptionId;

            public ContextDataConfiguration()
            {
                _contextDescriptionId = UniqueId.Invalid;
            }
            
            public ContextDataConfiguration(UniqueId contextDescriptionId)
            {
                _contextDescriptionId = contextDescriptionId;
            }

            /// <summary>
            /// Scans every loaded catalog and stops at the first that has the id as an
            /// IContextDescription. It returns that description's text, " -", then its context
            /// data's text; for example, "Drift" and "Data" give "Drift -Data". Returns "Undefined"
            /// when no catalog matches.
            /// </summary>
            public override string ToString()
            {
                foreach (var catalog in BaseSceneSingleton<DatabaseManager>.Instance.Catalogs)
                {
                    if (catalog.GetDatabaseData().HasDescription(_contextDescriptionId) &&
                        catalog.GetDatabaseData().GetIDescription(_contextDescriptionId) is IContextDescription description)
                        return description.ToString() + " -" + description.ContextData.ToString();
                }
                
                return "Undefined";
            }
        }

        [Serializable]
        public class DynamicsDataDynamicsMode
        {
            /// <summary>
            /// Shows the mode name, such as "OffRoad", so list entries read by mode.
            /// </summary>
            public override string ToString()
            {
                return DynamicsMode.ToString();
            }
            
            /// <summary>
            /// Defaults to Normal mode with a fresh CarDynamicsData and all three hidden
            /// configurations inactive.
            /// </summary>
            public DynamicsDataDynamicsMode()
            {
                _dynamicsMode = DynamicsMode.Normal;
                _dynamicsData = new CarDynamicsData();
                _driftContextDataConfiguration = new DriftContextDataConfiguration();
                _yawDampingContextDataConfiguration = new YawDampingContextDataConfiguration();
                _airContextDataConfiguration = new AirContextDataConfiguration();
            }
            
            public DynamicsDataDynamicsMode(DynamicsMode dynamicsMode, DynamicsData dynamicsData)
            {
                _dynamicsMode = dynamicsMode;
                _dynamicsData = dynamicsData;
                _driftContextDataConfiguration = new DriftContextDataConfiguration(UniqueId.Invalid);
                _yawDampingContextDataConfiguration = new YawDampingContextDataConfiguration(UniqueId.Invalid);
                _airContextDataConfiguration = new AirContextDataConfiguration(UniqueId.Invalid);
            }

            private bool HasAlreadyThisContext(UniqueId uniqueId)
            {
                foreach(var context in _contextDataConfigurations)
                {
                    if (context.ContextDescriptionId == uniqueId)
                        return true;
                }
                return false;
            }

            [DtdSerializeField]
            DynamicsMode                        _dynamicsMode;
            [DtdSerializeField, FoldoutModule]
            DynamicsData                        _dynamicsData;
            /// <summary>
            /// Hidden from the inspector but still serialized; both constructors create these with
            /// UniqueId.Invalid.
            /// </summary>
            [HideInInspector][DtdSerializeField]
            DriftContextDataConfiguration       _driftContextDataConfiguration;
            [HideInInspector][DtdSerializeField]
            YawDampingContextDataConfiguration  _yawDampingContextDataConfiguration;
            [HideInInspector][DtdSerializeField]
            AirContextDataConfiguration         _airContextDataConfiguration;
            /// <summary>
            /// Per-mode context ids, resolved after the global ones from
            /// VehiclePhysicsConfigurationDescription.
            /// </summary>
            [DtdSerializeField, UniqueIdLinker(typeof(IContextDescription))]
            List<ContextDataConfiguration>      _contextDataConfigurations = new ();

            public DynamicsData DynamicsData    => _dynamicsData; 
            public DynamicsMode DynamicsMode    => _dynamicsMode; 

            /// <summary>
            /// Forwards to the DynamicsData, which each constructor sets.
            /// </summary>
            public void OnPostDeserialize()
            {
                _dynamicsData.OnPostDeserialize();
            }

            public void OnPreRemove()
            {
                _dynamicsData.OnPreRemove();
            }

            /// <summary>
            /// Returns a new list in which global contexts come first, then this mode's, then the
            /// compatibility filter runs. The physics description id is used only in the filter's
            /// log message.
            /// </summary>
            public List<ContextData> BuildContextsDataDescription(UniqueId physicsDescriptionId)
            {
                Type contextInterfaceType = typeof(IContextDescription);

                List<ICatalog> catalogs = BaseSceneSingleton<DatabaseManager>.Instance.Catalogs;
                List<ICatalog> contextCatalogs = new List<ICatalog>();
                foreach(var catalog in catalogs)
                {
                    Type catalogDescriptionType = catalog.GetDatabaseData().GetDescriptionType();

                    // check if the catalog description type implements the interface IContextDescription
                    if (contextInterfaceType.IsAssignableFrom(catalogDescriptionType))
                    {
                        contextCatalogs.Add(catalog);
                    }
                }

                List<ContextData> contextDatas = new List<ContextData>();

                // Get global configuration
                if (VehiclePhysicsCatalog.TryRetrieveConfiguration(out VehiclePhysicsConfigurationDescription globalConfig))
                {
                    // Get config description
                    foreach (var config in globalConfig.ContextDataConfigurationsForAllVehicles)
                    {
                        // Every context catalog is tried without stopping at a match, so an id
                        // found in two catalogs adds its data twice.
                        bool found = false;

                        foreach (var contextCatalog in contextCatalogs)
                        {
                            if (contextCatalog.GetDatabaseData().HasDescription(config.ContextDescriptionId) &&
                                contextCatalog.GetDatabaseData().GetIDescription(config.ContextDescriptionId) is IContextDescription description)
                            {
                                contextDatas.Add(description.ContextData);
                                IDrasarioLogger.LogDebug<RacingTags.Data>("Successfully added data configuration " + config.ContextDescriptionId);
                                found = true;
                            }
                        }

                        // An unresolved id is logged and skipped; the remaining ids are still
                        // processed.
                        if (!found)
                        {
                            IDrasarioLogger.LogError<RacingTags.Data>("Context data configuration " + config.ContextDescriptionId + " cannot be found. " +
                                "Make sure it still exists in the associated catalog, and the catalog is loaded in the database manager");
                        }
                    }
                } else {
                    // Without the global configuration only this mode's own contexts are
                    // collected.
                    IDrasarioLogger.LogError<RacingTags.Data>("Vehicle physics configuration cannot be found. " +
                                "Make sure it still exists in the associated catalog, and the catalog is loaded in the database manager");
                }

                // The per-mode ids follow the same rules: every context catalog is tried, and
                // unresolved ids are logged and skipped.
                foreach (var config in _contextDataConfigurations)
                {
                    bool found = false;

                    foreach (var contextCatalog in contextCatalogs)
                    {
                        if (contextCatalog.GetDatabaseData().GetIDescription(config.ContextDescriptionId) is IContextDescription description)
                        {
                            contextDatas.Add(description.ContextData);
                            IDrasarioLogger.LogDebug<RacingTags.Data>("Successfully added data configuration " + config.ContextDescriptionId);
                            found = true;
                        }
                    }

                    if (!found)
                    {
                        IDrasarioLogger.LogError<RacingTags.Data>("Context data configuration " + config.ContextDescriptionId + " cannot be found. " +
                                "Make sure it still exists in the associated catalog, and the catalog is loaded in the database manager");
                    }
                }

                // Filters the collected list in place before it is returned.
                CheckContextsCompatiblity(ref contextDatas, physicsDescriptionId);

                return contextDatas;
            }

            /// <summary>
            /// Removes every DriftContextData and logs an error only when the list holds both a
            /// DriftContextData and a LeveledDriftContextData. For example, [Drift, LeveledDrift,
            /// Air] becomes [LeveledDrift, Air], while [Drift, Air] is unchanged.
            /// </summary>
            private static void CheckContextsCompatiblity(ref List<ContextData> contexts, UniqueId physicsDescriptionId)
            {
                bool foundDrift = false;
                bool foundLeveledDrift = false;

                foreach (var context in contexts)
                {
                    if (context is DriftContextData)
                        foundDrift = true;
                    else if (context is LeveledDriftContextData)
                        foundLeveledDrift = true;
                }

                if (foundDrift)
                {
                    if (foundLeveledDrift)
                    {
                        IDrasarioLogger.LogError<RacingTags.Data>($"Physics catalog description {physicsDescriptionId} contains both a DriftContextData and a LeveledDriftContextData.");
                        // remove drift
                        contexts.RemoveAll(context => context is DriftContextData);
                    }
                }
            }
        }

        /// <summary>
        /// Values are implicit, 0 for Normal up to 5 for Base, so Count equals 6, the number of
        /// modes before it.
        /// </summary>
        public enum DynamicsMode
        {
            Normal,
            OffRoad,
            Arcade,
            Full,
            Standard,
            Base,
            Count
        }
    }
}
