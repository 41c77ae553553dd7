/*
 * Copies a race mode setup by matching its concrete type and calling that type's copy constructor,
 * passing only the overrides that type takes. Any other type falls back to its own Clone(), which
 * receives none of the overrides.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.GCU3.Catalogs;

namespace Drasario.GCU3.Race
{
	public static class GCU3RaceModeSetupHelper
	{
		/// <summary>
		/// Overrides a setup type does not take are dropped without a message:
		/// opponentCountOverride reaches only Classic, iaVehiclePresetBankIdOverride only Classic
		/// and Duel, and gentleRunTimerModifierCurveModifier only GentleRun. A null source is
		/// logged and returns null.
		/// </summary>
		public static IRaceModeSetup CloneRaceModeSetup(in IRaceModeSetup other,
			in TrafficDataSetup trafficDataSetupOverride = null,
			in int? opponentCountOverride = null,
			UniqueId? iaVehiclePresetBankIdOverride = null,
			float? gentleRunTimerModifierCurveModifier = null)
		{
			if (other == null)
			{
				IDrasarioLogger.LogError<GCU3Tags.UI>("Can't clone a null IRaceModeSetup");
				return null;
			}

			// The first case whose type matches wins, so the order matters if one of these setup
			// types derives from another.
			switch (other)
			{
				case ClassicRaceModeSetup otherTyped:
				{
					return new ClassicRaceModeSetup(otherTyped,
						trafficDataSetupOverride,
						opponentCountOverride,
						iaVehiclePresetBankIdOverride);
				}

				case DuelRaceModeSetup otherTyped:
				{
					return new DuelRaceModeSetup(otherTyped,
						trafficDataSetupOverride,
						iaVehiclePresetBankIdOverride);
				}

				case CountdownRaceModeSetup otherTyped:
				{
					return new CountdownRaceModeSetup(otherTyped,
						trafficDataSetupOverride);
				}

				case GentleRunRaceModeSetup otherTyped:
				{
					return new GentleRunRaceModeSetup(otherTyped,
						trafficDataSetupOverride,
						gentleRunTimerModifierCurveModifier);
				}
				case TimeAttackRaceModeSetup otherTyped:
				{
					return new TimeAttackRaceModeSetup(otherTyped,
						trafficDataSetupOverride);
				}

				case TestRaceModeSetup otherTyped:
				{
					return new TestRaceModeSetup(otherTyped,
						trafficDataSetupOverride);
				}

				case FreeRoamingRaceModeSetup otherTyped:
				{
					return new FreeRoamingRaceModeSetup(otherTyped,
						trafficDataSetupOverride);
				}

				default:
				{
					return other.Clone();
				}
			}
		}
	}
}
