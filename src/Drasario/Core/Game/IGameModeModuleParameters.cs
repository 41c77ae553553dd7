using UnityEngine;

namespace Drasario.Core.Game
{
	/// <summary>
	/// Inherit from this class is you want to have parameters to build GameModeModule
	/// </summary>
	public abstract class IGameModeModuleParameters : ScriptableObject 
	{}
}
