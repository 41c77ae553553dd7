/*
 * ScriptableObject asset that exposes, through read-only getters, the inspector-assigned tag
 * prefabs and components for showing car restrictions (car, style points, decade, region, vehicle
 * category and constructor). It also holds the decade settings container that maps years to decade
 * icons. The getters return the serialized references as they are, so any field left unassigned
 * comes back as null.
 */
using UnityEngine;

namespace Drasario.GCU3.UI
{
    public sealed class CarRestrictionUIConfiguration : ScriptableObject
    {
        #region Serialized properties

        [SerializeField]
        private CarRestrictionTag _carRestrictionPrefab;

        [SerializeField] 
        private StylePointsTag _stylePointsRestrictionPrefab;

        [SerializeField]
        private DecadeTag _decadeRestrictionPrefab;

        [SerializeField]
        private RegionTag _regionDescriptionTag;

        [SerializeField]
        private VehicleCategoryComponent _categoryComponentTag;

        [SerializeField]
        private ConstructorTag _constructorTagPrefab;

        /// <summary>
        /// Space only adds a gap above this field in the inspector.
        /// </summary>
        [Space]
        [SerializeField]
        private DecadeUISettingsContainer _decadeUISettingsContainer;
        
        #endregion

        #region Public properties

        public CarRestrictionTag CarRestrictionPrefab => _carRestrictionPrefab;

        public StylePointsTag StylePointsRestrictionPrefab => _stylePointsRestrictionPrefab;

        public DecadeTag DecadeRestrictionPrefab => _decadeRestrictionPrefab;

        public RegionTag RegionDescriptionTag => _regionDescriptionTag;
        
        public VehicleCategoryComponent CategoryComponentTag => _categoryComponentTag;

        public ConstructorTag ConstructorTagPrefab => _constructorTagPrefab;
        
        /// <summary>
        /// Shares the year-to-decade-icon lookup with any code that reads this configuration.
        /// </summary>
        public DecadeUISettingsContainer DecadeUISettingsContainer => _decadeUISettingsContainer;

        #endregion
    }
}
