/*
 * Configuration shared by all AI skill profiles: the default profile id plus containers of skill
 * modifiers, skills and skill paces. The lookup methods forward to the matching container. The
 * database methods register two blobs per skill pace, a SkillPaceBlob and an AnimationCurveBlob,
 * and remove them again.
 */
using System.Collections.Generic;
using Drasario.Ai.DOTS;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.DOTS;
using Drasario.Serialization;

namespace Drasario.Racing.Catalogs.Ai
{
    public class VehicleAiSkillsConfigurationDescription : IDescription
    {
        public UniqueId DefaultSkillProfileId => _defaultSkillProfileId;
        public AiSkillsContainer AiSkillsContainer => _aiSkillsContainer;
        public List<IAiSkillModifier> SkillModifiers => _aiSkillModifiersContainer.SkillModifiers;
        public List<AiSkill> Skills => _aiSkillsContainer.Skills;
        /// <summary>
        /// Returns the pace container's own list, so changes made through it change the
        /// configuration.
        /// </summary>
        public List<AiSkillPace> SkillsPace => _aiSkillPacesContainer.SkillPaces;
        
        [DtdSerializeField, UniqueIdLinker(typeof(AiSkillsProfile))]
        private UniqueId _defaultSkillProfileId = UniqueId.Invalid;
        [DtdSerializeField] private AiSkillModifiersContainer _aiSkillModifiersContainer = new AiSkillModifiersContainer();
        [DtdSerializeField] private AiSkillsContainer _aiSkillsContainer = new AiSkillsContainer();
        [DtdSerializeField] private AiSkillsPaceContainer _aiSkillPacesContainer = new AiSkillsPaceContainer();

        public IAiSkillModifier GetSkillModifier(UniqueId skillModifierId)
        {
            return _aiSkillModifiersContainer.GetSkillModifier(skillModifierId);
        }

        public int GetSkillModifiersCount()
        {
            return _aiSkillModifiersContainer.SkillModifiersCount;
        }

        public IAiSkillModifier GetSkillModifierAt(int skillModifierIndex)
        {
            return _aiSkillModifiersContainer.GetSkillModifierAt(skillModifierIndex);
        }

        public AiSkill GetSkill(UniqueId skillId)
        {
            return _aiSkillsContainer.GetSkill(skillId);
        }

        public AiSkillPace GetSkillPace(UniqueId skillPaceId)
        {
            // Null when no pace has that id.
            return _aiSkillPacesContainer.GetSkillPace(skillPaceId);
        }

        public void RegisterToDatabase(BlobAssetDatabase blobAssetDatabase)
        {
            // The same pace list is passed once per blob type, so each pace can contribute both a
            // pace blob and a curve blob.
            BlobifiableHelpers.TryAdd<AiSkillPace, SkillPaceBlob>(SkillsPace, blobAssetDatabase);
            BlobifiableHelpers.TryAdd<AiSkillPace, AnimationCurveBlob>(SkillsPace, blobAssetDatabase);
        }

        public void UnregisterFromDatabase(BlobAssetDatabase blobAssetDatabase)
        {
            // Removal goes pace by pace and drops both blob types for each, matching the two
            // TryAdd calls.
            for (int i = SkillsPace.Count, j = 0; j < i; j++)
            {
                var skillPace = SkillsPace[j];
                BlobifiableHelpers.TryRemove<SkillPaceBlob>(skillPace, blobAssetDatabase);
                BlobifiableHelpers.TryRemove<AnimationCurveBlob>(skillPace, blobAssetDatabase);
            }
        }
    }
}
