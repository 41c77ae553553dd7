/*
 * Authoring behaviour that, during GameObject-to-entity conversion, copies its inspector settings
 * into a HeatmapInfluencer component on the converted entity. The serialized fields are exposed
 * through read-only properties, and the Convert callback builds the component from them in one
 * step.
 */
using Unity.Entities;
using UnityEngine;

namespace Drasario.Ai.DOTS
{
    [RequireComponent(typeof(ConvertToEntity))]
    public sealed class HeatmapInfluencerAuthoring : MonoBehaviour, IConvertGameObjectToEntity
    {
        public bool IsComponentEnabledByDefault => _isComponentEnabledByDefault;

        [SerializeField] private bool _isComponentEnabledByDefault = true;
        [Tooltip("The type of influence.")]
        [SerializeField] private byte _type;
        [Tooltip("True if the influencer generate repulsion, false if it generate attraction.")]
        [SerializeField] private bool _isRepulsion;
        [Tooltip("The multiplier which will be apply in addition of the standard influence on the heatmap at the position of the influencer.")]
        [Min(0.0f)]
        [SerializeField] private float _influencerMultiplier = 1.0f;
        [Tooltip("The influence width (in m) that is going to be projected on the heatmap.")]
        [SerializeField] private float _influenceWidth;
        [Tooltip("The normalized probability for the influencer to be taken into account by an entity. .")]
        [Range(0.0f, 1.0f)]
        [SerializeField] private float _normalizedProbability;

        //properties
        public byte Type => _type;
        public bool IsRepulsion => _isRepulsion;
        public float InfluencerMultiplier => _influencerMultiplier;
        public float InfluenceWidth => _influenceWidth;

        //methods
        public void Convert(Entity entity, EntityManager entityManager)
        {
            // Conversion is skipped when this behaviour is inactive or disabled, so no component
            // is added, and also when the entity already has a HeatmapInfluencer, so an existing
            // one is never overwritten.
            if(isActiveAndEnabled && !entityManager.HasComponent<HeatmapInfluencer>(entity))
            {
                // Enabled takes the default-enabled setting, so an influencer can be converted
                // while switched off; Probability comes from the 0..1 slider value.
                var influencerNavGridData = new HeatmapInfluencer()
                {
                    Enabled = _isComponentEnabledByDefault,
                    Type = _type,
                    IsRepulsion = _isRepulsion,
                    InfluenceMultiplier = _influencerMultiplier,
                    InfluenceWidth = _influenceWidth,
                    Probability = _normalizedProbability
                };

                entityManager.AddComponentData(entity, influencerNavGridData);
            }
        }
    }
}
