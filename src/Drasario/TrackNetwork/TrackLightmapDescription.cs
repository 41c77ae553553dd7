/*
 * Serializable settings that pair a runtime platform with the texture formats for color and shadow
 * lightmaps.
 */
using System;
using UnityEngine;

namespace Drasario.TrackNetwork
{
    [Serializable]
    public struct TrackLightmapDescription
    {
        public RuntimePlatform Plateform;
        public TextureFormat ColorFormat;
        public TextureFormat ShadowFormat;
    }
}
