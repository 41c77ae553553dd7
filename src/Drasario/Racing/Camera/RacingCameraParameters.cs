/*
 * A serializable set of racing camera values: base offsets, FOV, components and a frame-rotation
 * flag, with an accessor per offset axis.
 */
using System;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Racing.Camera
{
[Serializable]
public struct RacingCameraParameters
{
    [SerializeField]
    public Vector3 basePositionOffset;
    [SerializeField]
    public Vector3 baseLookAtOffset;
    [SerializeField]
    public float baseFov;
    [SerializeField]
    public IRacingCameraComponent[] racingCameraComponents;
    [SerializeField]
    public bool ignoreTargetFrameRotation;
    
    /// <summary>
    /// x, y and z map to side, height and forward, the order RacingCamera applies offsets along
    /// right, up and forward.
    /// </summary>
    public float PositionOffsetSide => basePositionOffset.x; 
    public float PositionOffsetHeight => basePositionOffset.y; 
    public float PositionOffsetForward => basePositionOffset.z; 
    public float LookAtOffsetSide => baseLookAtOffset.x; 
    public float LookAtOffsetUp => baseLookAtOffset.y; 
    public float LookAtOffsetForward => baseLookAtOffset.z; 
}
}
