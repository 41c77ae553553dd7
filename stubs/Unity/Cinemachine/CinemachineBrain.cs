// Stand-in for Unity's Cinemachine package (Cinemachine.CinemachineBrain): not the package; the brain names the live
// virtual camera (the enabled one of highest priority, ties to the latest activated) and, each LateUpdate, puts its
// own camera at that camera's pose and lens. Blends are cuts: IsBlending stays false.
using System;
using UnityEngine;
using UnityEngine.Events;

namespace Cinemachine
{
    public class CinemachineBrain : MonoBehaviour
    {
        public enum UpdateMethod { FixedUpdate = 0, LateUpdate = 1, SmartUpdate = 2, ManualUpdate = 3 }
        public enum BrainUpdateMethod { FixedUpdate = 0, LateUpdate = 1 }

        [Serializable] public class BrainEvent : UnityEvent<CinemachineBrain> { }
        [Serializable] public class VcamActivatedEvent : UnityEvent<ICinemachineCamera, ICinemachineCamera> { }

        public bool m_ShowDebugText;
        public bool m_ShowCameraFrustum = true;
        public bool m_IgnoreTimeScale;
        public Transform m_WorldUpOverride;
        public UpdateMethod m_UpdateMethod = UpdateMethod.SmartUpdate;
        public BrainUpdateMethod m_BlendUpdateMethod = BrainUpdateMethod.LateUpdate;
        public CinemachineBlendDefinition m_DefaultBlend = new CinemachineBlendDefinition(CinemachineBlendDefinition.Style.EaseInOut, 2f);
        public BrainEvent m_CameraCutEvent = new BrainEvent();
        public VcamActivatedEvent m_CameraActivatedEvent = new VcamActivatedEvent();

        ICinemachineCamera m_Live;

        public Camera OutputCamera => GetComponent<Camera>();
        public Vector3 DefaultWorldUp => m_WorldUpOverride != null ? m_WorldUpOverride.transform.up : Vector3.up;
        public bool IsBlending => false;
        public object ActiveBlend => null;
        public CameraState CurrentCameraState => ActiveVirtualCamera?.State ?? CameraState.Default;

        /// <summary>The enabled virtual camera of highest priority; the latest activated wins ties.</summary>
        public ICinemachineCamera ActiveVirtualCamera
        {
            get
            {
                CinemachineVirtualCameraBase best = null;
                foreach (var c in FindObjectsOfType<CinemachineVirtualCameraBase>())
                {
                    if (c == null || !c.isActiveAndEnabled) continue;
                    if (c.ParentCamera is CinemachineVirtualCameraBase parent && parent.isActiveAndEnabled) continue; // children are managed by their parent
                    if (best == null || c.Priority > best.Priority || (c.Priority == best.Priority && c.m_ActivationStamp > best.m_ActivationStamp))
                        best = c;
                }
                return best;
            }
        }

        public bool IsLive(ICinemachineCamera vcam, bool dominantChildOnly = false)
        {
            if (vcam == null) return false;
            var live = ActiveVirtualCamera;
            for (var c = vcam; c != null; c = c.ParentCamera)
                if (c == live) return true;
            return live != null && live.IsLiveChild(vcam, dominantChildOnly);
        }

        public bool IsLiveInBlend(ICinemachineCamera vcam) => false;

        public void ManualUpdate() => Apply();

        void LateUpdate()
        {
            if (m_UpdateMethod != UpdateMethod.ManualUpdate) Apply();
        }

        void Apply()
        {
            var live = ActiveVirtualCamera;
            if (live != m_Live)
            {
                var previous = m_Live;
                m_Live = live;
                if (live != null)
                {
                    live.OnTransitionFromCamera(previous, DefaultWorldUp, Time.deltaTime);
                    m_CameraActivatedEvent?.Invoke(live, previous);
                    m_CameraCutEvent?.Invoke(this);
                }
            }
            if (live == null || live.VirtualCameraGameObject == null) return;
            CameraState state = live.State;
            transform.position = state.FinalPosition;
            transform.rotation = state.FinalOrientation;
            Camera cam = OutputCamera;
            if (cam != null && state.Lens.FieldOfView > 0f)
            {
                cam.fieldOfView = state.Lens.FieldOfView;
                cam.nearClipPlane = state.Lens.NearClipPlane;
                cam.farClipPlane = state.Lens.FarClipPlane;
            }
        }
    }
}
