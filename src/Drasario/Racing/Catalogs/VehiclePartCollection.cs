/*
 * Holds the parts of one part type or sub-part slot, keyed by id, together with the context they
 * belong to: vehicle, part type, its influences, and for slots the parent part and slot.
 * OnPostDeserialize stores that context, passes the entries to a level sort, then
 * post-deserializes each part, which links the part back to this collection.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Drasario.Common;
using Drasario.Core;

namespace Drasario.Racing.Catalogs
{
    /// <summary>
    /// A collection of describers aka record of a part in a collection of VehiclePart, for now, this is used for part merging
    /// </summary>
    public class VehiclePartCollection : Dictionary<UniqueId, VehiclePart>
    {
        VehicleDescription _vehicleDescription;
        VehiclePartTypeDescription _partType;
        VehiclePartTypeInfluences _partTypeInfluence;
        VehiclePart _parentPart;
        VehiclePartTypeSubPartSlot _partTypeSubPartSlot;

        public VehicleDescription    VehicleDescription => _vehicleDescription;
        public VehiclePartTypeDescription PartTypeDescription => _partType;
        public VehiclePartTypeInfluences PartTypeInfluences => _partTypeInfluence;
        public VehiclePart ParentPart => _parentPart;
        /// <summary>
        /// This field is always set but can be null if the collection has no parent part
        /// </summary>
        public VehiclePartTypeSubPartSlot PartTypeSubPartSlot => _partTypeSubPartSlot;
        /// <summary>
        /// Count minus one. Three parts give 2, and an empty collection gives -1.
        /// </summary>
        public int MaxLevel => Count - 1;
        
        /// <summary>
        /// Returns the first part with that level, or null.
        /// </summary>
        public VehiclePart GetPartByLevel(int partLevel)
        {
            foreach (KeyValuePair<UniqueId, VehiclePart> part in this)
                if (part.Value.Level.Equals(partLevel)) 
                    return part.Value;

            return null;
        }

        /// <summary>
        /// Ignores a part whose id is already present instead of throwing as Dictionary.Add does.
        /// </summary>
        public new void Add(VehiclePart part)
        {
            if (!ContainsKey(part.UniqueId))
                Add(part.UniqueId, part);
        }

        public void OnPostDeserialize(VehicleDescription vehicleDescription, VehiclePartTypeDescription partTypeDescription)
        {
            _vehicleDescription = vehicleDescription;
            _partType = partTypeDescription;
            // Null when there is no part type or it has no dynamic influences.
            _partTypeInfluence = _partType?.DynamicInfluences?.VehiclePartTypeInfluences;

            // ReSharper disable once ExplicitCallerInfoArgument
            DictionaryExtensions.Sort(this, ComparePartByLevel);

            // Runs after the context fields are set, because each part's setup reads the vehicle
            // and part type through this collection.
            foreach (KeyValuePair<UniqueId, VehiclePart> part in this)
                part.Value.OnPostDeserialize(this);
        }
        
        /// <summary>
        /// Sets the parent and slot before calling the shared overload, so parts post-deserialized
        /// there already see ParentPart.
        /// </summary>
        public void OnPostDeserialize(VehicleDescription vehicleDescription, VehiclePartTypeDescription partTypeDescription, VehiclePart parentPart, VehiclePartTypeSubPartSlot partTypeSubPartSlot)
        {
            _parentPart = parentPart;
            _partTypeSubPartSlot = partTypeSubPartSlot;
            OnPostDeserialize(vehicleDescription, partTypeDescription);
        }

        /// <summary>
        /// Ascending Level order.
        /// </summary>
        static int ComparePartByLevel(KeyValuePair<UniqueId, VehiclePart> x, KeyValuePair<UniqueId, VehiclePart> y) => x.Value.Level.CompareTo(y.Value.Level);
    }
}
