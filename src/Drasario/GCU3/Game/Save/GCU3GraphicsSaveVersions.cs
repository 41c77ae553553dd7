/*
 * Two byte version lists, one for the main graphics save data (0 to 7) and one for per-profile
 * data (0 to 2), each rising by one.
 */
namespace Drasario.GCU3.Game.Save
{
	public enum GC3GraphicsSaveVersions : byte
	{
		v0_Added = 0,
		v1_SettingsMenu = 1,
		v2_AddedHDRSupport = 2,
		v3_RemovedHandheldSwitch2HDRSupport = 3,
		v4_AddingQualityMode = 4,
		v5_AddingHandheldQualityMode = 5,
		v6_ProfilePerDevice = 6,
		v7_AddingHandheldQualityModeToProfiles = 7,
	}

	public enum GCU3GraphicsSaveProfileDataVersions : byte
	{
		v0_Added = 0,
		v1_AddingHandheldQualityMode = 1,
		v2_AddingPathTracing = 2,
	}
}
