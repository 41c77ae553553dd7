/*
 * Holds a serialized list of highway trigger ids, linked to BackOnTrackTriggerHighwayDescription
 * in the editor, and resolves them to catalog descriptions on demand.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.GCU3.Catalogs;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.GCU3.RaceMode
{
    [UseVisualElements]
    public sealed class HighwayBackOnTrackTriggerActorModuleSettings : ScriptableObject
    {
        [SerializeField]
        [UniqueIdLinker(typeof(BackOnTrackTriggerHighwayDescription))]
        private List<UniqueId> _triggerUniqueId = new List<UniqueId>();

        /// <summary>
        /// Builds a new list on every access, resolving each id through
        /// BackOnTrackTriggerHighwayCatalog in the stored order. Callers that loop over the
        /// property repeat these lookups each time.
        /// </summary>
        public List<BackOnTrackTriggerHighwayDescription> BackOnTrackTriggerHighwayDescriptions
        {
            get
            {
                var trigger = new List<BackOnTrackTriggerHighwayDescription>();

                int triggerLength = _triggerUniqueId.Count;
                for (int triggerIndex = 0; triggerIndex < triggerLength; triggerIndex++)
                {
                    UniqueId triggerUid = _triggerUniqueId[triggerIndex];
                    BackOnTrackTriggerHighwayCatalog.TryRetrieveDescription(in triggerUid, out BackOnTrackTriggerHighwayDescription triggerDescription);
                    trigger.Add(triggerDescription);
                }

                return trigger;
            }
        }
    }
}
