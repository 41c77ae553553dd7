/*
 * Two settings bases for drive-rating triggers. The non-generic class exposes display name,
 * scoring type, road and highway data and a text scaling curve to callers. The generic subclass
 * backs these with serialized fields whose data fields are typed to one data class, so an asset
 * only accepts matching data.
 */
using UnityEngine;

using Drasario.Core.Localization;
using Drasario.Common;


namespace Drasario.GCU3.Game.DriveRating
{
    [UseVisualElements]
    public abstract class IDriveRatingTriggerSettings<t_data> : IDriveRatingTriggerSettings where t_data : IDriveRatingTriggerData
    {
        #region Vars
        [SerializeField] private LocalizedString _displayName = new LocalizedString();
        [SerializeField] private AnimationCurve _textScalingCurve;
        [SerializeField] private TriggerScoringType _scoringType;
        [SerializeField, OptionalModule(true)] private t_data _roadRatingData;
        [SerializeField, OptionalModule(true)] private t_data _highwayRatingData;
        #endregion

        #region Getters
        /// <summary>
        /// Reads the localized text on each access.
        /// </summary>
        public override string DisplayName => _displayName.Text;

        public override TriggerScoringType ScoringType => _scoringType;

        /// <summary>
        /// Returned as the base data type, so callers need not know the concrete data class.
        /// </summary>
        public override IDriveRatingTriggerData RoadRatingData => _roadRatingData;
        public override IDriveRatingTriggerData HighwayRatingData => _highwayRatingData;
        public override AnimationCurve TextScalingCurve => _textScalingCurve;
        #endregion
    }

    public abstract class IDriveRatingTriggerSettings : ScriptableObject
    {
        #region Getters

        public abstract string DisplayName {get;}
        public abstract TriggerScoringType ScoringType {get;}

        public abstract IDriveRatingTriggerData RoadRatingData {get;}
        public abstract IDriveRatingTriggerData HighwayRatingData {get;}
        public abstract AnimationCurve TextScalingCurve { get; }
        #endregion
    }
}
