// Stand-in for Unity's Addressables package (UnityEngine.AddressableAssets.IKeyEvaluator, InvalidKeyException):
// not the package; what gives a load its key, and the error of a key nothing was registered under.
using System;

namespace UnityEngine.AddressableAssets
{
    public interface IKeyEvaluator
    {
        object RuntimeKey { get; }
        bool RuntimeKeyIsValid();
    }

    public class InvalidKeyException : Exception
    {
        public object Key { get; }
        public Type Type { get; }

        public InvalidKeyException(object key, Type type)
            : base($"No asset of type {type?.Name ?? "any"} is registered under the key '{key}'")
        {
            Key = key;
            Type = type;
        }
    }
}
