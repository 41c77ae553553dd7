// Stand-in for Unity's Cinemachine package (Cinemachine.CinemachineBrain): not the package; the live virtual camera
// is the enabled one of highest priority (ties to the latest enabled), and each LateUpdate the brain puts its own
// camera at that camera's pose and lens. A change of live camera blends for the default blend's time (none when its style
// is a cut or there was no live camera before): IsBlending holds for that time, while the pose cuts to the new camera.
using UnityEngine;

namespace Cinemachine
{
    public class CinemachineBrain : MonoBehaviour
    {
        public CinemachineBlendDefinition m_DefaultBlend = new CinemachineBlendDefinition(CinemachineBlendDefinition.Style.EaseInOut, 2f);

        public bool IsBlending => _blendLeft > 0f;

        private ICinemachineCamera _lastLive;
        private float _blendLeft;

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
            _blendLeft -= Time.deltaTime;
            if (live != _lastLive && _lastLive != null && live != null && m_DefaultBlend.m_Style != CinemachineBlendDefinition.Style.Cut)
                _blendLeft = m_DefaultBlend.m_Time;
            _lastLive = live;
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
