/*
 * Base class for purchase descriptions of custom kinds. Each subclass passes its
 * CustomPurchaseType to the constructor, which also sets the purchase type to Custom. A bit mask
 * of segregation flags decides which flag sets a description matches, and subclasses may override
 * that test.
 */
using System;

using UnityEngine;

using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Savegame;
using Drasario.Serialization;
using Drasario.Core.Purchase;

namespace Purchase
{
	[Serializable]
    public abstract class CustomDescription : ItemDescription
    {
		[DtdSerializeField]
		[HideInInspector]
		protected CustomPurchaseType _customType = CustomPurchaseType.Default;
		public virtual CustomPurchaseType CustomType { get { return _customType; } }

		[DtdSerializeField]
		[HideInInspector]
		protected Drasario.Common.BitArray _segregationFlag = new Drasario.Common.BitArray();
		public Drasario.Common.BitArray SegregationFlag { get => _segregationFlag; set => _segregationFlag = value; }

		/// <summary>
		/// Static, so not polymorphic: subclasses hide it with new, and callers must name the
		/// concrete class, as CustomDescriptionFactory.IsUnique does.
		/// </summary>
		public static bool IsUnique { get { return false; } }

		public CustomDescription(CustomPurchaseType customType)
        {
			_customType = customType;
			// Subclasses can overwrite _type after this runs, as the daily event descriptions do.
			_type = PurchaseType.Custom;
        }

        // Method
        public virtual bool MatchSegregation(Drasario.Common.BitArray flag)
        {
            // One shared bit is enough: masks 0b0101 and 0b0100 match, but 0b0101 and 0b0010 do
            // not. An empty mask on either side never matches.
            return (flag.Data & _segregationFlag.Data) != 0;
        }

        public override bool Equals(object obj)
        {
            if (!base.Equals(obj))
                return false;

            // If parameter is null return false.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            CustomDescription _customDescription = obj as CustomDescription;

            if (_segregationFlag != _customDescription._segregationFlag)
                return false;

            return true;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
	}
}
