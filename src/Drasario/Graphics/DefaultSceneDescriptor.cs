/*
 * A MonoBehaviour that keeps one serialized camera description, readable and replaceable through
 * Camera, and wraps it in a new SceneDescriptor on each GetDescription call.
 */
using UnityEngine;

namespace Drasario.Graphics
{
public class DefaultSceneDescriptor : IGraphicsSceneDescriptor
{
    /// <summary>
    /// Hidden from the inspector but still serialized; the defaults turn on every feature flag and
    /// automatic exposure, and set every rendering layer bit except the sign bit.
    /// </summary>
    [SerializeField]
    [HideInInspector]
    private DrasarioSRPCamera.CameraDescription _cameraDescriptor = new DrasarioSRPCamera.CameraDescription
    {
        featureFlags = DrasarioSRPCamera.FeatureFlags.Everything,
        lodBias = 0,
        physicalCamera = DrasarioSRPCamera.GetDefaultPhysicalCamera(),
        useFixedExposure = false,
        fixedExposure = 1.0f,
        autoExposureMode = DrasarioSRPCamera.AutoExposureMode.Automatic,
        renderingLayerMask = int.MaxValue
    };

    public DrasarioSRPCamera.CameraDescription Camera { get => _cameraDescriptor; set => _cameraDescriptor = value; }

    public override SceneDescriptor GetDescription()
    {
        return new SceneDescriptor(_cameraDescriptor);
    }
}

}
