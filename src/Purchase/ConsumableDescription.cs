/*
 * Describes a consumable purchase item whose equality and hash defer to the base description once
 * the runtime types match exactly.
 */
using System;
using UnityEngine;
using Drasario.Common;
using Drasario.Core.Savegame;
using Drasario.Serialization;
using Drasario.Core;
using Drasario.Core.Purchase;

namespace Purchase
{
    [Serializable]
    public class ConsumableDescription : ItemDescription
    {
		public ConsumableDescription()
        {
            // Every new instance is a Consumable with no level requirement and no build delay.
            _type = PurchaseType.Consumable;
            _levelNeeded = 0;
            _buildDelay = 0f;
        }

        public override string Name { get => _name; set => _name = value; }

        /// <summary>
        /// The exact GetType comparison means a subclass instance never equals a plain
        /// ConsumableDescription.
        /// </summary>
        public override bool Equals(object obj)
        {
            // If parameter is null return false.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            ConsumableDescription _consumableDescription = obj as ConsumableDescription;

            // Beyond the type check, equality relies entirely on the base comparison.
            if (!base.Equals(_consumableDescription))
                return false;


            return true;
        }

        public override int GetHashCode()
        {
            // This reuses the base hash because Equals adds no fields of its own.
            return base.GetHashCode();
        }
    }
}
