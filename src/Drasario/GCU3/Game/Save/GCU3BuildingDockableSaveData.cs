/*
 * Adds the identifier of a docked object to building save data, written after all of the base
 * building fields.
 */
using UnityEngine;
using Drasario.Serialization;
using Drasario.Core;

namespace Drasario.GCU3.Game.Save
{
    public class GCU3BuildingDockableSaveData : GCU3BuildingSaveData
    {
        private UniqueId _dockedUId = UniqueId.Invalid;
        public UniqueId DockedUId
        {
            get => _dockedUId;
            set => _dockedUId = value;
        }

        protected override void SerializeVersionned(ISerializer serializer, GCU3BuildingSaveVersions serializedVersion)
        {
            base.SerializeVersionned(serializer, serializedVersion);

            // Defaults to UniqueId.Invalid until a value is set or read.
            serializer.SerializeObject(ref _dockedUId, "Docked UID");
        }
    }
}
