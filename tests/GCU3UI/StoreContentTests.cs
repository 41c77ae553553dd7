using Drasario.Common;
using Drasario.Core.UI;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Save;
using Drasario.GCU3.UI;
using Drasario.StoreContent;
using Xunit;

namespace Drasario.Tests.GCU3UI
{
    /// <summary>
    /// The store content on the title screen: the store content module asks the content store, before the title
    /// screen starts, whether each downloadable content of the content store parameters is owned; none is (no
    /// store client is signed in), so nothing is granted and no claim menu shows, and a content the save records as
    /// given earlier is taken back from the save.
    /// </summary>
    [Collection("Engine")]
    public class StoreContentTests
    {
        [Fact]
        public void UnownedContentIsNeitherGrantedNorShown()
        {
            var dlc = new DLCIdentifier(new DrasarioGUID(1, 2, 3, 4), "Pack", 1234);
            var lost = new DLCIdentifier(new DrasarioGUID(5, 6, 7, 8), "Earlier pack", 5678);
            using var run = new TitleScreenRun(component =>
            {
                var parameters = (ContentStoreParameters)AccountMenusTests.Field(component, "_contentStoreParameters");
                parameters.DLCs.Add(dlc);
                parameters.DLCs.Add(lost);
                // The save, once loaded, records the earlier pack as given.
                ((Drasario.Core.Boot.IBootSequence)component).StepFinishedEvent += step =>
                {
                    if (step.Name == "GCU3SaveBootStep")
                        GCU3SaveStrategy.Instance.GetModule<GCU3DisplayedElementsSaveModule>().DisplayedElementsSaveData.StoreContentDisplayed.Add(lost.DLCGuid);
                };
            });
            var displayed = GCU3SaveStrategy.Instance.GetModule<GCU3DisplayedElementsSaveModule>().DisplayedElementsSaveData;

            run.Gamepad("start");
            Assert.True(run.RunUntil(() => run.Focused<Drasario.GCU3.MyDorvolia.MyDorvoliaEmailMenu>() != null));
            // The store content's turn comes after the account flow's, which the player skips.
            run.Key("downArrow");
            run.Key("downArrow");
            run.Key("enter");
            Assert.True(run.RunUntil(() => !displayed.StoreContentDisplayed.Contains(lost.DLCGuid)));

            Assert.DoesNotContain(dlc.DLCGuid, displayed.StoreContentDisplayed);
            Assert.DoesNotContain(lost.DLCGuid, displayed.StoreContentDisplayed);
            Assert.DoesNotContain("StoreContentItemClaimMenu", run.Contexts);
            Assert.Empty(run.Exceptions);
        }
    }
}
