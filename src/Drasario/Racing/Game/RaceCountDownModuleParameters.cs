/*
 * Serialized settings read by RaceCountDownModule's constructor: countdown length in seconds
 * (default 4), whether game pause also pauses the countdown (default true), and the addressable UI
 * prefab.
 */
using Drasario.Core.Game;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Drasario.Racing.Game
{
    public class RaceCountDownModuleParameters : IGameModeModuleParameters
    {
        [SerializeField] private float _countDownDuration = 4;
        [SerializeField] private bool _allowPause = true;
        [SerializeField] private AssetReference _countDownUI;
        public float CountDownDuration => _countDownDuration;
        public bool AllowPause => _allowPause;
        public AssetReference CountDownUI => _countDownUI;
    }
}
