/*
 * Custom description whose static IsUnique is true and whose segregation test accepts any flag
 * set, including an empty one.
 */
using System;

using UnityEngine;

using Drasario.Common;
using Drasario.Core.Purchase;

namespace Purchase
{
	public class FirstTimeDescription : CustomDescription
	{
		public static new bool IsUnique { get { return true; } }

		public FirstTimeDescription() : base(CustomPurchaseType.FirstTime)
		{
		}

		public override bool MatchSegregation(Drasario.Common.BitArray flag)
		{
			return true;
		}

		public override bool Equals(object obj)
		{
			// Adds nothing to the base comparison, which already checks the base fields, the type
			// and the segregation flags.
			if (!base.Equals(obj))
				return false;

			if (obj == null || GetType() != obj.GetType())
			{
				return false;
			}

			return true;
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}
	}
}
