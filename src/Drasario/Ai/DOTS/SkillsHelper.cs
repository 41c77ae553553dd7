/*
 * Queues on an entity command buffer the components an AI entity needs for skill modifiers: the
 * enable flag, the pace and modifier blob references, the pace state, the skill profile and four
 * zero-initialized current-value components. None of these exist on the entity until the buffer is
 * played back.
 */
using Drasario.DOTS;
using Unity.Entities;
using UnityEngine;

namespace Drasario.Ai.DOTS
{
    public static class SkillsHelper
    {
        public static void AddSkillComponentsToEntity(
            EntityCommandBuffer entityCommandBuffer, Entity entity, bool enabled, int skillPaceId,
            float skillsGlobalLevel, BlobAssetReference<SkillPaceBlob> skillPaceBlob,
            BlobAssetReference<AnimationCurveBlob> paceCurveBlob,
            BlobAssetReference<SkillModifiersBlob> skillModifiersBlob)
        {
            entityCommandBuffer.AddComponent(entity, new UseSkillModifiers { value = enabled });
            entityCommandBuffer.AddComponent(entity, new SkillPaceBlobContainer { skillPaceBlob = skillPaceBlob, paceCurveBlobReference = paceCurveBlob });
            entityCommandBuffer.AddComponent(entity, new SkillPaceData
            {
                skillLevelOffset = 0.0f,
                pacePhase = UnityEngine.Random.Range(0.0f, skillPaceBlob.Value.paceCurveDuration)
            });
            entityCommandBuffer.AddComponent(entity, new SkillModifierBlobContainer { value = skillModifiersBlob });
            // currentSkillLevel starts at 0, not at the initial level.
            entityCommandBuffer.AddComponent(entity, new SkillProfile { initialSkillLevel = skillsGlobalLevel, currentSkillLevel = 0.0f });
            // These four components are added with default values, so every field starts at 0.
            entityCommandBuffer.AddComponent<BrakingPointSkillModifiersCurrentValues>(entity);
            entityCommandBuffer.AddComponent<ReactionTimeSkillModifierCurrentValues>(entity);
            entityCommandBuffer.AddComponent<PathFollowingSkillModifierCurrentValues>(entity);
            entityCommandBuffer.AddComponent<SafetyDistanceSkillModifiersCurrentValues>(entity);
        }
    }
}
