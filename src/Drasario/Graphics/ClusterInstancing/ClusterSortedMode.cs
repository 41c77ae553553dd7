/*
 * None is 0, so a default-initialized field reads as None.
 */
namespace Drasario.Graphics.ClusterInstancing
{
   public enum ClusterSortedMode
   {
      None,
      BackToFront,
   }
}
