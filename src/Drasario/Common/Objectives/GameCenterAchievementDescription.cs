/*
 * Serialized description of one achievement that serves both as an objective description and as a
 * Unity IAchievementDescription. This lets the default provider hand catalog entries to the
 * manager as platform descriptions. Its id is the achievement key.
 */
using Drasario.Game.Objectives;
using UnityEngine;
using UnityEngine.SocialPlatforms;
using Drasario.Serialization;

namespace Drasario.Common.Objectives
{
    public class GameCenterAchievementDescription : IObjectiveDescription, IAchievementDescription
    {
        [DtdSerializeField]
        private string _achievementKey = string.Empty;
        public string AchievementKey
        {
            get { return _achievementKey; }
        }

        [DtdSerializeField]
        private int _achievementSystemVersion;

        /// <summary>
        /// Number of units that make up 100 percent; GameCenterAchievement divides incoming
        /// progress by it.
        /// </summary>
        [DtdSerializeField]
        private double _objectiveCount;
        public double ObjectiveCount
        {
            get { return _objectiveCount; }
        }

        public string id
        {
            get { return _achievementKey; }
            set
            {
                // id read only, defined in database
            }
        }
        /// <summary>
        /// The IAchievementDescription display members return fixed empty, null, false or zero
        /// values.
        /// </summary>
        public string title
        {
            get { return string.Empty; }
        }
        public Texture2D image
        {
            get { return null; }
        }
        public string achievedDescription
        {
            get { return string.Empty; }
        }
        public string unachievedDescription
        {
            get { return string.Empty; }
        }
        public bool hidden
        {
            get { return false; }
        }
        public int points
        {
            get { return 0; }
        }
    }
}
