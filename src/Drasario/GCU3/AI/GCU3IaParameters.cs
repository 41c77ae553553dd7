/*
 * Serializable settings block that links an AI skills profile and a vehicle AI settings
 * description by UniqueId and holds a skill level, exposing all three as read-only properties.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Racing.Catalogs.Ai;
using Drasario.Serialization;
using System;
using UnityEngine;

namespace Drasario.GCU3.AI
{
    [Serializable]
    [UseVisualElements]
    public sealed class GCU3IAParameters
    {
        #region Serialized Fields

        /// <summary>
        /// Both ids start as UniqueId.Invalid, so a field left unassigned reads back as invalid
        /// instead of pointing at a profile.
        /// </summary>
        [UniqueIdLinker(typeof(AiSkillsProfile))]
        [DtdSerializeField]
        [SerializeField] private UniqueId _iaSkillsId = UniqueId.Invalid;
        [UniqueIdLinker(typeof(VehicleAiSettingsDescription))]
        [DtdSerializeField]
        [SerializeField] private UniqueId _iaSettingsId = UniqueId.Invalid;

        /// <summary>
        /// The Range attribute keeps the inspector value between 0 and 1; the default is the
        /// midpoint, 0.5.
        /// </summary>
        [Range(0f, 1f)]
        [DtdSerializeField]
        [SerializeField] private float _iaSkillLevel = 0.5f;

        #endregion //Serialized Fields

        #region Public Properties

        public UniqueId IaSkillsId => _iaSkillsId;
        public UniqueId IaSettingsId => _iaSettingsId;
        public float IaSkillLevel => _iaSkillLevel;

        #endregion //Public Properties
    }
}
