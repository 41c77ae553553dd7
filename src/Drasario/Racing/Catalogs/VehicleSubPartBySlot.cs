/*
 * Pairs a sub-part slot id with addressable references for a system sub-part and its animator.
 * VehiclePart.GetSystemSubPartBySlot picks an entry by matching the slot id.
 */
using System;
using Drasario.Core;
using Drasario.Core.Catalogs;
using Drasario.Serialization;
using UnityEngine.Serialization;

namespace Drasario.Racing.Catalogs
{
    [Serializable]
    public class VehicleSubPartBySlot
    {
        [DtdSerializeField, UniqueIdLinker(typeof(VehiclePartTypeSubPartSlot))]
        UniqueId _subPartSlotUniqueId = UniqueId.Invalid;

        [DtdSerializeField]
        AddressableReference _subPartReference = AddressableReference.Default;

        [DtdSerializeField]
        AddressableReference _subPartAnimatorReference = AddressableReference.Default;

        public UniqueId SlotUniqueId => _subPartSlotUniqueId;

        public AddressableReference SubPartReference => _subPartReference;

        public AddressableReference SubPartAnimatorReference => _subPartAnimatorReference;

        /// <summary>
        /// Sets only the slot. Both references stay at AddressableReference.Default unless
        /// deserialized values replace them.
        /// </summary>
        public VehicleSubPartBySlot(UniqueId slotUniqueId)
        {
            _subPartSlotUniqueId = slotUniqueId;
        }

        public override string ToString() => $"System SubPart Ref : {_subPartReference} (Slot : {_subPartSlotUniqueId})";
    }
}
