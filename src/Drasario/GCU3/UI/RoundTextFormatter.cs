/*
 * Rounds a value to a configurable number of decimals and renders it with group separators in the
 * default thread culture, e.g. 1234.5 with two decimals as 1,234.50.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace Drasario.GCU3.UI
{
	public class RoundTextFormatter : ITextFormatter
	{
		#region Editor API

		[SerializeField]
		private int _numberOfDecimals = 2;

		#endregion Editor API
		#region ITextFormatter IMPLEMENTATION

		public override string DoubleToText(double value)
		{
			// Math.Round rounds halves to even by default, so 1.125 with two decimals becomes
			// 1.12; a decimal count outside 0 to 15 makes it throw.
			double roundedValue = Math.Round(value, _numberOfDecimals);
			return string.Format(CultureInfo.DefaultThreadCurrentCulture, "{0:N" + _numberOfDecimals + "}", roundedValue);
		}

		#endregion ITextFormatter IMPLEMENTATION
	}
}
