using Drasario.Core.DOTS;
using Drasario.DOTS;
using Drasario.RacingLine.DOTS;
using Drasario.Ai.DOTS;
using Drasario.Vehicle.DOTS;
using Unity.Collections;
using Unity.Entities;

namespace Drasario.Racing.Ai.DOTS
{
    /// <summary>
    /// Holds the three sets of parameters used to create an AI: FSM, behaviour and skill, exposed
    /// through read-only properties. By implementing both provider interfaces it is accepted by the
    /// behaviour builder and by the skill builder alike. The same dynamics entity is passed twice
    /// to the base constructor. Dispose releases nothing.
    /// </summary>
    public class DefaultAiCreationParameters : IAiCreationParameters, IAiBehaviourCreationParametersProvider, IAiSkillCreationParametersProvider
    {
        private DefaultAiFsmCreationParameters _aiFsmCreationParameters;
        private AiBehaviourCreationParameters _aiBehaviourCreationParameters;
        private AiSkillCreationParameters _aiSkillCreationParameters;

        public DefaultAiFsmCreationParameters FsmCreationParameters { get { return _aiFsmCreationParameters; } }
        public AiBehaviourCreationParameters BehaviourCreationParameters { get { return _aiBehaviourCreationParameters; } }
        public AiSkillCreationParameters SkillCreationParameters { get { return _aiSkillCreationParameters; } }

        public DefaultAiCreationParameters(Entity dynamicsEntity, DefaultAiFsmCreationParameters fsmCreationParameters, AiBehaviourCreationParameters behaviourCreationParameters, AiSkillCreationParameters skillCreationParameters)
            : base(dynamicsEntity, dynamicsEntity)
        {
            _aiFsmCreationParameters = fsmCreationParameters;
            _aiBehaviourCreationParameters = behaviourCreationParameters;
            _aiSkillCreationParameters = skillCreationParameters;
        }

        /// <summary>
        /// Empty; the fields hold values passed in by the caller and are not released here.
        /// </summary>
        public override void Dispose()
        {
            
        }
    }
}
