// Stand-in for Unity's Cinemachine package (Cinemachine.CinemachineBrain): not the package; the live virtual camera
// is the enabled one of highest priority (ties to the latest enabled), and each LateUpdate the brain puts its own
// camera at that camera's pose and lens. Blends are cuts: IsBlending stays false.
using UnityEngine;

namespace Cinemachine
{
    public class CinemachineBrain : MonoBehaviour
    {
        public CinemachineBlendDefinition m_DefaultBlend = new CinemachineBlendDefinition(CinemachineBlendDefinition.Style.EaseInOut, 2f);

        public bool IsBlending => false;

        /// <summary>The enabled top-level virtual camera of highest priority; the latest enabled wins ties.</summary>
        public ICinemachineCamera ActiveVirtualCamera
        {
            get
            {
                var all = FindObjectsOfType<CinemachineVirtualCameraBase>();
                var top = new System.Collections.Generic.List<CinemachineVirtualCameraBase>();
                foreach (var c in all)
                    if (c != null && (c.ParentCamera == null || !c.ParentCamera.isActiveAndEnabled)) top.Add(c);
                return CinemachineVirtualCameraBase.Best(top);
            }
        }

        void LateUpdate()
        {
            var live = ActiveVirtualCamera;
            if (live == null || live.VirtualCameraGameObject == null) return;
            CameraState state = live.State;
            transform.position = state.CorrectedPosition;
            transform.rotation = state.CorrectedOrientation;
            Camera cam = GetComponent<Camera>();
            if (cam != null && state.Lens.FieldOfView > 0f)
            {
                cam.fieldOfView = state.Lens.FieldOfView;
                cam.nearClipPlane = state.Lens.NearClipPlane;
                cam.farClipPlane = state.Lens.FarClipPlane;
            }
        }
    }
}
