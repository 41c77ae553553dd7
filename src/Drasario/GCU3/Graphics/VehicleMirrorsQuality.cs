/*
 * A quality asset for vehicle mirror rendering. It chooses either one camera shared by all mirrors
 * or one camera per mirror, and holds the render texture size, format, depth bits, fields of view
 * and clip planes. CameraCount is derived from that choice.
 */
using System.Runtime.CompilerServices;

using Drasario.Common.Quality;

using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace Drasario.GCU3.Graphics
{
    [CreateAssetMenu(fileName = "VehicleMirrorsQuality", menuName = "Drasario/GCU3/Graphics/VehicleMirrorsQuality", order = 0)]
    public class VehicleMirrorsQuality : Drasario.Common.Quality.Quality
    {
        public enum QualityLevelEnum
        {
            GlobalCamera, // single camera shared between all the mirrors on the vehicle
            PerMirrorCamera, // one camera per each mirror on the vehicle
        }
        [SerializeField]
        public QualityLevelEnum QualityLevel;

        public int CameraCount
        {
            get
            {
                // GlobalCamera gives 1. PerMirrorCamera, and any other cast value, gives 3.
                return QualityLevel switch
                {
                    QualityLevelEnum.GlobalCamera => 1,
                    QualityLevelEnum.PerMirrorCamera => 3, // middle, drivers, passenger
                    _ => 3,
                };
            }
        }
        [SerializeField]
        public bool Enabled = true;
        /// <summary>
        /// Min(1) only clamps values entered in the inspector. Values set from code are not
        /// limited.
        /// </summary>
        [SerializeField, Min(1)]
        public float PixelsPerMeter = 512f;
        /// <summary>
        /// The defaults of 768 by 256 give a 3:1 texture.
        /// </summary>
        [SerializeField, Min(1)]
        public int TextureWidth = 768;
        [SerializeField, Min(1)]
        public int TextureHeight = 256;
        [SerializeField]
        public GraphicsFormat GraphicsFormat = GraphicsFormat.B10G11R11_UFloatPack32;
        [SerializeField]
        public int DepthBufferBits = 24;
        /// <summary>
        /// Used in GlobalCamera mode. In per-mirror mode, the middle and side fields of view below
        /// apply instead.
        /// </summary>
        [SerializeField, Min(1)]
        public float GlobalCameraFieldOfView = 20;
        [SerializeField, Min(1)]
        public float MiddleMirrorFieldOfView = 7;
        [SerializeField, Min(1)]
        public float SideMirrorFieldOfView = 20;
        [SerializeField]
        public float NearClipPlane = 0.01f;
        [SerializeField]
        public float FarClipPlane = 100000f;
    }
}
