/*
 * Skill pace settings with a float2 pace curve range and a curve duration. A component references
 * both an animation curve blob and this settings blob.
 */
using Drasario.DOTS;
using Unity.Entities;
using Unity.Mathematics;

namespace Drasario.Ai.DOTS
{
    public struct SkillPaceBlob
    {
        public float2 paceCurveRange;
        public float paceCurveDuration;
    }

    public struct SkillPaceBlobContainer : IComponentData, IQueryTypeParameter
    {
        public BlobAssetReference<AnimationCurveBlob> paceCurveBlobReference;
        public BlobAssetReference<SkillPaceBlob> skillPaceBlob;
    }
}
