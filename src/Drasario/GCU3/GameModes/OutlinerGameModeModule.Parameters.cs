using UnityEngine;
using Drasario.Graphics.PostProcessing;

namespace Drasario.GCU3.GameModes
{
	// ====================================================================== //
	public sealed class OutlinerGameModeModuleParameters : ScriptableObject
	{
		// ====================================================================== //
	}
}
