using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Racing.Catalogs
{
    /// <summary>
    /// This component is here to manage special rules aplied by Marketing or Game designers for a precise vehicle, so that the default part type interactions can be overridden.
    /// An example could be that a M2A1 can only be upgraded to a carbon block, and not any version of an M2A1 block.
    /// 
    /// A PartTypeRepartition data is generically inserted in a VehicleModelPartRepartition, because in the first place we want the designer to define that
    /// for each part, the default parts and the installable parts.
    /// 
    /// It can be serialized to json, but the main workflow to setup the rule should be editor only.
    /// 
    /// </summary>
    public class VehicleModelPartTypeCustomRepartition
    {
        [DtdSerializeField,
         UniqueIdLinker(typeof(VehiclePartTypeDescription)),
         HideInInspector]
        private UniqueId _partTypeId = UniqueId.Invalid;

        [DtdSerializeField] private Dictionary<UniqueId, VehicleModelPartCustomRepartition>
            _installablePartRepartitions = new Dictionary<UniqueId, VehicleModelPartCustomRepartition>();

        private VehicleDescription _vehicleDescription;
        private VehiclePartTypeDescription _partTypeDescription;
        private List<VehiclePart> _installableParts = new List<VehiclePart>();

        // VehiclePart level comparer 
        private VehiclePartLevelComparer _partLevelComparer = new VehiclePartLevelComparer();

        public VehicleDescription VehicleDescription
        {
            get { return _vehicleDescription; }
        }

        public VehiclePartTypeDescription PartTypeDescription
        {
            get { return _partTypeDescription; }
        }

        public Dictionary<UniqueId, VehicleModelPartCustomRepartition> InstallablePartRepartitions
        {
            get { return _installablePartRepartitions; }
        }

        public List<VehiclePart> InstallableParts
        {
            get { return _installableParts; }
        }

        /// <summary>
        /// Binds this rule set to its vehicle: resolves the part type, drops rules for parts the
        /// vehicle no longer has, rebuilds the installable list, then hands each installable part
        /// to its rule. _vehicleDescription must be set first because UpdateCompatibleParts reads
        /// it.
        /// </summary>
        public void OnPostDeserialize(VehicleDescription vehicleDescription)
        {
            _vehicleDescription = vehicleDescription;

            // UniqueId to reference
            VehiclePartTypeCatalog vehiclePartTypeCatalog =
                DatabaseManager.Instance.GetCatalog<VehiclePartTypeCatalog>();
            _partTypeDescription = vehiclePartTypeCatalog.Data.GetDescription(_partTypeId);

            VehiclePartCollection partInType;
            bool vehicleDescrHasType
                = vehicleDescription.PartsByType.TryGetValue(_partTypeDescription.UniqueId, out partInType);

            if (vehicleDescrHasType)
            {
                // Loop on rules that have been deserialized
                List<UniqueId> installablePartsCopy = new List<UniqueId>(_installablePartRepartitions.Keys);
                foreach (UniqueId installablePart in installablePartsCopy)
                {
                    // If the part is not present in our parts by type variable, remove the rule.
                    if (!partInType.ContainsKey(installablePart))
                    {
                        IDrasarioLogger.Log<RacingTags>(
                            $"[Custom part repartition {vehicleDescription.Gameplay.Name} {_partTypeDescription.Name}] A part has been removed. Removing the corresponding rule.");
                        _installablePartRepartitions.Remove(installablePart);
                    }
                }
            }
            else
            {
                // Without the part type on this vehicle no rule can match a part, so every rule is
                // dropped.
                _installablePartRepartitions.Clear(); //no parttype, no part, no installable part
            }

            //Installable dictionary computed by condition check
            UpdateCompatibleParts();

            // Only installable parts get their rule bound; rules marked not installable keep an
            // unbound part reference.
            foreach (VehiclePart installablePart in _installableParts)
            {
                _installablePartRepartitions[installablePart.UniqueId].OnPostDeserialize(installablePart);
            }
        }

        /// <summary>
        /// ArbitraryAccess to default parts. Prioritized default parts if they exist.
        /// If none available, return the first level part not default (useful to obtain a "right" default bound)
        /// </summary>
        /// <param name="random">if true, can return a random level not default part. Else returns the first one.</param>
        /// <returns></returns>
        public VehiclePart GetDefaultPart(bool random)
        {
            // Allocates a new list on every call; callers on hot paths can reuse a list through
            // GetDefaultParts instead.
            List<VehiclePart> listOfSpawner = new List<VehiclePart>();

            GetDefaultParts(ref listOfSpawner);

            int listCount = listOfSpawner.Count;
            // Preference order: a potential default (random or first), then the lowest level
            // installable part, since the list is sorted by level, then null when nothing is
            // installable.
            if (listCount > 0)
            {
                return random ? listOfSpawner[Random.Range(0, listCount)] : listOfSpawner[0];
            }
            else if (_installableParts.Count > 0)
            {
                // Return a crappy default part. Better than a fallback error.
                return _installableParts[0];
            }

            // NO DEFAULT PART AVAILABLE. Returning null.
            return null;
        }

        /// <summary>
        /// Clears the given list and fills it with the installable parts whose rule marks them as
        /// potential defaults, in ascending level order.
        /// </summary>
        public void GetDefaultParts(ref List<VehiclePart> defaultParts)
        {
            defaultParts.Clear();

            // No List<T>.ForEach. GC matters.
            foreach (VehiclePart part in _installableParts)
            {
                if (_installablePartRepartitions[part.UniqueId].InstallableRule.PotentialDefault)
                    defaultParts.Add(part);
            }
        }

        /// <summary>
        /// Linear scan of installable parts only; returns null when the id is not installable on
        /// this vehicle.
        /// </summary>
        public VehiclePart GetPartIfInstallable(int partId)
        {
            foreach (VehiclePart part in _installableParts)
            {
                if (part.UniqueId.Equals(partId))
                    return part;
            }

            return null;
        }

        /// <summary>
        /// Returns the first installable part with that level, or null. With duplicate levels, the
        /// lowest sorted entry wins.
        /// </summary>
        public VehiclePart GetPartIfInstallableWithLevel(int partLevel)
        {
            foreach (VehiclePart part in _installableParts)
            {
                if (part.Level.Equals(partLevel))
                    return part;
            }

            return null;
        }

        /// <summary>
        /// Adds bundle parts from every rule, including rules whose part is not installable.
        /// </summary>
        public void AddPartsPurchasedInBundle(ref List<VehiclePart> purchasedParts)
        {
            foreach (KeyValuePair<UniqueId, VehicleModelPartCustomRepartition> installablePartRepartitionKV in
                     _installablePartRepartitions)
            {
                installablePartRepartitionKV.Value.AddPartsPurchasedInBundle(ref purchasedParts);
            }
        }
        
        /// <summary>
        /// Rebuilds _installableParts from the rules whose part still exists for this type and is
        /// flagged installable, then sorts by level so index 0 is the lowest level.
        /// </summary>
        private void UpdateCompatibleParts()
        {
            _installableParts.Clear();

            VehiclePartCollection partInType;
            bool vehicleDescrHasType = _vehicleDescription.PartsByType.TryGetValue(_partTypeDescription.UniqueId, out partInType);

            if (vehicleDescrHasType)
            {
                foreach (KeyValuePair<UniqueId, VehicleModelPartCustomRepartition> installablePart
                         in _installablePartRepartitions)
                {
                    if (partInType.ContainsKey(installablePart.Key) && installablePart.Value.InstallableRule.Installable)
                    {
                        _installableParts.Add(partInType[installablePart.Key]);
                    }
                }
            }

            _installableParts.Sort(_partLevelComparer);
        }
    }
}
