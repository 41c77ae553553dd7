/*
 * Carries a 64-bit flag set between the managed side and native vehicle dynamics, with copy,
 * serialization and a stepwise blend that takes one snapshot's flags whole. Apply wraps
 * ApplyNative for a Dynamics object by copying its NativeDynamics out, changing it and assigning
 * it back.
 */
using System;

using Drasario.Serialization;
using Drasario.Vehicle.DOTS;

namespace Drasario.Vehicle
{
    public class FlagsMotion: ISerializable
    {
        protected Common.BitArray64 _flags;
        internal Common.BitArray64 Flags => _flags;
    
        internal void Set(FlagsMotion flagsMotion)
        {
            _flags = flagsMotion._flags;
        }
    
        public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            float realFlags = _flags.Data;
            serializer.Serialize(ref realFlags,"flags");
            _flags.Data = (ulong)realFlags;
        }

        internal void Fill(Dynamics dynamics)
        {
            _flags.Data = dynamics.FlagsData;
        }
        
        internal void Apply(Dynamics dynamics)
        {
            NativeVehicleDynamics nativeDynamics = dynamics.NativeDynamics;
            ApplyNative(ref nativeDynamics);
            dynamics.NativeDynamics = nativeDynamics;
        }

        internal void ApplyNative(ref NativeVehicleDynamics nativeDynamics)
        {
            nativeDynamics.FlagsData = _flags.Data;
        }

        internal void FillFromNative(in NativeVehicleDynamics nativeDynamics)
        {
            _flags.Data = nativeDynamics.Flags.Data;
        }

        /// <summary>
        /// Flags are not interpolated: a ratio above 0.5 takes next, otherwise previous, so exactly
        /// 0.5 keeps previous and 0.51 switches.
        /// </summary>
        internal void Lerp(FlagsMotion previousFlags, FlagsMotion nextFlags, float ratio)
        {
            _flags = ratio > 0.5f ? nextFlags._flags : previousFlags._flags;
        }
    }
}
