/*
 * Turns one AiSkillsProfile into a SkillModifiersBlob for the blob asset database. BuildBlob walks
 * every modifier entry of every skill in the profile and resolves each id through the catalog's
 * modifier lookup. It then copies the entry's range into the blob field that matches the
 * modifier's concrete type. GetBlobifiableInfo keys the blob by the profile's unique id, and
 * Dispose drops both references.
 */
using Drasario.Ai.DOTS;
using Drasario.DOTS;
using Unity.Entities;
using Unity.Mathematics;

namespace Drasario.Racing.Catalogs.Ai
{
    public class AiSkillsProfileBlobifiable : IBlobifiableWithInfo<SkillModifiersBlob>
    {
        private AiSkillsProfile _aiSkillsProfile;
        private VehicleAiSkillsCatalog _aiSkillsCatalog;
        
        public AiSkillsProfileBlobifiable(AiSkillsProfile aiSkillsProfile, VehicleAiSkillsCatalog aiSkillsCatalog)
        {
            this._aiSkillsProfile = aiSkillsProfile;
            this._aiSkillsCatalog = aiSkillsCatalog;
        }

        public void Dispose()
        {
            _aiSkillsProfile = null;
            _aiSkillsCatalog = null;
        }

        public override string ToString()
        {
            return _aiSkillsProfile.ToString();
        }

        public void BuildBlob(ref BlobBuilder blobBuilder)
        {
            ref var rootBlob = ref blobBuilder.ConstructRoot<SkillModifiersBlob>();
            // Every settings group starts zeroed, so any modifier type the profile never mentions
            // leaves its ranges at default.
            rootBlob.brakingPointSkillModifiersSettings = default;
            rootBlob.reactionTimeSkillModifiersSettings = default;
            rootBlob.pathFollowingSkillModifiersSettings = default;
            rootBlob.safetyDistanceSkillModifiersSettings = default;

            for (int i = _aiSkillsProfile.SkillsProfileData.Count, j = 0; j < i; j++)
            {
                var skillProfileData = _aiSkillsProfile.SkillsProfileData[j];
                for (int k = skillProfileData.SkillModifiersData.Count, l = 0; l < k; l++)
                {
                    var skillModifierProfileData = skillProfileData.SkillModifiersData[l];
                    // A null result, or a type not listed below, fails every is test, so that
                    // entry is skipped.
                    var skillModifier = _aiSkillsCatalog.Data.GetSkillModifier(skillModifierProfileData.SkillModifierId);
                    // If a profile lists two modifiers of the same type, the later one in
                    // iteration order overwrites the earlier range.
                    if (skillModifier is BrakingPointVelocityModifier)
                    {
                        rootBlob.brakingPointSkillModifiersSettings.velocityModifierRange = skillModifierProfileData.SkillModifierRange;
                    }
                    else if (skillModifier is BrakingPointCurvatureRadiusModifier)
                    {
                        rootBlob.brakingPointSkillModifiersSettings.curvatureRadiusModifierRange = skillModifierProfileData.SkillModifierRange;
                    }
                    else if (skillModifier is ControlsReactionTimeModifier)
                    {
                        rootBlob.reactionTimeSkillModifiersSettings.reactionTimeModifierRange = skillModifierProfileData.SkillModifierRange;
                    }
                    else if (skillModifier is PathFollowingVelocityModifier)
                    {
                        rootBlob.pathFollowingSkillModifiersSettings.pathFollowingVelocityModifierRange = skillModifierProfileData.SkillModifierRange;
                    }
                    else if (skillModifier is SafetyLateralDistanceModifier)
                    {
                        rootBlob.safetyDistanceSkillModifiersSettings.lateralDistanceModifierRange = skillModifierProfileData.SkillModifierRange;
                    }
                    else if (skillModifier is SafetyNoseToTailDistanceModifier)
                    {
                        rootBlob.safetyDistanceSkillModifiersSettings.noseToTailDistanceModifierRange = skillModifierProfileData.SkillModifierRange;
                    }
                }
            }
        }

        public BlobifiableInfo GetBlobifiableInfo()
        {
            // Keys the blob by the profile's UniqueId cast to int, with 0 as the second value.
            return BlobifiableInfo.CreateBlobifiableInfo<SkillModifiersBlob>((int)_aiSkillsProfile.UniqueId, 0);
        }
    }
}
