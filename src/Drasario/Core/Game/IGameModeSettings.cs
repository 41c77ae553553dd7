using Drasario.Common;
using UnityEngine;

namespace Drasario.Core.Game
{
	/// <summary>
	/// Abstract base class for all custom GameMode Settings to inherit from
	/// </summary>
	public abstract class IGameModeSettings : MonoBehaviour, IDeletable
	{
		/// <summary>
		/// Called to release whatever the settings hold.
		/// </summary>
		public abstract void Delete();
	}
}
