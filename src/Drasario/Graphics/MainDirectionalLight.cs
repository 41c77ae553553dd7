/*
 * Plain data holders for the frame's chosen sun and shadowed-light selection, filled by
 * LightManagement. A handle of -1 means nothing was chosen, which the validity properties check.
 */
using UnityEngine;

namespace Drasario.Graphics
{
    public struct MainDirectionalLight
    {
        public int lightHandle;
        public Vector3 wsDirection;
        public Color color;
        public bool hasShadows;

        public bool IsValid => !(lightHandle == -1);
    }

    public struct ShadowedLights
    {
        public int LightCount;
        public int MainDirectionalLightHandle;
        public int UnityMainDirectionalLightIndex;
        public int[] LightIndices;
        public int[] UnityLightIndices;

        public bool HasMainDirectionalLight => !(MainDirectionalLightHandle == -1);
    }
}
