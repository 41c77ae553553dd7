/*
 * Base for the parameters used to create an AI. It holds a name, a dynamics entity and a racing
 * line entity, all fixed at construction, and requires subclasses to implement disposal.
 */
using Unity.Entities;

namespace Drasario.Ai.DOTS {
    public abstract class IAiCreationParameters : System.IDisposable {
        private readonly string _name;
        private readonly Entity _dynamicsEntity;
        private readonly Entity _racingLineEntity;

        public abstract void Dispose();

        public string Name => _name;

        public Entity DynamicsEntity => _dynamicsEntity;

        public Entity RacingLineEntity => _racingLineEntity;

        /// <summary>
        /// Uses "AI" as the name when none is given.
        /// </summary>
        public IAiCreationParameters(Entity dynamicsEntity, Entity racingLineEntity) : this("AI", dynamicsEntity, racingLineEntity) { }

        public IAiCreationParameters(string name, Entity dynamicsEntity, Entity racingLineEntity) {
            _name = name;
            _dynamicsEntity = dynamicsEntity;
            _racingLineEntity = racingLineEntity;
        }
    }
}
