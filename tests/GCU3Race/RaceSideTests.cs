using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Drasario.Core;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Dynamics;
using Drasario.Vehicle.DOTS;
using Xunit;

namespace Drasario.Tests.GCU3Race
{
    public class RaceSideTests
    {
        private static void AddCountryRadios(RadioCatalogConfiguration configuration, int country, params int[] radios)
        {
            var entryType = typeof(RadioCatalogConfiguration).GetNestedType("CountryRadioList", BindingFlags.NonPublic);
            object entry = System.Activator.CreateInstance(entryType, true);
            entryType.GetField("CountryUniqueId").SetValue(entry, (UniqueId)country);
            var radioIds = (List<UniqueId>)entryType.GetField("RadioUniqueIds").GetValue(entry);
            foreach (int radio in radios)
            {
                radioIds.Add((UniqueId)radio);
            }

            var list = (IList)typeof(RadioCatalogConfiguration).GetField("_radioListByCountry", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(configuration);
            list.Add(entry);
        }

        [Fact]
        public void RadioConfigurationGivesTheRadiosOfTheRaceCountry()
        {
            var configuration = new RadioCatalogConfiguration();
            AddCountryRadios(configuration, 10, 1, 2);
            AddCountryRadios(configuration, 20, 3);

            Assert.True(configuration.TryRetrieveCountryRadios((UniqueId)20, out List<UniqueId> countryRadios));
            Assert.Equal(new[] { (UniqueId)3 }, countryRadios);
            Assert.False(configuration.TryRetrieveCountryRadios((UniqueId)30, out List<UniqueId> none));
            Assert.Null(none);

            Assert.True(configuration.TryRetrieveAllRadios(out List<UniqueId> allRadios));
            Assert.Equal(new[] { (UniqueId)1, (UniqueId)2, (UniqueId)3 }, allRadios);
        }

        [Fact]
        public void GrazingContextActivatesInsideAZoneAndDeactivatesOnCollisionWithItsOwner()
        {
            var grazing = new NativeGrazingContext { NativeContext = new NativeContext(0.1f, 0.1f) };

            grazing.IsTheVehicleInsideAGrazingZone = true;
            grazing.NumberOfGrazedVehicles = 1;
            grazing.Update(0.02f);
            Assert.Equal(ContextState.Activation, grazing.NativeContext.State);

            for (int i = 0; i < 10; i++)
            {
                grazing.IsTheVehicleInsideAGrazingZone = true;
                grazing.Update(0.02f);
            }
            Assert.Equal(ContextState.Activated, grazing.NativeContext.State);

            grazing.IsTheVehicleInsideAGrazingZone = true;
            grazing.IsTheVehicleCollidingTheParentOfGrazingZone = true;
            grazing.Update(0.02f);
            Assert.Equal(ContextState.Deactivation, grazing.NativeContext.State);
            Assert.Equal(0, grazing.NumberOfGrazedVehicles);
        }

        [Fact]
        public void CrossedGrazingZoneFlagClearsAfterItsTimer()
        {
            var grazing = new NativeGrazingContext { NativeContext = new NativeContext(0.1f, 0.1f) };
            grazing.IsGrazingCrossedZone = true;

            for (int i = 0; i < 5; i++)
            {
                grazing.Update(0.02f);
            }
            Assert.True(grazing.IsGrazingCrossedZone);

            for (int i = 0; i < 8; i++)
            {
                grazing.Update(0.02f);
            }
            Assert.False(grazing.IsGrazingCrossedZone);
        }
    }
}
