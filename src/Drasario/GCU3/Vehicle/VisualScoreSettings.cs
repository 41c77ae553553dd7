using Drasario.Common;
using Drasario.Serialization;
using UnityEngine;
using Drasario.Core;
using UnityEngine.AddressableAssets;

namespace Drasario.GCU3.Vehicle
{
    /// <summary>
    /// Score of a vehicle can be assess by a component made of a int and an user visible component. For exemple: Visual score of 1023 belongs to S tier.
    /// This data stores the visual score bounds of each tier of score and the data to display a visual indicator.
    /// </summary>
    [UseVisualElements]
    public sealed class VisualScoreSettings : ScriptableObject, IUnique
    {
        #region PUBLIC PROPERTIES
        public UniqueId UniqueId => _uniqueId;

        /// <summary>
        /// Packs the inclusive integer bounds into a float vector for the range test in
        /// VisualScoreDatabase.
        /// </summary>
        public Vector2 VisualScoreRange => new Vector2(_minVisualScore, _maxVisualScore);

        public AssetReference IconAssetRef => _iconAssetRef;
        #endregion

        #region DTDSERIALIZEFIELD
        [SerializeField]
        private UniqueId _uniqueId = UniqueId.NeedsRegistration;

        [SerializeField]
        private int _minVisualScore;

        [SerializeField]
        private int _maxVisualScore;

        [SerializeField]
        private AssetReference _iconAssetRef;
        #endregion
    }
}
