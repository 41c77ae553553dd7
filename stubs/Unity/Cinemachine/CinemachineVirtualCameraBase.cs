// Stand-in for Unity's Cinemachine package (Cinemachine.CinemachineVirtualCameraBase, CinemachineVirtualCamera,
// CinemachineFreeLook, CinemachineClearShot, CinemachineComponentBase, CinemachineTransposer, CinemachineComposer,
// CinemachineHardLookAt, CinemachineExtension, CinemachineCameraOffset): not the package; cameras and their
// components hold their fields (priority, follow and look-at targets, lens, offsets); the state a camera reports is
// its own transform's pose, with no body/aim/noise pipeline run.
using System.Collections.Generic;
using UnityEngine;

namespace Cinemachine
{
    public abstract class CinemachineVirtualCameraBase : MonoBehaviour, ICinemachineCamera
    {
        static int s_ActivationCounter;
        internal int m_ActivationStamp;

        public int m_Priority = 10;

        public int Priority { get => m_Priority; set => m_Priority = value; }
        public abstract Transform LookAt { get; set; }
        public abstract Transform Follow { get; set; }
        public abstract CameraState State { get; }
        public GameObject VirtualCameraGameObject => this == null ? null : gameObject;
        /// <summary>Whether damping may use the previous frame's state; setting it false makes the next frame a cut (held only).</summary>
        public bool PreviousStateIsValid { get; set; }
        internal CinemachineVirtualCameraBase ParentCamera => transform.parent != null ? transform.parent.GetComponentInParent<CinemachineVirtualCameraBase>() : null;

        protected CinemachineVirtualCameraBase() { m_ActivationStamp = ++s_ActivationCounter; }

        /// <summary>The latest enabled camera wins ties of priority.</summary>
        protected virtual void OnEnable() { m_ActivationStamp = ++s_ActivationCounter; }

        internal static CinemachineVirtualCameraBase Best(IEnumerable<CinemachineVirtualCameraBase> cameras)
        {
            CinemachineVirtualCameraBase best = null;
            foreach (var c in cameras)
                if (c != null && c.isActiveAndEnabled && (best == null || c.Priority > best.Priority || (c.Priority == best.Priority && c.m_ActivationStamp > best.m_ActivationStamp)))
                    best = c;
            return best;
        }

        protected CameraState PoseState(LensSettings lens, Transform lookAt)
        {
            var s = CameraState.Default;
            s.Lens = lens;
            s.RawPosition = transform.position;
            s.RawOrientation = transform.rotation;
            if (lookAt != null) s.ReferenceLookAt = lookAt.position;
            return s;
        }
    }

    public class CinemachineVirtualCamera : CinemachineVirtualCameraBase
    {
        public Transform m_LookAt;
        public Transform m_Follow;
        public LensSettings m_Lens = LensSettings.Default;

        public override Transform LookAt { get => m_LookAt; set => m_LookAt = value; }
        public override Transform Follow { get => m_Follow; set => m_Follow = value; }
        public override CameraState State => PoseState(m_Lens, m_LookAt);

        /// <summary>
        /// These three work on the camera's own game object, whereas Cinemachine keeps pipeline
        /// components on a hidden child object. Adding here reuses only an existing component of
        /// the same type, rather than replacing the one that fills the same stage.
        /// </summary>
        public T GetCinemachineComponent<T>() where T : CinemachineComponentBase => GetComponent<T>();
        public T AddCinemachineComponent<T>() where T : CinemachineComponentBase
        {
            T existing = GetComponent<T>();
            return existing != null ? existing : gameObject.AddComponent<T>();
        }
        public void DestroyCinemachineComponent<T>() where T : CinemachineComponentBase
        {
            var c = GetComponent<T>();
            if (c != null) Destroy(c);
        }
    }

    public class CinemachineFreeLook : CinemachineVirtualCameraBase
    {
        public Transform m_LookAt;
        public Transform m_Follow;
        public LensSettings m_Lens = LensSettings.Default;
        /// <summary>
        /// Both axes only hold their values in this stub; nothing reads input or orbits the camera
        /// with them, unlike Cinemachine's FreeLook, which places itself around its Follow target
        /// by these axes.
        /// </summary>
        public AxisState m_YAxis = new AxisState { Value = 0.5f, m_MaxSpeed = 2f };
        public AxisState m_XAxis = new AxisState { m_MaxSpeed = 300f };

        public override Transform LookAt { get => m_LookAt; set => m_LookAt = value; }
        public override Transform Follow { get => m_Follow; set => m_Follow = value; }
        public override CameraState State => PoseState(m_Lens, m_LookAt);
    }

    /// <summary>Its live child is the child camera of highest priority (no shot evaluation); it reports that child's state.</summary>
    public class CinemachineClearShot : CinemachineVirtualCameraBase
    {
        public Transform m_LookAt;
        public Transform m_Follow;

        public override Transform LookAt { get => m_LookAt; set => m_LookAt = value; }
        public override Transform Follow { get => m_Follow; set => m_Follow = value; }

        public ICinemachineCamera LiveChild
        {
            get
            {
                var children = new List<CinemachineVirtualCameraBase>();
                foreach (Transform child in transform)
                {
                    var cam = child.GetComponent<CinemachineVirtualCameraBase>();
                    if (cam != null) children.Add(cam);
                }
                return Best(children);
            }
        }

        public override CameraState State => LiveChild?.State ?? PoseState(LensSettings.Default, m_LookAt);
    }

    public abstract class CinemachineComponentBase : MonoBehaviour
    {
        public CinemachineVirtualCameraBase VirtualCamera => GetComponentInParent<CinemachineVirtualCameraBase>();
        public Transform LookAtTarget => VirtualCamera != null ? VirtualCamera.LookAt : null;
    }

    public class CinemachineTransposer : CinemachineComponentBase
    {
        public Vector3 m_FollowOffset = new Vector3(0f, 0f, -10f);
    }

    public class CinemachineComposer : CinemachineComponentBase
    {
        public float m_ScreenX = 0.5f;
        public float m_ScreenY = 0.5f;
    }

    public class CinemachineHardLookAt : CinemachineComponentBase
    {
    }

    /// <summary>An extension to a virtual camera's pipeline (no pipeline runs here, so its callback is not called).</summary>
    public abstract class CinemachineExtension : MonoBehaviour
    {
        CinemachineVirtualCameraBase m_VcamOwner;

        public CinemachineVirtualCameraBase VirtualCamera
        {
            get
            {
                if (m_VcamOwner == null) m_VcamOwner = GetComponent<CinemachineVirtualCameraBase>();
                return m_VcamOwner;
            }
        }

        protected virtual void OnEnable() { }
        protected virtual void OnDestroy() { }

        protected abstract void PostPipelineStageCallback(CinemachineVirtualCameraBase vcam, CinemachineCore.Stage stage, ref CameraState state, float deltaTime);
    }

    public class CinemachineCameraOffset : CinemachineExtension
    {
        public Vector3 m_Offset = Vector3.zero;

        protected override void PostPipelineStageCallback(CinemachineVirtualCameraBase vcam, CinemachineCore.Stage stage, ref CameraState state, float deltaTime)
        {
            if (stage == CinemachineCore.Stage.Aim) state.PositionCorrection += state.CorrectedOrientation * m_Offset;
        }
    }
}
