/*
 * Per-axle contact summary used by the wheel airborne check: three ground-distance flags packed in
 * one bit field, contact direction vectors in world and local form, a contact point, a local
 * anchor and a normal offset. Merge builds one summary from two others, which is how an axle
 * combines the data of its two wheels.
 */
using System.Runtime.InteropServices;
using Drasario.Common;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Vehicle.DOTS
{
    /// <summary>
    /// Data used internaly by the wheel airborne check
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ContactInfos
    {
        /// <summary>
        /// Holds the IsInTheAir, IsFarFromGround and IsVeryFarFromGround flags; each property
        /// passes its own constant to GetBit and SetBit, so a new flag needs a constant not used
        /// here.
        /// </summary>
        private BitArray _flags;
        
        private float3    _contactLateral;
        private float3    _contactLocalLateral;
        private float3    _contactNormal;
        private float3    _contactLocalNormal;
        private float3    _contactLongitudinal;
        private float3    _contactLocalLongitudinal;
        private float3    _contactPosition;
        private float3    _contactLocalAnchor;

        private float     _contactNormalOffset;


        internal float3 ContactLateral { get => _contactLateral; set => _contactLateral = value; }
        internal float3 ContactLocalLateral { get => _contactLocalLateral; set => _contactLocalLateral = value; }
        internal float3 ContactNormal { get => _contactNormal; set => _contactNormal = value; }
        internal float3 ContactLocalNormal { get => _contactLocalNormal; set => _contactLocalNormal = value; }
        internal float3 ContactLongitudinal { get => _contactLongitudinal; set => _contactLongitudinal = value; }
        internal float3 ContactLocalLongitudinal { get => _contactLocalLongitudinal; set => _contactLocalLongitudinal = value; }
        internal float3 ContactPosition { get => _contactPosition; set => _contactPosition = value; }
        internal float3 ContactLocalAnchor { get => _contactLocalAnchor; set => _contactLocalAnchor = value; }
        internal float ContactNormalOffset { get => _contactNormalOffset; set => _contactNormalOffset = value; }

        internal bool IsFarFromGround
        {
            get => _flags.GetBit(512);
            set => _flags.SetBit(512, value);
        }

        internal bool IsVeryFarFromGround
        {
            get => _flags.GetBit(1024);
            set => _flags.SetBit(1024, value);
        }

        internal bool IsInTheAir
        {
            get => _flags.GetBit(256);
            set => _flags.SetBit(256,value);
        }

        /// <summary>
        /// Writes into this instance and leaves both arguments unchanged. A flag stays true only
        /// when both inputs have it, so the pair counts as in the air only when neither side
        /// touches the ground. Each direction becomes the normalized sum of the two inputs, so two
        /// unit vectors give their mean direction; for example normals (0,1,0) and (0,0.8,0.6) sum
        /// to (0,1.8,0.6) with length about 1.897, giving about (0,0.949,0.316).
        /// </summary>
        internal void Merge(ContactInfos firstContactInfos, ContactInfos secondContactInfos)
        {
            IsInTheAir = firstContactInfos.IsInTheAir && secondContactInfos.IsInTheAir;
            IsFarFromGround = firstContactInfos.IsFarFromGround && secondContactInfos.IsFarFromGround;
            IsVeryFarFromGround = firstContactInfos.IsVeryFarFromGround && secondContactInfos.IsVeryFarFromGround;

            ContactLateral              = math.normalize(firstContactInfos.ContactLateral + secondContactInfos.ContactLateral);
            ContactLocalLateral         = math.normalize(firstContactInfos.ContactLocalLateral + secondContactInfos.ContactLocalLateral);
            ContactNormal               = math.normalize(firstContactInfos.ContactNormal + secondContactInfos.ContactNormal);
            ContactLocalNormal          = math.normalize(firstContactInfos.ContactLocalNormal + secondContactInfos.ContactLocalNormal);
            ContactLongitudinal         = math.normalize(firstContactInfos.ContactLongitudinal + secondContactInfos.ContactLongitudinal);
            ContactLocalLongitudinal    = math.normalize(firstContactInfos.ContactLocalLongitudinal + secondContactInfos.ContactLocalLongitudinal);

            // Points and the scalar offset are plain midpoints, not normalized: positions (0,0,0)
            // and (2,0,0) merge to (1,0,0).
            ContactPosition             = 0.5f * (firstContactInfos.ContactPosition + secondContactInfos.ContactPosition);
            ContactLocalAnchor          = 0.5f * (firstContactInfos.ContactLocalAnchor + secondContactInfos.ContactLocalAnchor);
            ContactNormalOffset         = 0.5f * (firstContactInfos.ContactNormalOffset + secondContactInfos.ContactNormalOffset);
        }
    }
}
