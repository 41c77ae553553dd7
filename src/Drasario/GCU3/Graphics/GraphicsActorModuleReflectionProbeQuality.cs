/*
 * A quality asset, created from the editor's asset menu, that chooses the reflection probe prefab
 * for a vehicle and whether that probe gives way to enabled mirrors.
 */
using Drasario.Common.Quality;
using UnityEngine;

namespace Drasario.GCU3.Graphics {
	[CreateAssetMenu(
		fileName = "GraphicsActorModuleReflectionProbeQuality",
		menuName = "Drasario/GCU3/Graphics/ActorModule/ReflectionProbeQuality",
		order = 0)]
	public class GraphicsActorModuleReflectionProbeQuality : Drasario.Common.Quality.Quality {
		[SerializeField]
		public GameObject prefab;
		[SerializeField]
		public bool disableIfMirrorsAreEnabled = true;
	}
}
