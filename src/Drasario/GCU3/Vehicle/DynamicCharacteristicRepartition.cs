using Drasario.Core;
using UnityEngine;

namespace Drasario.GCU3.Vehicle
{
	/// <summary>
	/// This object is a carrier of variables allowing to define the dynamic repartition of our different sources of variation 
	/// for the different characteristics of the vehicle. Obviously all these rates must be comprised between 0 and 1 for it to make sense.
	/// </summary>
	public class DynamicCharacteristicRepartition : ScriptableObject
	{
		[SerializeField][Range(0.0f, 1.0f)]
		float _partsMaximumInfluence;
		public float PartsMaximumInfluence => _partsMaximumInfluence;
		
		[SerializeField][Range(0.0f, 1.0f)]
		float _passivesMaximumInfluence;
		public float PassivesMaximumInfluence => _passivesMaximumInfluence;
	}
}
