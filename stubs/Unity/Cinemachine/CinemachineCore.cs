// Stand-in for Unity's Cinemachine package (Cinemachine.CinemachineCore, ICinemachineCamera, CameraState,
// LensSettings, CinemachineBlendDefinition, AxisState): not the package; the types hold their fields, no camera
// pipeline runs.
using System;
using UnityEngine;

namespace Cinemachine
{
    public sealed class CinemachineCore
    {
        public enum Stage { Body = 0, Aim = 1, Noise = 2, Finalize = 3 }

        public delegate float AxisInputDelegate(string axisName);

        /// <summary>Reads an input axis for cameras that take user input; the game may replace it.</summary>
        public static AxisInputDelegate GetInputAxis = axisName => 0f;
    }

    public interface ICinemachineCamera
    {
        int Priority { get; set; }
        Transform LookAt { get; set; }
        Transform Follow { get; set; }
        CameraState State { get; }
        GameObject VirtualCameraGameObject { get; }
    }

    [Serializable]
    public struct LensSettings
    {
        public static LensSettings Default => new LensSettings { FieldOfView = 40f, NearClipPlane = 0.1f, FarClipPlane = 5000f };
        public float FieldOfView;
        public float NearClipPlane;
        public float FarClipPlane;
    }

    /// <summary>The camera's computed state: raw pose, corrections the extensions add, lens and look-at point.</summary>
    public struct CameraState
    {
        public LensSettings Lens;
        public Vector3 ReferenceUp;
        public Vector3 ReferenceLookAt;
        public Vector3 RawPosition;
        public Quaternion RawOrientation;
        public Vector3 PositionCorrection;
        public Quaternion OrientationCorrection;

        public static CameraState Default => new CameraState
        {
            Lens = LensSettings.Default,
            ReferenceUp = Vector3.up,
            RawOrientation = Quaternion.identity,
            OrientationCorrection = Quaternion.identity,
        };

        public Vector3 CorrectedPosition => RawPosition + PositionCorrection;
        public Quaternion CorrectedOrientation => RawOrientation * OrientationCorrection;
    }

    [Serializable]
    public struct CinemachineBlendDefinition
    {
        public enum Style { Cut = 0, EaseInOut = 1, EaseIn = 2, EaseOut = 3, HardIn = 4, HardOut = 5, Linear = 6, Custom = 7 }
        public Style m_Style;
        public float m_Time;
        public CinemachineBlendDefinition(Style style, float time) { m_Style = style; m_Time = time; }
    }

    [Serializable]
    public struct AxisState
    {
        public float Value;
        public float m_MaxSpeed;
    }
}
