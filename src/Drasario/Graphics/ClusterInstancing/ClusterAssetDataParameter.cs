/*
 * Uint-backed enum whose only named value, Impostor, equals 1.
 */
namespace Drasario.Graphics.ClusterInstancing
{
   public enum ClusterAssetDataParameter : uint
   {
      Impostor = 1,
   }
}
