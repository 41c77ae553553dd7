/*
 * Base for actor factories, whose Delete the factories manager calls when it is destroyed.
 */
using Drasario.Common;

namespace Drasario.Game.Actor
{
    public abstract class IActorFactory : IDeletable
    {
        public abstract void Delete();
    }
}
