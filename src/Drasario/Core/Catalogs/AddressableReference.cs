/*
 * A serializable key made of an asset GUID and an optional sub-object name. It turns into a
 * runtime key of the form guid or guid[name], and TryParse reads that form back. Equality and
 * hashing treat a null and an empty string as the same value, so a reference with both parts unset
 * matches Default.
 */
using Drasario.Common;
using Drasario.Serialization;
using UnityEngine;
using UnityEngine.AddressableAssets;

using Logger = Drasario.Common.Logger;

namespace Drasario.Core.Catalogs
{
    [System.Serializable]
    public struct AddressableReference : IKeyEvaluator, System.IEquatable<AddressableReference>
    {
        public static readonly AddressableReference Default = new AddressableReference(string.Empty, null);

        [SerializeField, DtdSerializeField]
        private string _assetGUID;
        public string AssetGUID => _assetGUID;
        
        [SerializeField, DtdSerializeField]
        private string _subObjectName;
        public string SubObjectName => _subObjectName;

        public AddressableReference(string assetGUID, string subObjectName)
        {
            _assetGUID = assetGUID;
            _subObjectName = subObjectName;
        }

        public object RuntimeKey
        {
            get
            {
                // Replaces a null GUID so the returned key is never null; this writes to the
                // struct itself, not to a copy.
                if (null == _assetGUID)
                {
                    _assetGUID = string.Empty;
                }
                
                // Example: GUID g with sub-object "Mesh" gives "g[Mesh]"; with a null or empty
                // sub-object it gives plain "g".
                return string.IsNullOrEmpty(_subObjectName) ? _assetGUID : $"{_assetGUID}[{_subObjectName}]";
            }
        }

        public bool IsDefault()
        {
            return Equals(Default);
        }

        /// <summary>
        /// Hashes null and empty strings alike, matching Equals.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                // Combines as guidHash * 31 + subHash, wrapping on overflow inside unchecked.
                return (string.IsNullOrEmpty(_assetGUID) ? 0 : _assetGUID.GetHashCode()) * 31
                    + (string.IsNullOrEmpty(_subObjectName) ? 0 : _subObjectName.GetHashCode());
            }
        }

        public override bool Equals(object other)
        {
            // Only a boxed AddressableReference can be equal; null or any other type gives false.
            if (null == other || other.GetType() != typeof(AddressableReference))
            {
                return false;
            }

            return Equals((AddressableReference) other);
        }

        public override string ToString()
        {
            return RuntimeKey.ToString();
        }
        
        public bool Equals(AddressableReference other)
        {
            // Each part counts as unset when null or empty. Two unset parts are equal, an unset
            // part never equals a set one, and set parts compare by ordinal string equality.
            bool isAssetGuidNull = string.IsNullOrEmpty(_assetGUID);
            bool otherIsAssetGuidNull = string.IsNullOrEmpty(other._assetGUID);
            if(isAssetGuidNull != otherIsAssetGuidNull || (!isAssetGuidNull && !_assetGUID.Equals(other._assetGUID)))
            {
                return false;
            }
            
            bool isSubObjectNameNull = string.IsNullOrEmpty(_subObjectName);
            bool otherIsSubObjectNameNull = string.IsNullOrEmpty(other._subObjectName);
            if(isSubObjectNameNull != otherIsSubObjectNameNull || (!isSubObjectNameNull && !_subObjectName.Equals(other._subObjectName)))
            {
                return false;
            }
            
            return true;
        }

        public bool RuntimeKeyIsValid()
        {
            AddressableReference result;
            // Round-trips the runtime key through TryParse. A reference is valid only when its
            // GUID parses as a System.Guid and any sub-object name is non-empty and free of
            // brackets.
            return TryParse(RuntimeKey.ToString(), out result);
        }
        
        private static char[] PARSE_SEPARATORS = new char[] { '[', ']' };

        /// <summary>
        /// runtimeKey must not be null, as EndsWith is called on it directly. Example: "g[Mesh]"
        /// loses its final bracket, splits into g and Mesh and succeeds. "g[]" splits into g and an
        /// empty name and fails. A name holding another bracket yields more than two parts, logs a
        /// warning and fails.
        /// </summary>
        public static bool TryParse(string runtimeKey, out AddressableReference result)
        {
            // A closing bracket at the end would otherwise yield an extra empty part
            string[] splitArray = (runtimeKey.EndsWith("]") ? runtimeKey.Substring(0, runtimeKey.Length - 1) : runtimeKey).Split(PARSE_SEPARATORS);
            if(splitArray != null && splitArray.Length > 0)
            {
                // Checking if first entry is a GUID
                if(System.Guid.TryParse(splitArray[0], out System.Guid testGUID))
                {
                    if(splitArray.Length == 1)
                    {
                        result = new AddressableReference(splitArray[0], null);
                        return true;
                    }
                    else if(splitArray.Length == 2)
                    {
                        if(!string.IsNullOrEmpty(splitArray[1]))
                        {
                            result = new AddressableReference(splitArray[0], splitArray[1]);
                            return true;
                        }
                    }
                    else
                    {
                        Logger.LogWarning(typeof(AddressableReference).Name, $"The RuntimeKey ({runtimeKey}) could be splitted in more than 2 parts. Is it correctly formatted ?");
                    }
                }
            }

            // Every failed path returns Default with false.
            result = Default;
            return false;
        }
    }
}
