/*
 * Unlock passive tied to a single vehicle part type, linked by unique id.
 */
using Drasario.Core;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Vehicle;
using Drasario.Serialization;

namespace Drasario.GCU3.Game
{
    public class UnlockPartType : IUnlockPassive
    {
        [DtdSerializeField] [UniqueIdLinkerAttribute(typeof(VehiclePartTypeDescription))]
        private UniqueId _partTypeUID = UniqueId.Invalid;

        /// <summary>
        /// Returns true only when the target is a UniqueId equal to the stored one. Other types and
        /// null give false.
        /// </summary>
        public override bool IsUnlocked(object objectTargeted)
        {
            if (objectTargeted is UniqueId uniqueId)
            {
                if (_partTypeUID == uniqueId)
                    return true;
            }
            else
                return false;

            return false;
        }
    }
}
