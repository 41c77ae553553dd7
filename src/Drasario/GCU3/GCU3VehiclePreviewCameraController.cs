/*
 * When enabled, gives the attached camera the vehicle preview framegraph from the shared graphics
 * assets; nothing resets it on disable.
 */
using Drasario.GCU3.Graphics;
using Drasario.Graphics;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.GCU3
{
    [RequireComponent(typeof(DrasarioSRPCamera))]
    public class GCU3VehiclePreviewCameraController : MonoBehaviour
    {
        private void OnEnable()
        {
            GetComponent<DrasarioSRPCamera>().CustomFramegraph = GCU3GraphicsSharedAssets.Instance.VehiclePreviewFramegraph;
        }


    }
}
