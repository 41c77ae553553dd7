/*
 * Maps requirement ids to integer target counts through a serialized list of RequirementStep
 * entries, each pairing one requirement id with one target.
 */
using System.Collections.Generic;

namespace Drasario.Game.Objectives
{
    /// <summary>
    /// This class is used to assign a value to a BaseRequirement
    /// Only usable in the editor to simply access RequirementStep
    /// </summary>
    [System.Serializable]
    public class ObjectiveStep
    {
        [Serialization.DtdSerializeField]
        private List<RequirementStep> _steps;

        #region Methods
        /// <summary>
        /// Linear search comparing ids with ==, returning the first match so duplicates after it
        /// are never read; on a miss target is -1 and the result is false, so check the return
        /// before using target.
        /// </summary>
        public bool TryRetrieveTargetForRequirement(Core.UniqueId requirementId, out int target)
        {
            int count = _steps.Count;
            for (int i = 0; i < count; i++)
            {
                if (_steps[i].RequirementId == requirementId)
                {
                    target = _steps[i].TargetCount;
                    return true;
                }
            }
            target = -1;
            return false;
        }

        #endregion
    }

    [System.Serializable]
    public class RequirementStep
    {
        #region Members
        /// <summary>
        /// Invalid id and a zero target remain until the serializer fills them in.
        /// </summary>
        [Serialization.DtdSerializeField]
        private Core.UniqueId _requirementId = Core.UniqueId.Invalid;

        [Serialization.DtdSerializeField]
        private int _targetCount = 0;

        #endregion

        #region Properties
        public Core.UniqueId RequirementId => _requirementId;
        public int TargetCount => _targetCount;
        #endregion
    }
}
