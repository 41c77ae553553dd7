using System;
using Drasario.Physics.DOTS;
using Drasario.Serialization;
using Drasario.Common;
using Drasario.Vehicle.DOTS;
using Drasario.Physics;

//DRASARIO_BEGIN_SCRIPT_IGNORE

namespace Drasario.Vehicle
{
    // The MaterialDataMotion replaces individual bools IsGround and IsOnRoadSide with a unique variable materialInfo.
    // Much more general than a bool, it also enables storing PhysicsMaterialCategory.
    internal class MaterialDataMotion : ISerializable
    {
        /// <summary>
        /// All material state lives in this one blob, so copying the blob copies every derived
        /// property below.
        /// </summary>
        private PhysicsMaterialExtraInfosBlob _physicsMaterialExtraInfosBlob;

        internal PhysicsMaterialExtraInfosBlob PhysicsMaterialExtraInfosBlob
        {
            get { return _physicsMaterialExtraInfosBlob; }
        }
        internal PhysicsMaterialCategory MaterialCategory
        {
            get { return _physicsMaterialExtraInfosBlob.MaterialCategory; }
        }
        internal Guid MaterialGUID
        {
            get { return _physicsMaterialExtraInfosBlob.GUID; }
        }

        internal bool IsGround
        {
            get { return _physicsMaterialExtraInfosBlob.IsGround(); }
        }
        internal bool IsOnRoadSide
        {
            get { return _physicsMaterialExtraInfosBlob.IsOnRoadSide(); }
        }

        internal void Set(MaterialDataMotion materialDataMotion)
        {
            // A null source leaves the current material unchanged instead of clearing it.
            if (materialDataMotion != null)
            {
                _physicsMaterialExtraInfosBlob = materialDataMotion._physicsMaterialExtraInfosBlob;
            }
        }

        internal void Fill(PhysicsMaterialExtraInfosBlob physicsMaterialExtraInfosBlob)
        {
            _physicsMaterialExtraInfosBlob = physicsMaterialExtraInfosBlob;
        }

        internal void ApplyToNative(ref NativeWheel nativeWheel)
        {
            nativeWheel.SetPhysicsMaterialExtraInfosBlob(_physicsMaterialExtraInfosBlob);
        }

        private Guid GetPhysicsMaterialExtraInfosGuid()
        {
            //We must write Guid in a string because it is not primitive 
            //And all the related serialization would not compile with IL2CPP on the target iOS architecture (arm64)
            //Internal compiler method InlineGenericVirtualMethods is not supported there

            return _physicsMaterialExtraInfosBlob.GUID;
        }

        public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            // The Guid is passed through the serializer as a string; on write it is written out,
            // on read it is replaced and then parsed.
            string guidString = GetPhysicsMaterialExtraInfosGuid().ToString();
            serializer.Serialize(ref guidString, "guid");
            // The Guid constructor throws on a string that is not a valid Guid.
            Guid deserializedGuid = new Guid(guidString);
            // The blob is looked up again from the singleton using the Guid, so only the Guid is
            // stored; this runs on both write and read.
            SingletonScriptableObject<PhysicsMaterialExtraInfosSingleton>.Instance.TryGetPhysicsMaterialExtraInfosBlob(deserializedGuid, out _physicsMaterialExtraInfosBlob);
        }
    }
}

//DRASARIO_END_SCRIPT_IGNORE
