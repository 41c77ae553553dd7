/*
 * Keeps a managed copy of contact geometry: three direction vectors, a contact position and a
 * scalar normal offset. FillFromNative brings the values in from a native ContactInfos and
 * ApplyNative sends them back. The same values can be copied, cloned, serialized or blended from
 * two snapshots with Lerp. Every one of these operations moves all five fields together, so a new
 * field needs a matching line in each method to stay in the round trip.
 */
using UnityEngine;
using UnityEngine.Serialization;

using Drasario.Serialization;
using Drasario.Vehicle.DOTS;

namespace Drasario.Vehicle
{
    internal class ContactInfosMotion : ISerializable
    {  
        private Vector3 _contactLateral = Vector3.zero;
        private Vector3 _contactNormal = Vector3.zero;
        private Vector3 _contactLongitudinal = Vector3.zero;
        private Vector3 _contactPosition = Vector3.zero;
        private float _contactNormalOffset = 0;

        internal Vector3 ContactLateral
        {
            get => _contactLateral;
            set => _contactLateral = value;
        }

        internal Vector3 ContactNormal
        {
            get => _contactNormal;
            set => _contactNormal = value;
        }

        internal Vector3 ContactLongitudinal
        {
            get => _contactLongitudinal;
            set => _contactLongitudinal = value;
        }

        internal Vector3 ContactPosition
        {
            get => _contactPosition;
            set => _contactPosition = value;
        }
        
        internal float ContactNormalOffset
        {
            get => _contactNormalOffset;
            set => _contactNormalOffset = value;
        }

        /// <summary>
        /// Returns a separate instance filled through Set; every field is a Vector3 or a float, so
        /// later changes to either object do not reach the other.
        /// </summary>
        internal ContactInfosMotion Clone()
        {
            var clone = new ContactInfosMotion();
            clone.Set(this);
            return clone;
        }

        /// <summary>
        /// Overwrites all five fields of this instance from source and leaves source unchanged; a
        /// null source throws on its first property read, before anything here is written.
        /// </summary>
        internal void Set(ContactInfosMotion source)
        {
            _contactLateral = source.ContactLateral;
            _contactNormal = source.ContactNormal;
            _contactLongitudinal = source.ContactLongitudinal;
            _contactPosition = source.ContactPosition;
            _contactNormalOffset = source.ContactNormalOffset;
        }

        /// <summary>
        /// Hands each field to the serializer by ref together with a key string, in the same fixed
        /// order as the other methods, so the serializer can assign the field as well as read it.
        /// </summary>
        public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            serializer.Serialize(ref _contactLateral,"ContactLateral");
            serializer.Serialize(ref _contactNormal,"ContactNormal");
            serializer.Serialize(ref _contactLongitudinal,"ContactLongitudinal");
            serializer.Serialize(ref _contactPosition,"ContactPosition");
            serializer.Serialize(ref _contactNormalOffset,"ContactNormalOffset");
        }

        /// <summary>
        /// Copies the five native values into the managed fields, the reverse of ApplyNative.
        /// </summary>
        internal void FillFromNative(ContactInfos nativeContactInfos)
        {
            _contactLateral = nativeContactInfos.ContactLateral;
            _contactNormal = nativeContactInfos.ContactNormal;
            _contactLongitudinal = nativeContactInfos.ContactLongitudinal;
            _contactPosition = nativeContactInfos.ContactPosition;
            _contactNormalOffset = nativeContactInfos.ContactNormalOffset;
        }
        
        /// <summary>
        /// Writes through ref so the caller's own native instance receives all five values.
        /// </summary>
        internal void ApplyNative(ref ContactInfos nativeContactInfos)
        {
            nativeContactInfos.ContactLateral = _contactLateral;
            nativeContactInfos.ContactNormal = _contactNormal;
            nativeContactInfos.ContactLongitudinal = _contactLongitudinal;
            nativeContactInfos.ContactPosition = _contactPosition;
            nativeContactInfos.ContactNormalOffset = _contactNormalOffset;
        }

        /// <summary>
        /// Sets this instance between two snapshots; Vector3.Lerp and Mathf.Lerp clamp ratio to
        /// 0..1, so a position x of 2 before and 6 after gives 4 at 0.5 and stays 6 at 1.3. This
        /// instance may itself be one of the sources, because each field reads both sources before
        /// it is written.
        /// </summary>
        internal void Lerp(ContactInfosMotion previousSource, ContactInfosMotion nextSource, float ratio)
        {
            _contactLateral = Vector3.Lerp(previousSource._contactLateral, nextSource._contactLateral, ratio);
            _contactNormal = Vector3.Lerp(previousSource._contactNormal, nextSource._contactNormal, ratio);
            _contactLongitudinal = Vector3.Lerp(previousSource._contactLongitudinal, nextSource._contactLongitudinal, ratio);
            _contactPosition = Vector3.Lerp(previousSource._contactPosition, nextSource._contactPosition, ratio);
            _contactNormalOffset = Mathf.Lerp(previousSource._contactNormalOffset, nextSource._contactNormalOffset, ratio);
        }
    }
}
