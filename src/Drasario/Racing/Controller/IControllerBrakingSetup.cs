/*
 * Abstract asset whose subclasses create a braking strategy from their own settings.
 */
using Drasario.Common;
using UnityEngine;


namespace Drasario.Racing.Controller
{
    [UseVisualElements]
    public abstract class IControllerBrakingSetup : ScriptableObject
    {
        public abstract IControllerBrakingStrategy CreateControllerStrategy();
    }
}
