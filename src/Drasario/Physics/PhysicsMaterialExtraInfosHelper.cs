/*
 * Static checks that sort a PhysicsMaterialCategory into ground, road side, wall or valid, plus a
 * string extension that turns stored GUID text into a Guid.
 */
namespace Drasario.Physics {
  using System;
  using UnityEngine;
  using Drasario.Common;
  using Drasario.DOTS;
  using Drasario.Physics.DOTS;

  [Serializable]
  public static class PhysicsMaterialExtraInfosHelper {

    #region Methods

    /// <summary>
    /// True only for Road, Offroad, SandPit and OffRoadInPit; every other category, Invalid
    /// included, is not ground.
    /// </summary>
    public static bool IsGround(PhysicsMaterialCategory physicsMaterialCategory) => physicsMaterialCategory switch {
      PhysicsMaterialCategory.Road or PhysicsMaterialCategory.Offroad or PhysicsMaterialCategory.SandPit or PhysicsMaterialCategory.OffRoadInPit => true,
      _ => false,
    };
    public static bool IsOnRoadSide(PhysicsMaterialCategory physicsMaterialCategory) => physicsMaterialCategory == PhysicsMaterialCategory.RoadSide;
    public static bool IsWall(PhysicsMaterialCategory physicsMaterialCategory) => physicsMaterialCategory == PhysicsMaterialCategory.Wall;
    public static bool IsValid(PhysicsMaterialCategory physicsMaterialCategory) => physicsMaterialCategory != PhysicsMaterialCategory.Invalid;

    /// <summary>
    /// Null or empty text gives Guid.Empty. Any other text goes through Guid.Parse, which throws
    /// FormatException when the text is not a valid GUID.
    /// </summary>
    public static Guid GetPhysicsMaterialExtraInfosGuid(this string guid) {
      return !string.IsNullOrEmpty(guid) == true ? Guid.Parse(guid) : Guid.Empty;
    }

    #endregion
  }
}
