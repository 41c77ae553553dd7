/*
 * Keeps the ids of the passives the player owns, saves and loads them through versioned
 * serialization, and notifies listeners when passives are added or removed. Additions go through
 * TryAddNewPassive, which rejects duplicates before raising NewPassiveAcquired. RemoveAllPassive
 * raises RemovePassiveEvent once for each owned id. Reset and reading a save empty the list
 * without raising any event.
 */
using System.Collections.Generic;
using Drasario.Core;
using Drasario.Serialization;

namespace Drasario.GCU3.Save
{
    /// <summary>
    /// Represents the local version of global gameplay saved information. Contains all passives owned by the player.
    /// </summary>
    public class GCU3OwnedPassivesSaveData : Drasario.Game.Save.IVersionnedSaveData<GCU3OwnedPassivesSaveVersions>
    {
        private System.Action<UniqueId> _newPassiveAcquiredEvent = null;
        private System.Action<UniqueId> _removePassiveEvent = null;
        private List<UniqueId> _ownedPassives = new List<UniqueId>();
        public IReadOnlyCollection<UniqueId> OwnedPassives => _ownedPassives;

        #region Callbacks
        /// <summary>
        /// Event called in TryAddNewPassive. UniqueId is passiveDescriptionId.
        /// </summary>
        public event System.Action<UniqueId> NewPassiveAcquired
        {
            // Removing before adding means a handler subscribed twice is still held only once, so
            // it runs once per acquisition.
            add
            {
                _newPassiveAcquiredEvent -= value;
                _newPassiveAcquiredEvent += value;
            }
            remove { _newPassiveAcquiredEvent -= value; }
        }


        /// <summary>
        /// Event called in RemoveAllPassive. UniqueId return is passiveDescriptionId.
        /// </summary>
        public event System.Action<UniqueId> RemovePassiveEvent
        {
            // Same remove-then-add pattern as NewPassiveAcquired: a repeated subscription of one
            // handler leaves a single entry.
            add
            {
                _removePassiveEvent -= value;
                _removePassiveEvent += value;
            }
            remove { _removePassiveEvent -= value; }
        }
        #endregion

        public override void Reset()
        {
            _ownedPassives?.Clear();
        }

        protected override void SerializeVersionned(ISerializer serializer, GCU3OwnedPassivesSaveVersions serializedVersion)
        {
            if (serializer.IsReading())
            {
                // Empties the list before a read, so no ids from before the load remain alongside
                // the loaded ones.
                _ownedPassives.Clear();
            }

            serializer.SerializeObjects(ref _ownedPassives, "ownedPassives");
        }

        /// <summary>
        /// Returns true only when the id was absent. A duplicate id returns false, leaves the list
        /// unchanged and raises no event.
        /// </summary>
        public bool TryAddNewPassive(UniqueId passiveDescriptionId)
        {
            //If _ownedPassives doesn't have the Passive passiveDescription
            if (_ownedPassives.Contains(passiveDescriptionId) == false)
            {
                _ownedPassives.Add(passiveDescriptionId);
                // Raised after the add, so handlers already see the new id in OwnedPassives.
                _newPassiveAcquiredEvent?.Invoke(passiveDescriptionId);
                return true;
            }
            return false;
        }

        public void RemoveAllPassive()
        {
            // Iterates over a copy because Remove changes _ownedPassives inside the loop, which
            // would break enumeration of the list itself. Each handler runs after its id is gone
            // from the list.
            foreach (UniqueId identity in new List<UniqueId>(_ownedPassives))
            {
                _ownedPassives.Remove(identity);
                _removePassiveEvent?.Invoke(identity);
            }

            // Anything added to the list by handlers during the loop is dropped here without a
            // removal event.
            _ownedPassives.Clear();
        }
    }
}
