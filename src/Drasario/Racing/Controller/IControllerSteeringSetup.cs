/*
 * Abstract asset whose subclasses build a steering strategy bound to the given actor.
 */
using Drasario.Game.Actor;
using Drasario.Common;
using UnityEngine;


namespace Drasario.Racing.Controller
{
    [UseVisualElements]
    public abstract class IControllerSteeringSetup : ScriptableObject
    {
        public abstract IControllerSteeringStrategy CreateControllerStrategy(IActor actor);
    }
}
