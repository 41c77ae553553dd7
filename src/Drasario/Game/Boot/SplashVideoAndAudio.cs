/*
 * A serialized pair of an Addressables video asset reference and an FMOD audio event reference.
 */
using FMODUnity;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Drasario.Game.Boot
{
    [System.Serializable]
    public struct SplashVideoAndAudio
    {
        [SerializeField]
        public AssetReference VideoAsset;

        [SerializeField]
        public EventReference AudioEvent;
    }
}
