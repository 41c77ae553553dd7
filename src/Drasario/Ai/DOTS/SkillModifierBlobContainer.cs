/*
 * Component referencing an entity's skill modifiers blob.
 */
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    public struct SkillModifierBlobContainer : IComponentData, IQueryTypeParameter
    {
        public BlobAssetReference<SkillModifiersBlob> value;
    }
}
