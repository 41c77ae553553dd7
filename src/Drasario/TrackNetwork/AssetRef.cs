/*
 * Wraps one Unity object reference so it can be written and read through the Dtd binder, whose
 * registration is hooked from the static constructor. Wrappers are made by FromAsset or filled by
 * CopyFrom, Versionning or the binder's read callback, and all of these write the same protected
 * field that both Asset properties read.
 */
using System;
using UnityEngine;
using Drasario.Dtd;
using Drasario.Common;

namespace Drasario.TrackNetwork
{
    public abstract class AssetRef
    {
        protected UnityEngine.Object _asset;
        public UnityEngine.Object Asset { get { return _asset; } }

        static bool UpdateFilePathEnabled = true;

        /// <summary>
        /// Runs once before the first use of AssetRef, subscribing RegisterSerialization so the
        /// type is added whenever the binder raises its bind event.
        /// </summary>
        static AssetRef()
        {
            // Bind to dtb
            UnityDtdBinder.BindEvent += RegisterSerialization;
        }

        public string Name { get { return _asset != null ? _asset.name : string.Empty; } }

        private static void RegisterSerialization(UnityDtdBinder binder)
        {
            // Registers write, read and skip callbacks, each encoding the reference with the first
            // subtype of the Dtd type; the read callback fills the existing instance passed by ref
            // instead of creating a new one.
            binder.AddType("AssetRef", typeof(AssetRef),
               (stream, type, data) =>
               {
                   AssetRef assetRef = (AssetRef)data;
                   binder.WriteUnityReference(stream, type.SubTypes[0], assetRef._asset);
               },
               (Common.DtdBinaryReader stream, Common.DtdType type, ref object data) =>
               {
                   AssetRef assetRef = (AssetRef)data;
                   object objRef = null;
                   binder.ReadUnityReference(stream, type.SubTypes[0], ref objRef);
                   // A read object that is not a Unity object ends as null through the as-cast.
                   assetRef._asset = objRef as UnityEngine.Object;
               }
               , (stream, type) =>
               {
                   binder.SkipUnityReference(stream, type.SubTypes[0]);
               }
           ).IsValueType = true;
        }

        public void CopyFrom(AssetRef assetRef)
        {
            // A null source clears this reference instead of throwing.
            if (assetRef != null)
            {
                _asset = assetRef._asset;
            }
            else
            {
                _asset = null;
            }
        }

        /// <summary>
        /// Create a AssetRef<typeparamref cref="T"/> data type with the <paramref name="assetPath"/> asset reference
        /// </summary>
        /// <typeparam name="T">type of assetref</typeparam>
        /// <param name="assetPath"> asset path</param>
        /// <returns></returns>
        public static AssetRef<T> FromAssetPath<T>(string assetPath) where T : UnityEngine.Object
        {
            // Always logs and returns null here, so callers must handle a missing result.
            Debug.LogError("Cannot get asset from asset path without the InGameEditor mode");
            return null;
        }

        public static AssetRef<T> FromAsset<T>(T asset) where T : UnityEngine.Object
        {
            // Unity's equality also treats a destroyed object as null, so such an asset yields no
            // wrapper at all rather than a wrapper holding null.
            if (asset == null)
            {
                return null;
            }

            AssetRef<T> assetRef = new AssetRef<T>();
            assetRef._asset = asset;
            return assetRef;
        }

        public void Versionning(UnityEngine.Object asset)
        {
            _asset = asset;
        }
    }
}
