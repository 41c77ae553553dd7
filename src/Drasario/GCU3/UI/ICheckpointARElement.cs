/*
 * Abstract MonoBehaviour contract for checkpoint AR elements: set up from a race chrono and text
 * module, given an overlay, and asked for its UI rect and target transform.
 */
using UnityEngine;
using Drasario.Game.UI.ARSystem;
using Drasario.Racing.Markers;
namespace Drasario.GCU3.UI
{
public abstract class ICheckpointARElement : MonoBehaviour
{
public abstract void Initialize(RaceChrono raceChrono, ICheckpointARTextModule checkpointText);
public abstract void SetOverlayElement(AROverlayElement overlayElement);
public abstract RectTransform GetUI();
public abstract Transform GetTargetTransform();
}
}
