/*
 * Holds an optional starting event id in a serialized Unity field. When a new story save is
 * created, progression is filled from that event if it is set, or otherwise from the story
 * catalog's descriptions.
 */
using System.Threading.Tasks;
using Drasario.Core;
using Drasario.Game.Save;
using Drasario.GCU3.Assets.GCU3.Runtime.Scripts.Game.Story;
using UnityEngine.Serialization;
using Drasario.Common;

namespace Drasario.GCU3.Game.Save
{
    [UseVisualElements]
    public sealed class GCU3StoryProgressionSaveModuleSettings : ISaveModuleSettings
    {
        [UnityEngine.SerializeField]
        [UniqueIdLinker(typeof(Catalogs.EventDescription))]
        private UniqueId _startingMandatoryEvent = UniqueId.Invalid;

        public async Task CreateNew(GCU3StoryProgressionSaveData saveData, Catalogs.StoryCatalogData storyCatalogData)
        {
            // When the event is set, only its id goes to the helper; saveData and the catalog are
            // not passed on.
            if (_startingMandatoryEvent != UniqueId.Invalid)
            {
                await GCU3StoryProgressionHelper.PopulateProgressionSaveDataFromSpecificValues(_startingMandatoryEvent);
                return;
            }
            await GCU3StoryProgressionHelper.PopulateProgressionSaveDataFromStoryCatalog(saveData, storyCatalogData.Descriptions);
        }
    }
}
