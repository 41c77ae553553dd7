/*
 * Checks that the generated input wrapper holds every vehicle profile map and the UI map, and that
 * lookups by path match its typed properties.
 */
using Drasario.GCU3.Inputs;
using UnityEngine.InputSystem;
using Xunit;

namespace Drasario.Tests.GCU3Rest
{
    [Collection("Engine")]
    public class InputActionsTests
    {
        [Fact]
        public void Wrapper_holds_every_profile_map_and_finds_actions_by_path()
        {
            using var actions = new GCU3InputActions();

            foreach (var map in new[] { "VehicleProfile_default", "VehicleRacingWheelProfile", "VehicleGamepadProfile_1",
                         "VehicleGamepadProfile_5", "VehicleGamepadProfile_joycon", "UI" })
                Assert.NotNull(actions.asset.FindActionMap(map));
            // FindAction takes a map/action path, and Assert.Same requires the very instance
            // behind UI.Submit, not an equal copy.
            Assert.Same(actions.UI.Submit, actions.FindAction("UI/Submit"));
            Assert.Equal(InputActionType.Value, actions.FindAction("VehicleGamepadProfile_2/Steering").type);
            Assert.True(actions.Contains(actions.UI.Cancel));
        }
    }
}
