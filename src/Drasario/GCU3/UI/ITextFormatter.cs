/*
 * Abstract ScriptableObject base whose asset subclasses turn a double into display text.
 */
using UnityEngine;

namespace Drasario.GCU3.UI
{
	public abstract class ITextFormatter : ScriptableObject
	{
		//-- PUBLIC API

		public abstract string DoubleToText(double value);
	}
}
