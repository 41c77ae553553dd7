/*
 * Immutable outcome of a path update, holding whether it changed and how many nodes were added.
 * NULL uses int.MinValue as its count.
 */
namespace Drasario.Ai.DOTS {
  public readonly struct PathUpdateRequestResult {
    public static readonly PathUpdateRequestResult NULL = new PathUpdateRequestResult (false, int.MinValue);

    public readonly bool wasPathUpdated;
    public readonly int addedNodesCount;

    public PathUpdateRequestResult (bool wasPathUpdated, int addedNodesCount) {
      this.wasPathUpdated = wasPathUpdated;
      this.addedNodesCount = addedNodesCount;
    }
  }
}
