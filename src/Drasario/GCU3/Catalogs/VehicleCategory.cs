/*
 * One vehicle category: display sprites, name, background color, unique id and a minimum IP
 * threshold.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Catalogs;
using Drasario.Racing.Catalogs;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.GCU3.Catalogs
{
    [UseVisualElements]
    public sealed class VehicleCategory : IUnique
    {
        [DtdSerializeField]
        AddressableReference _sprite;
        [DtdSerializeField]
        AddressableReference _spriteUnselected;
        [DtdSerializeField]
        string _name;
        [DtdSerializeField]
        Color _backgroundColor = Color.white;
        [DtdSerializeField]
        UniqueId _uniqueId = UniqueId.NeedsRegistration;
        /// <summary>
        /// Threshold compared with a vehicle's IP. The configuration extension returns the first
        /// category in list order whose value is at or below that IP, so the default of 0 accepts
        /// any IP of zero or more.
        /// </summary>
        [Tooltip("The minimum amount of IP that the vehicle need to be in this group.")]
        [DtdSerializeField]
        float _vehicleIP;
        
        public AddressableReference Sprite => _sprite;
        public AddressableReference SpriteUnselected => _spriteUnselected;
        public string Name => _name;
        public UniqueId UniqueId => _uniqueId;
        public float VehicleIP => _vehicleIP;
        public Color BackgroundColor => _backgroundColor;
    }
}
