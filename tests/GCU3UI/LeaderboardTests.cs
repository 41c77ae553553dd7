using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.GCU3.GameModes.Common;
using Drasario.GCU3.UI;
using TMPro;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace Drasario.Tests.GCU3UI
{
    [Collection("Engine")]
    public class LeaderboardTests
    {
        private readonly ITestOutputHelper _out;
        public LeaderboardTests(ITestOutputHelper o) { _out = o; }

        [Fact]
        public void Explore()
        {
            using var run = new TitleScreenRun();
            Assert.True(GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType(out LeaderboardMenuModule module));
            module.PrefabInstance.Init(UniqueId.Invalid, false);
            module.PrefabInstance.Show();
            run.RunUntil(() => false, 200);
            _out.WriteLine(string.Join(", ", run.Contexts));
            foreach (var t in module.PrefabInstance.GetComponentsInChildren<TextMeshProUGUI>(false)) _out.WriteLine(t.name + ": " + t.text + " " + t.enabled);
            foreach (var e in run.Exceptions) _out.WriteLine(e);
        }
    }
}
