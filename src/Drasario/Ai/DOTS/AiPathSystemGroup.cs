/*
 * Declares an ECS system group ordered first within AiInitializationSystemGroup; Preserve keeps
 * its constructor from stripping.
 */
using UnityEngine.Scripting;

namespace Drasario.Ai.DOTS {
  [Unity.Entities.UpdateInGroup(typeof(AiInitializationSystemGroup), OrderFirst = true)]
  public class AiPathSystemGroup : Unity.Entities.ComponentSystemGroup {
    [UnityEngine.Scripting.Preserve]
    public AiPathSystemGroup () { }
  }
}
