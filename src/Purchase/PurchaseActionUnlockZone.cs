/*
 * Purchase action that carries the id of a zone to unlock, exposed read-only as UnlockedZoneId.
 * The id holds int.MaxValue until serialized data sets it. Two actions are equal when they have
 * the same runtime type and zone id.
 */
using Drasario.Core.Purchase;
using Drasario.Serialization;
using System;
using UnityEngine;

namespace Purchase
{
    [Serializable]
    public class PurchaseActionUnlockZone : IPurchaseAction
    {
        [DtdSerializeField, HideInInspector]
        private int _unlockedZoneId = int.MaxValue;

        /*** Properties methods ***/
        public int UnlockedZoneId => _unlockedZoneId;

        /*** Merge methods ***/
        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
                return false;

            PurchaseActionUnlockZone action = obj as PurchaseActionUnlockZone;
            if (_unlockedZoneId != action._unlockedZoneId)
                return false;
            return true;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

}
