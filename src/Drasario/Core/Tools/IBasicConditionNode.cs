/*
 * Abstract node base that adds nothing to IConditionNode. ConditionLeaf, ConditionNodeAnd,
 * ConditionNodeNot and ConditionNodeOr derive from it.
 */
namespace Drasario.Core.Tools
{
    public abstract class IBasicConditionNode : IConditionNode { }
}
