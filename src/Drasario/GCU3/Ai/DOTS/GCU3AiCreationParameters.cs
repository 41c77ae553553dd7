/*
 * Bundles every parameter set needed to create one GCU3 AI into a single creation object. The
 * constructor stores each set once and exposes it through a getter-only property, so the object
 * offers no way to change them afterwards. Builders read it through the provider interfaces it
 * implements, as GCU3AiBuilder does, or through its concrete type, which GCU3AiFactoryBuilder
 * needs in order to reach the FSM parameters.
 */
using Unity.Entities;
using Drasario.Racing.Ai.DOTS;
using Drasario.Ai.DOTS;
using Drasario.Vehicle.DOTS;

namespace Drasario.GCU3.Ai.DOTS
{
    /// <summary>
    /// Implementing a provider interface is what lets GCU3AiBuilder add that interface's component
    /// group; the skill parameters are stored and exposed like the others.
    /// </summary>
    public class GCU3AiCreationParameters : IAiCreationParameters,
                                            IAiBehaviourCreationParametersProvider,
                                            IAiMotionCreationParametersProvider,
                                            IAiSkillCreationParametersProvider,
                                            IAiSettingsCreationParametersProvider,
                                            IRacingLineCreationParametersProvider,
                                            IPathCreationParametersProvider
    {
        /// <summary>
        /// The FSM parameters have no provider interface among those implemented, so only code
        /// holding the concrete type can read them.
        /// </summary>
        private DefaultAiFsmCreationParameters _aiFsmCreationParameters;
        private AiBehaviourCreationParameters  _aiBehaviourCreationParameters;
        private AiSkillCreationParameters      _aiSkillCreationParameters;
        private MotionCreationParameters       _motionCreationParameters;
        private AiSettingsCreationParameters   _aiSettingsCreationParameters;
        private RacingLineCreationParameters   _racingLineCreationParameters;
        private PathCreationParameters         _pathCreationParameters;

        public DefaultAiFsmCreationParameters FsmCreationParameters => _aiFsmCreationParameters;
        public AiBehaviourCreationParameters  BehaviourCreationParameters => _aiBehaviourCreationParameters;
        public AiSkillCreationParameters      SkillCreationParameters => _aiSkillCreationParameters;
        public MotionCreationParameters       MotionCreationParameters => _motionCreationParameters;
        public AiSettingsCreationParameters   SettingsCreationParameters => _aiSettingsCreationParameters;
        public RacingLineCreationParameters   RacingLineCreationParameters => _racingLineCreationParameters;
        public PathCreationParameters         PathCreationParameters => _pathCreationParameters;

        /// <summary>
        /// The dynamics entity is passed as both base constructor arguments, and the remaining
        /// arguments are stored unchanged in the matching fields.
        /// </summary>
        public GCU3AiCreationParameters(Entity                          dynamicsEntity, 
                                        DefaultAiFsmCreationParameters fsmCreationParameters,
                                        AiBehaviourCreationParameters  behaviourCreationParameters,
                                        AiSkillCreationParameters      skillCreationParameters,
                                        MotionCreationParameters       motionCreationParameters, 
                                        AiSettingsCreationParameters   settingsCreationParameters, 
                                        RacingLineCreationParameters   racingLineCreationParameters, 
                                        PathCreationParameters         pathCreationParameters)
            : base(dynamicsEntity, dynamicsEntity)
        {
            // Creation parameters.
            _aiFsmCreationParameters           = fsmCreationParameters;
            _aiBehaviourCreationParameters     = behaviourCreationParameters;
            _aiSkillCreationParameters    = skillCreationParameters;
            _motionCreationParameters        = motionCreationParameters;
            _aiSettingsCreationParameters    = settingsCreationParameters;
            _racingLineCreationParameters    = racingLineCreationParameters;
            _pathCreationParameters          = pathCreationParameters;
        }

        /// <summary>
        /// Releases nothing: the object only holds the values it was given and does no cleanup of
        /// them.
        /// </summary>
        public override void Dispose()
        {
        }
    }
}
