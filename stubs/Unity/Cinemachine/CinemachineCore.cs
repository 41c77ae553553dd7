// Stand-in for Unity's Cinemachine package (Cinemachine.CinemachineCore, CameraState, LensSettings, ICinemachineCamera,
// CinemachineBlendDefinition, AxisState): not the package; the types hold their fields, no camera pipeline runs.
using System;
using UnityEngine;

namespace Cinemachine
{
    public sealed class CinemachineCore
    {
        public enum Stage { Body = 0, Aim = 1, Noise = 2, Finalize = 3 }

        public delegate float AxisInputDelegate(string axisName);

        /// <summary>Reads an input axis for cameras that take user input; the game may replace it.</summary>
        public static AxisInputDelegate GetInputAxis = name => 0f;

        public static readonly string kVersionString = "2.x (stand-in)";
        static CinemachineCore s_Instance;
        public static CinemachineCore Instance => s_Instance ??= new CinemachineCore();
        public static float UniformDeltaTimeOverride = -1f;
        public static float CurrentTimeOverride = -1f;

        public int BrainCount => UnityEngine.Object.FindObjectsOfType<CinemachineBrain>().Length;
        public CinemachineBrain GetActiveBrain(int index)
        {
            var brains = UnityEngine.Object.FindObjectsOfType<CinemachineBrain>();
            return index >= 0 && index < brains.Length ? brains[index] : null;
        }
        public int VirtualCameraCount => UnityEngine.Object.FindObjectsOfType<CinemachineVirtualCameraBase>().Length;
        public bool IsLive(ICinemachineCamera vcam)
        {
            foreach (var b in UnityEngine.Object.FindObjectsOfType<CinemachineBrain>())
                if (b.isActiveAndEnabled && b.IsLive(vcam)) return true;
            return false;
        }
    }

    public interface ICinemachineCamera
    {
        string Name { get; }
        string Description { get; }
        int Priority { get; set; }
        Transform LookAt { get; set; }
        Transform Follow { get; set; }
        CameraState State { get; }
        GameObject VirtualCameraGameObject { get; }
        bool IsValid { get; }
        ICinemachineCamera ParentCamera { get; }
        bool IsLiveChild(ICinemachineCamera vcam, bool dominantChildOnly = false);
        void UpdateCameraState(Vector3 worldUp, float deltaTime);
        void InternalUpdateCameraState(Vector3 worldUp, float deltaTime);
        void OnTransitionFromCamera(ICinemachineCamera fromCam, Vector3 worldUp, float deltaTime);
        void OnTargetObjectWarped(Transform target, Vector3 positionDelta);
    }

    [Serializable]
    public struct LensSettings
    {
        public static LensSettings Default => new LensSettings(40f, 10f, 0.1f, 5000f, 0f);
        public float FieldOfView;
        public float OrthographicSize;
        public float NearClipPlane;
        public float FarClipPlane;
        public float Dutch;
        public Vector2 LensShift;
        public bool Orthographic { get; set; }
        public LensSettings(float verticalFOV, float orthographicSize, float nearClip, float farClip, float dutch)
        {
            FieldOfView = verticalFOV; OrthographicSize = orthographicSize; NearClipPlane = nearClip; FarClipPlane = farClip; Dutch = dutch;
            LensShift = Vector2.zero;
            Orthographic = false;
        }
        public static LensSettings FromCamera(Camera fromCamera)
        {
            var lens = Default;
            if (fromCamera != null)
            {
                lens.FieldOfView = fromCamera.fieldOfView;
                lens.NearClipPlane = fromCamera.nearClipPlane;
                lens.FarClipPlane = fromCamera.farClipPlane;
            }
            return lens;
        }
        public static LensSettings Lerp(LensSettings a, LensSettings b, float t)
        {
            t = Mathf.Clamp01(t);
            return new LensSettings(Mathf.Lerp(a.FieldOfView, b.FieldOfView, t), Mathf.Lerp(a.OrthographicSize, b.OrthographicSize, t),
                Mathf.Lerp(a.NearClipPlane, b.NearClipPlane, t), Mathf.Lerp(a.FarClipPlane, b.FarClipPlane, t), Mathf.Lerp(a.Dutch, b.Dutch, t));
        }
    }

    /// <summary>The camera's computed state: raw pose, corrections the extensions add, lens and look-at point.</summary>
    public struct CameraState
    {
        [Flags]
        public enum BlendHintValue { Nothing = 0, NoPosition = 1, NoOrientation = 2, NoTransform = 3, SphericalPositionBlend = 4, CylindricalPositionBlend = 8, RadialAimBlend = 16, IgnoreLookAtTarget = 32, NoLens = 64 }

        public static readonly Vector3 kNoPoint = new Vector3(float.NaN, float.NaN, float.NaN);

        public LensSettings Lens;
        public Vector3 ReferenceUp;
        public Vector3 ReferenceLookAt;
        public Vector3 RawPosition;
        public Quaternion RawOrientation;
        public Vector3 PositionDampingBypass;
        public float ShotQuality;
        public Vector3 PositionCorrection;
        public Quaternion OrientationCorrection;
        public BlendHintValue BlendHint;

        public static CameraState Default => new CameraState
        {
            Lens = LensSettings.Default,
            ReferenceUp = Vector3.up,
            ReferenceLookAt = kNoPoint,
            RawPosition = Vector3.zero,
            RawOrientation = Quaternion.identity,
            ShotQuality = 1f,
            PositionCorrection = Vector3.zero,
            OrientationCorrection = Quaternion.identity,
        };

        public bool HasLookAt => !float.IsNaN(ReferenceLookAt.x) && !float.IsNaN(ReferenceLookAt.y) && !float.IsNaN(ReferenceLookAt.z);
        public Vector3 CorrectedPosition => RawPosition + PositionCorrection;
        public Quaternion CorrectedOrientation => RawOrientation * OrientationCorrection;
        public Vector3 FinalPosition => RawPosition + PositionCorrection;
        public Quaternion FinalOrientation => Mathf.Abs(Lens.Dutch) > 0.0001f
            ? CorrectedOrientation * Quaternion.AngleAxis(Lens.Dutch, Vector3.forward) : CorrectedOrientation;
    }

    [Serializable]
    public struct CinemachineBlendDefinition
    {
        public enum Style { Cut = 0, EaseInOut = 1, EaseIn = 2, EaseOut = 3, HardIn = 4, HardOut = 5, Linear = 6, Custom = 7 }
        public Style m_Style;
        public float m_Time;
        public AnimationCurve m_CustomCurve;
        public CinemachineBlendDefinition(Style style, float time) { m_Style = style; m_Time = time; m_CustomCurve = null; }
        public float BlendTime => m_Style == Style.Cut ? 0f : m_Time;
    }

    [Serializable]
    public struct AxisState
    {
        public enum SpeedMode { MaxSpeed = 0, InputValueGain = 1 }
        public float Value;
        public SpeedMode m_SpeedMode;
        public float m_MaxSpeed;
        public float m_AccelTime;
        public float m_DecelTime;
        public string m_InputAxisName;
        public float m_InputAxisValue;
        public bool m_InvertInput;
        public float m_MinValue;
        public float m_MaxValue;
        public bool m_Wrap;
        public AxisState(float minValue, float maxValue, bool wrap, bool rangeLocked, float maxSpeed, float accelTime, float decelTime, string name, bool invert)
        {
            Value = (minValue + maxValue) / 2f;
            m_SpeedMode = SpeedMode.MaxSpeed;
            m_MaxSpeed = maxSpeed; m_AccelTime = accelTime; m_DecelTime = decelTime;
            m_InputAxisName = name; m_InputAxisValue = 0f; m_InvertInput = invert;
            m_MinValue = minValue; m_MaxValue = maxValue; m_Wrap = wrap;
        }
    }
}
