using UnityEngine;

namespace Drasario.TrackNetwork
{
	public class AutoSelectBlocks
	{
		/// <summary>
		/// Object that won't be save on a prefab because it has the tag AutoSelectParent.
		/// </summary>
		public static readonly string DontSaveAutoSelectParent;

		static AutoSelectBlocks()
		{
			// Unity throws when this tag is assigned unless it is defined in the project's tag
			// list.
			DontSaveAutoSelectParent = "AutoSelectParent";
		}

		public static void CreateDontSave(GameObject gameObject)
		{
			// The tag replaces any tag the object already had.
			gameObject.tag = DontSaveAutoSelectParent;
		}
	}
}
