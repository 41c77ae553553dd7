/*
 * Defines the serializable SceneDescriptor value, which holds a camera description, and the
 * abstract MonoBehaviour base whose GetDescription produces one for rendering a scene.
 */
using System;
using UnityEngine;
using GraphicsDrasarioSRPCamera = Drasario.Graphics.DrasarioSRPCamera;

namespace Drasario.Graphics
{
/** Defines scene information relative to its rendering in a scene */
[Serializable]
public struct SceneDescriptor
{
    public GraphicsDrasarioSRPCamera.CameraDescription camera;

    public SceneDescriptor(GraphicsDrasarioSRPCamera.CameraDescription camera)
    {
        this.camera = camera;
    }
}

public abstract class IGraphicsSceneDescriptor : MonoBehaviour
{
    public abstract SceneDescriptor GetDescription();
}

}
