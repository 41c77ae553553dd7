/*
 * Adds the skill-related components to an AI entity through an entity command buffer, but only
 * when the creation parameters provide skill creation parameters. Pace components are added only
 * if one id, SkillPaceId, resolves both as a SkillPaceBlob and as an AnimationCurveBlob. The
 * modifier step adds its blob container only when SkillProfileId resolves, but always adds the
 * skill profile, the UseSkillModifiers flag and four zeroed current-value components.
 */
using Drasario.RacingLine.DOTS;
using Drasario.Ai.DOTS;
using Drasario.Core.DOTS;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using Drasario.DOTS;

namespace Drasario.Racing.Ai.DOTS
{
    public class AiSkillFactoryBuilder : IAiFactoryBuilder
    {
        public AiSkillFactoryBuilder()
            : base()
        {

        }

        /// <summary>
        /// Parameters without the skill provider interface are ignored, which lets this builder run
        /// on the same parameters as the behaviour builder.
        /// </summary>
        public override void Build(EntityCommandBuffer entityCommandBuffer, IAiCreationParameters creationParameters, in BuiltAiInfo builtAiInfo)
        {
            //First we need to know if the parameters are compatible with this builder.
            var aiBehaviourCreationParametersProvider = creationParameters as IAiSkillCreationParametersProvider;
            if(aiBehaviourCreationParametersProvider != null)
            {
                var aiSkillCreationParameters = aiBehaviourCreationParametersProvider.SkillCreationParameters;
                Build(entityCommandBuffer,in builtAiInfo, in aiSkillCreationParameters);
            }
        }

        private void Build(EntityCommandBuffer entityCommandBuffer, in BuiltAiInfo builtAiInfo, in AiSkillCreationParameters skillCreationParameters)
        {
            BuildSkillPaceComponents(entityCommandBuffer, in builtAiInfo, in skillCreationParameters);
            BuildSkillModifierComponents(entityCommandBuffer, in builtAiInfo, in skillCreationParameters);
        }

        private void BuildSkillPaceComponents(EntityCommandBuffer entityCommandBuffer, in BuiltAiInfo builtAiInfo, in AiSkillCreationParameters skillCreationParameters)
        {
            var blobAssetsManager = BlobAssetManager.Instance;

            // The same id is looked up twice under two blob types, and both lookups must succeed;
            // if either fails, neither pace component is added.
            if(blobAssetsManager.TryGetBlobAssetReference(skillCreationParameters.SkillPaceId, out BlobAssetReference<SkillPaceBlob> skillPaceBlobAssetRef) &&
               blobAssetsManager.TryGetBlobAssetReference(skillCreationParameters.SkillPaceId, out BlobAssetReference<AnimationCurveBlob> animationCurveBlobAssetRef))
            {
                entityCommandBuffer.AddComponent(builtAiInfo.AiEntity, new SkillPaceBlobContainer()
                {
                    paceCurveBlobReference = animationCurveBlobAssetRef,
                    skillPaceBlob = skillPaceBlobAssetRef
                });
                // The phase is drawn with UnityEngine.Random between 0 and the curve duration,
                // both ends included, so with a duration of 10 each AI starts somewhere in 0 to 10
                // along the pace curve.
                entityCommandBuffer.AddComponent(builtAiInfo.AiEntity, new SkillPaceData()
                {
                    skillLevelOffset = 0.0f,
                    pacePhase = Random.Range(0.0f, skillPaceBlobAssetRef.Value.paceCurveDuration)
                });
            }
        }

        private void BuildSkillModifierComponents(EntityCommandBuffer entityCommandBuffer, in BuiltAiInfo builtAiInfo, in AiSkillCreationParameters skillCreationParameters)
        {
            var blobAssetsManager = BlobAssetManager.Instance;

            // Modifiers
            if (blobAssetsManager.TryGetBlobAssetReference(skillCreationParameters.SkillProfileId, out BlobAssetReference<SkillModifiersBlob> skillModifiersBlobAssetRef))
            {
                entityCommandBuffer.AddComponent(builtAiInfo.AiEntity, new SkillModifierBlobContainer()
                {
                    value = skillModifiersBlobAssetRef
                });
            }
            // The initial level comes from SkillsGlobalLevel, while the current level starts at 0.
            entityCommandBuffer.AddComponent(builtAiInfo.AiEntity, new SkillProfile()
            {
                initialSkillLevel = skillCreationParameters.SkillsGlobalLevel,
                currentSkillLevel = 0.0f,
            });
            entityCommandBuffer.AddComponent(builtAiInfo.AiEntity, new UseSkillModifiers()
            {
                value = true
            });

            // These four current-value components start zeroed.
            entityCommandBuffer.AddComponent<BrakingPointSkillModifiersCurrentValues>(builtAiInfo.AiEntity);
            entityCommandBuffer.AddComponent<ReactionTimeSkillModifierCurrentValues>(builtAiInfo.AiEntity);
            entityCommandBuffer.AddComponent<PathFollowingSkillModifierCurrentValues>(builtAiInfo.AiEntity);
            entityCommandBuffer.AddComponent<SafetyDistanceSkillModifiersCurrentValues>(builtAiInfo.AiEntity);
        }
    }
}
