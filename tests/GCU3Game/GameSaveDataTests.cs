/*
 * Round-trips three pieces of GCU3 save data through BinaryEncoder and BinaryDecoder, then checks
 * what the loaded copy holds. The three pieces are game options, a reset performance shop layout
 * and owned cosmetics. Each test resets the engine first and decodes into a fresh or prefilled
 * object of the same type. That shows which values the bytes carry and which ones the decoding
 * replaces.
 */
using System.Reflection;
using Drasario.Core;
using Drasario.GCU3.Game.Save;
using Drasario.Serialization;
using Drasario.Vehicle;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;

namespace Drasario.Tests.GCU3Game
{
    [Collection("Engine")]
    public class GameSaveDataTests
    {
        [Fact]
        public void GameOptionsWrittenToTheSaveReadBackWithEveryVersionedField()
        {
            Engine.Reset();
            var inputManager = new GameObject("Input").AddComponent<PlayerInputManager>();
            // The input manager's private maximum player count is set to 2 before any save data is
            // created.
            typeof(PlayerInputManager).GetField("m_MaxPlayerCount", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(inputManager, 2);

            var saved = new GCU3GameSaveData();
            saved.EnableRacingLine(true);
            saved.SetAssistances(0.5f, 0.25f);
            saved.SetGearBoxType(GearBoxType.Manual);
            // Only index 1 is set; index 0 keeps its default.
            saved.PreferredHotspots[1] = 3;

            Assert.True(BinaryEncoder.SerializeAll(1024, ref saved, "Game", out byte[] bytes));
            var loaded = new GCU3GameSaveData();
            Assert.True(BinaryDecoder.SerializeAll(bytes, ref loaded, "Game"));

            Assert.True(loaded.RacingLineEnabled);
            Assert.Equal(0.5f, loaded.AssistanceBraking);
            Assert.Equal(0.25f, loaded.AssistanceDrift);
            Assert.Equal(GearBoxType.Manual, loaded.GearBoxType);
            // The array reads back with two entries: 0, then the 3 written above.
            Assert.Equal(new[] { 0, 3 }, loaded.PreferredHotspots);
        }

        [Fact]
        public void AShopLayoutResetIsWrittenToTheSaveAndReadBack()
        {
            Engine.Reset();
            var reset = new GCU3PerformanceShopSaveData(null);
            // The layout is reset before saving, so the bytes carry the reset grid.
            reset.Reset();

            Assert.True(BinaryEncoder.SerializeAll(1024, ref reset, "Shop", out byte[] bytes));
            var loaded = new GCU3PerformanceShopSaveData(null);
            Assert.True(BinaryDecoder.SerializeAll(bytes, ref loaded, "Shop"));

            // The loaded grid has no cell at the origin.
            Assert.False(loaded.Grid.TryGetCellAtPos(Vector2.zero, out _));
        }

        [Fact]
        public void ASaveLoadedAfterAnotherOwnsOnlyItsOwnCommonPaints()
        {
            Engine.Reset();
            var saved = new GCU3OwnedCosmeticsSaveData();
            Assert.True(BinaryEncoder.SerializeAll(1024, ref saved, "Cosmetics", out byte[] bytes));

            var loaded = new GCU3OwnedCosmeticsSaveData();
            // The object decoded into already owns a common paint for this vehicle, while the
            // saved data has none.
            loaded.AddCommonPaintIdForVehicle((UniqueId)5101, (UniqueId)7);
            Assert.True(BinaryDecoder.SerializeAll(bytes, ref loaded, "Cosmetics"));

            // Decoding replaces what the target held, so the paint added before loading is gone.
            Assert.False(loaded.TryGetCommonPaintsForVehicle((UniqueId)5101, out _));
        }
    }
}
