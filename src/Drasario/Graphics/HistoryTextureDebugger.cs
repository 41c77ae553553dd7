/*
 * Self-typed GraphicsModuleDebugger subclass with no members beyond its base.
 */
namespace Drasario.Graphics
{
    public class HistoryTextureDebugger : GraphicsModuleDebugger<HistoryTextureDebugger>
    {
    }
}
