// Stand-in for Unity's Cinemachine package (Cinemachine.CinemachineVirtualCameraBase, CinemachineVirtualCamera,
// CinemachineFreeLook, CinemachineClearShot, CinemachineComponentBase, CinemachineTransposer, CinemachineComposer,
// CinemachineHardLookAt, CinemachineExtension, CinemachineCameraOffset): not the package; cameras and their
// components hold their fields (priority, follow and look-at targets, lens, offsets); the state a camera reports is
// its own transform pose, with no body/aim/noise pipeline run.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Cinemachine
{
    public abstract class CinemachineVirtualCameraBase : MonoBehaviour, ICinemachineCamera
    {
        static int s_ActivationCounter;
        internal int m_ActivationStamp;
        internal readonly List<CinemachineExtension> m_Extensions = new List<CinemachineExtension>();

        public int m_Priority = 10;
        public string[] m_ExcludedPropertiesInInspector = Array.Empty<string>();
        public CinemachineCore.Stage[] m_LockStageInInspector = Array.Empty<CinemachineCore.Stage>();

        public virtual string Name => name;
        public virtual string Description => "";
        public int Priority { get => m_Priority; set => m_Priority = value; }
        public abstract Transform LookAt { get; set; }
        public abstract Transform Follow { get; set; }
        public abstract CameraState State { get; }
        public GameObject VirtualCameraGameObject => this == null ? null : gameObject;
        public virtual bool IsValid => this != null;
        public ICinemachineCamera ParentCamera => transform.parent != null ? transform.parent.GetComponent<CinemachineVirtualCameraBase>() : null;
        public bool PreviousStateIsValid { get; set; }
        public bool FollowTargetAttachment { get; set; } = true;
        public bool LookAtTargetAttachment { get; set; } = true;

        protected CinemachineVirtualCameraBase() { m_ActivationStamp = ++s_ActivationCounter; }

        /// <summary>Makes this camera win ties with cameras of the same priority.</summary>
        public void MoveToTopOfPrioritySubqueue() => m_ActivationStamp = ++s_ActivationCounter;

        public virtual bool IsLiveChild(ICinemachineCamera vcam, bool dominantChildOnly = false) => false;
        public void UpdateCameraState(Vector3 worldUp, float deltaTime) => InternalUpdateCameraState(worldUp, deltaTime);
        public virtual void InternalUpdateCameraState(Vector3 worldUp, float deltaTime) { }
        public virtual void OnTransitionFromCamera(ICinemachineCamera fromCam, Vector3 worldUp, float deltaTime) { }
        public virtual void OnTargetObjectWarped(Transform target, Vector3 positionDelta) { }
        public virtual void ForceCameraPosition(Vector3 pos, Quaternion rot) { transform.position = pos; transform.rotation = rot; }

        public virtual void AddExtension(CinemachineExtension extension) { if (!m_Extensions.Contains(extension)) m_Extensions.Add(extension); }
        public virtual void RemoveExtension(CinemachineExtension extension) => m_Extensions.Remove(extension);

        protected virtual void OnEnable() { MoveToTopOfPrioritySubqueue(); }
        protected virtual void OnDisable() { }
        protected virtual void Start() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnValidate() { }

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
        public CameraState.BlendHintValue m_BlendHint;

        public override Transform LookAt { get => m_LookAt; set => m_LookAt = value; }
        public override Transform Follow { get => m_Follow; set => m_Follow = value; }
        public override CameraState State => PoseState(m_Lens, m_LookAt);

        public CinemachineComponentBase[] GetComponentPipeline() => GetComponentsInChildren<CinemachineComponentBase>(true);

        public T GetCinemachineComponent<T>() where T : CinemachineComponentBase
        {
            foreach (var c in GetComponentPipeline()) if (c is T t) return t;
            return null;
        }
        public CinemachineComponentBase GetCinemachineComponent(CinemachineCore.Stage stage)
        {
            foreach (var c in GetComponentPipeline()) if (c.Stage == stage) return c;
            return null;
        }
        public T AddCinemachineComponent<T>() where T : CinemachineComponentBase
        {
            var existing = GetCinemachineComponent<T>();
            if (existing != null) return existing;
            return gameObject.AddComponent<T>();
        }
        public void DestroyCinemachineComponent<T>() where T : CinemachineComponentBase
        {
            foreach (var c in GetComponentPipeline()) if (c is T) UnityEngine.Object.Destroy(c);
        }
        public void InvalidateComponentPipeline() { }
    }

    public class CinemachineFreeLook : CinemachineVirtualCameraBase
    {
        [Serializable]
        public struct Orbit
        {
            public float m_Height;
            public float m_Radius;
            public Orbit(float h, float r) { m_Height = h; m_Radius = r; }
        }

        public Transform m_LookAt;
        public Transform m_Follow;
        public bool m_CommonLens = true;
        public LensSettings m_Lens = LensSettings.Default;
        public AxisState m_YAxis = new AxisState(0f, 1f, false, true, 2f, 0.2f, 0.1f, "Mouse Y", false);
        public AxisState m_XAxis = new AxisState(-180f, 180f, true, false, 300f, 0.1f, 0.1f, "Mouse X", true);
        public Orbit[] m_Orbits = { new Orbit(4.5f, 1.75f), new Orbit(2.5f, 3f), new Orbit(0.4f, 1.3f) };
        public float m_SplineCurvature = 0.2f;

        public override Transform LookAt { get => m_LookAt; set => m_LookAt = value; }
        public override Transform Follow { get => m_Follow; set => m_Follow = value; }
        public override CameraState State => PoseState(m_Lens, m_LookAt);
    }

    /// <summary>Picks, among its child cameras, the one of highest priority (no shot evaluation).</summary>
    public class CinemachineClearShot : CinemachineVirtualCameraBase
    {
        public Transform m_LookAt;
        public Transform m_Follow;
        public float m_ActivateAfter;
        public float m_MinDuration;
        public bool m_RandomizeChoice;
        public CinemachineBlendDefinition m_DefaultBlend = new CinemachineBlendDefinition(CinemachineBlendDefinition.Style.Cut, 0f);

        public override Transform LookAt { get => m_LookAt; set => m_LookAt = value; }
        public override Transform Follow { get => m_Follow; set => m_Follow = value; }

        public CinemachineVirtualCameraBase[] ChildCameras
        {
            get
            {
                var list = new List<CinemachineVirtualCameraBase>();
                foreach (Transform child in transform)
                {
                    var cam = child.GetComponent<CinemachineVirtualCameraBase>();
                    if (cam != null) list.Add(cam);
                }
                return list.ToArray();
            }
        }

        public ICinemachineCamera LiveChild
        {
            get
            {
                CinemachineVirtualCameraBase best = null;
                foreach (var c in ChildCameras)
                    if (c.isActiveAndEnabled && (best == null || c.Priority > best.Priority || (c.Priority == best.Priority && c.m_ActivationStamp > best.m_ActivationStamp)))
                        best = c;
                return best;
            }
        }

        public override bool IsLiveChild(ICinemachineCamera vcam, bool dominantChildOnly = false) => vcam != null && vcam == LiveChild;
        public override CameraState State => LiveChild != null ? LiveChild.State : PoseState(LensSettings.Default, m_LookAt);
    }

    public abstract class CinemachineComponentBase : MonoBehaviour
    {
        protected const float Epsilon = 0.0001f;
        public CinemachineVirtualCameraBase VirtualCamera => GetComponentInParent<CinemachineVirtualCameraBase>();
        public Transform FollowTarget => VirtualCamera != null ? VirtualCamera.Follow : null;
        public Transform LookAtTarget => VirtualCamera != null ? VirtualCamera.LookAt : null;
        public Vector3 FollowTargetPosition => FollowTarget != null ? FollowTarget.position : Vector3.zero;
        public Quaternion FollowTargetRotation => FollowTarget != null ? FollowTarget.rotation : Quaternion.identity;
        public Vector3 LookAtTargetPosition => LookAtTarget != null ? LookAtTarget.position : Vector3.zero;
        public abstract bool IsValid { get; }
        public abstract CinemachineCore.Stage Stage { get; }
        public virtual bool BodyAppliesAfterAim => false;
        public abstract void MutateCameraState(ref CameraState curState, float deltaTime);
        public virtual void PrePipelineMutateCameraState(ref CameraState curState, float deltaTime) { }
        public virtual void OnTargetObjectWarped(Transform target, Vector3 positionDelta) { }
        public virtual float GetMaxDampTime() => 0f;
    }

    public class CinemachineTransposer : CinemachineComponentBase
    {
        public enum BindingMode { LockToTargetOnAssign = 0, LockToTargetWithWorldUp = 1, LockToTargetNoRoll = 2, LockToTarget = 3, WorldSpace = 4, SimpleFollowWithWorldUp = 5 }
        public enum AngularDampingMode { Euler = 0, Quaternion = 1 }

        public BindingMode m_BindingMode = BindingMode.LockToTargetWithWorldUp;
        public Vector3 m_FollowOffset = new Vector3(0f, 0f, -10f);
        public float m_XDamping = 1f;
        public float m_YDamping = 1f;
        public float m_ZDamping = 1f;
        public AngularDampingMode m_AngularDampingMode;
        public float m_PitchDamping;
        public float m_YawDamping;
        public float m_RollDamping;
        public float m_AngularDamping;

        public override bool IsValid => enabled && FollowTarget != null;
        public override CinemachineCore.Stage Stage => CinemachineCore.Stage.Body;
        public Vector3 EffectiveOffset => m_FollowOffset;

        /// <summary>Places the camera at the target plus the offset (in the target's frame unless world space), with no damping.</summary>
        public override void MutateCameraState(ref CameraState curState, float deltaTime)
        {
            if (!IsValid) return;
            Transform t = FollowTarget;
            curState.RawPosition = m_BindingMode == BindingMode.WorldSpace ? t.position + m_FollowOffset : t.position + t.rotation * m_FollowOffset;
        }
    }

    public class CinemachineComposer : CinemachineComponentBase
    {
        public Vector3 m_TrackedObjectOffset = Vector3.zero;
        public float m_LookaheadTime;
        public float m_LookaheadSmoothing;
        public bool m_LookaheadIgnoreY;
        public float m_HorizontalDamping = 0.5f;
        public float m_VerticalDamping = 0.5f;
        public float m_ScreenX = 0.5f;
        public float m_ScreenY = 0.5f;
        public float m_DeadZoneWidth;
        public float m_DeadZoneHeight;
        public float m_SoftZoneWidth = 0.8f;
        public float m_SoftZoneHeight = 0.8f;
        public float m_BiasX;
        public float m_BiasY;
        public bool m_CenterOnActivate = true;

        public override bool IsValid => enabled && LookAtTarget != null;
        public override CinemachineCore.Stage Stage => CinemachineCore.Stage.Aim;
        public Vector3 TrackedPoint => LookAtTarget != null ? LookAtTarget.position + m_TrackedObjectOffset : Vector3.zero;

        public override void MutateCameraState(ref CameraState curState, float deltaTime)
        {
            if (!IsValid) return;
            Vector3 dir = TrackedPoint - curState.CorrectedPosition;
            if (dir.sqrMagnitude > Epsilon) curState.RawOrientation = Quaternion.LookRotation(dir, curState.ReferenceUp);
        }
    }

    public class CinemachineHardLookAt : CinemachineComponentBase
    {
        public override bool IsValid => enabled && LookAtTarget != null;
        public override CinemachineCore.Stage Stage => CinemachineCore.Stage.Aim;
        public override void MutateCameraState(ref CameraState curState, float deltaTime)
        {
            if (!IsValid) return;
            Vector3 dir = LookAtTarget.position - curState.CorrectedPosition;
            if (dir.sqrMagnitude > Epsilon) curState.RawOrientation = Quaternion.LookRotation(dir, curState.ReferenceUp);
        }
    }

    /// <summary>An extension to a virtual camera's pipeline; registers itself with the camera it sits on.</summary>
    public abstract class CinemachineExtension : MonoBehaviour
    {
        protected const float Epsilon = 0.0001f;
        CinemachineVirtualCameraBase m_VcamOwner;

        public CinemachineVirtualCameraBase VirtualCamera
        {
            get
            {
                if (m_VcamOwner == null) m_VcamOwner = GetComponent<CinemachineVirtualCameraBase>();
                return m_VcamOwner;
            }
        }

        protected virtual void Awake() => ConnectToVcam(true);
        protected virtual void OnEnable() { }
        protected virtual void OnDestroy() => ConnectToVcam(false);

        protected virtual void ConnectToVcam(bool connect)
        {
            var vcam = VirtualCamera;
            if (vcam == null) return;
            if (connect) vcam.AddExtension(this); else vcam.RemoveExtension(this);
        }

        public virtual void PrePipelineMutateCameraStateCallback(CinemachineVirtualCameraBase vcam, ref CameraState curState, float deltaTime) { }

        /// <summary>Called by the pipeline after each stage; the stand-in's brain does not run one.</summary>
        public void InvokePostPipelineStageCallback(CinemachineVirtualCameraBase vcam, CinemachineCore.Stage stage, ref CameraState state, float deltaTime)
            => PostPipelineStageCallback(vcam, stage, ref state, deltaTime);

        protected abstract void PostPipelineStageCallback(CinemachineVirtualCameraBase vcam, CinemachineCore.Stage stage, ref CameraState state, float deltaTime);

        public virtual void OnTargetObjectWarped(Transform target, Vector3 positionDelta) { }
        public virtual bool OnTransitionFromCamera(ICinemachineCamera fromCam, Vector3 worldUp, float deltaTime) => false;
        public virtual float GetMaxDampTime() => 0f;

        protected T GetExtraState<T>(ICinemachineCamera vcam) where T : class, new()
        {
            if (!m_ExtraState.TryGetValue(vcam, out var s)) m_ExtraState[vcam] = s = new T();
            return (T)s;
        }
        readonly Dictionary<ICinemachineCamera, object> m_ExtraState = new Dictionary<ICinemachineCamera, object>();
    }

    public class CinemachineCameraOffset : CinemachineExtension
    {
        public Vector3 m_Offset = Vector3.zero;
        public CinemachineCore.Stage m_ApplyAfter = CinemachineCore.Stage.Aim;
        public bool m_PreserveComposition;

        protected override void PostPipelineStageCallback(CinemachineVirtualCameraBase vcam, CinemachineCore.Stage stage, ref CameraState state, float deltaTime)
        {
            if (stage == m_ApplyAfter) state.PositionCorrection += state.FinalOrientation * m_Offset;
        }
    }
}
