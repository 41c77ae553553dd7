/*
 * Describes a physical camera's exposure settings (aperture, shutter time, ISO, exposure
 * compensation) plus focus, and provides the static math that turns them into EV100, exposure
 * multipliers and luminance. The struct is sequential and serializable, and its size is published
 * as Stride for use as a GPU buffer element. The constructors and ClampedFStop clamp the f-stop to
 * 1.2–64, but direct writes to the public fStop field bypass that clamp.
 */
using System;
using System.Runtime.InteropServices;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;

namespace Drasario.Graphics
{
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct PhysicalCamera
    {
        /// <summary>
        /// Same limits as the Range attribute on fStop.
        /// </summary>
        private static readonly Vector2 MinMaxFStop = new Vector2(1.2f, 64.0f);
        public static readonly int Stride           = UnsafeUtility.SizeOf<PhysicalCamera>();
        
        /// <summary>
        /// FormerlySerializedAs lets data saved under the listed field names load into these
        /// fields.
        /// </summary>
        [UnityEngine.Serialization.FormerlySerializedAs("_fstop")]
        [Range(1.2f, 64.0f)]
        public float fStop;

        [UnityEngine.Serialization.FormerlySerializedAs("_shutterSpeed")]
        public float shutterSpeed;

        [UnityEngine.Serialization.FormerlySerializedAs("_iso")]
        public float iso;

        [UnityEngine.Serialization.FormerlySerializedAs("_exposureCompensation")]
        [Range(-20f, 20f)]
        public float exposureCompensation;

        public bool autoFocus;
        public float focus;
        
        /// <summary>
        /// Clamps on both read and write, so the value read is in range even if fStop was set
        /// directly.
        /// </summary>
        public float ClampedFStop 
        { 
            get => GetClampedFStop(fStop); 
            set => fStop = GetClampedFStop(value); 
        }
   
        public PhysicalCamera(float fStop, float shutterSpeed, float iso, float exposureCompensation, bool autoFocus, float focus)
         {
             this.fStop                 = GetClampedFStop(fStop);
             this.shutterSpeed          = shutterSpeed;
             this.iso                   = iso;
             this.exposureCompensation  = exposureCompensation;
             this.autoFocus             = autoFocus;
             this.focus                 = focus;
         }
        
        [Obsolete("PhysicalCamera constructor without ISO is obselete. Please use new constructor, with an ISO value of 100 by default to preserve old behaviour if necessary.")]
        public PhysicalCamera(float fStop, float shutterSpeed, float exposureCompensation, bool autoFocus, float focus)
        {
            this.fStop                  = GetClampedFStop(fStop);
            this.shutterSpeed           = shutterSpeed;
            this.iso                    = 100;
            this.exposureCompensation   = exposureCompensation;
            this.autoFocus              = autoFocus;
            this.focus                  = focus;
        }

        /// <summary>
        /// EV100 = log2(N² / t × 100 / ISO); at ISO 200, k is 0.5, which lowers EV by one. iso and
        /// shutterSpeed must be nonzero.
        /// </summary>
        public static float ComputeEV100(float fstop, float shutterSpeed, float iso)
        {
            float k = 100.0f/iso;
            return Mathf.Log((fstop * fstop) / shutterSpeed * k, 2.0f);
        }

        /// <summary>
        /// Compensation is subtracted, so +1 lowers EV by one stop and doubles the exposure
        /// returned by ConvertEV100ToExposure.
        /// </summary>
        public static float ComputeEV100(float fstop, float shutterSpeed, float iso, float exposureCompensation)
        {
            return ComputeEV100(fstop, shutterSpeed, iso) - exposureCompensation;
        }

        /// <summary>
        /// Exposure = 1 / (1.2 × 2^ev100); at ev100 = 0 this is about 0.833.
        /// </summary>
        public static float ConvertEV100ToExposure(float ev100)
        {
            float maxLuminance  = 1.2f * Mathf.Pow(2.0f, ev100);
            return 1.0f / maxLuminance;
        }

        /// <summary>
        /// Inverse of ConvertEV100ToExposure: 0.833333333 is 1 / 1.2, so this computes −log2(1.2 ×
        /// exposure).
        /// </summary>
        public static float ConvertExposureToEV100(float exposure) 
            => -Mathf.Log(exposure / 0.833333333f, 2.0f);
        
        public static float ComputeEV100(PhysicalCamera camera)
            => ComputeEV100(camera.fStop, camera.shutterSpeed, camera.iso, camera.exposureCompensation);

        public static float ComputeExposure(PhysicalCamera camera)
            => ConvertEV100ToExposure(ComputeEV100(camera));

        /// <summary>
        /// Luminance = 2^(ev100 − 3); ComputeEV100FromAvgLuminance is its inverse, for example
        /// luminance 1 corresponds to ev100 3.
        /// </summary>
        public static float ComputeLuminanceFromEV100(float ev100) 
            => Mathf.Pow(2.0f, ev100- 3.0f);

        public static float ComputeEV100FromAvgLuminance(float luminance) 
            => Mathf.Log(luminance, 2.0f) + 3.0f;

        /// <summary>
        /// Expects a base-2 log of luminance, matching ComputeEV100FromAvgLuminance.
        /// </summary>
        public static float ComputeEV100FromLogLuminance(float logLuminance) 
            => logLuminance + 3.0f;

        public static float GetClampedFStop(float fstop) 
            => Mathf.Clamp(fstop, MinMaxFStop.x, MinMaxFStop.y);
    }
}
