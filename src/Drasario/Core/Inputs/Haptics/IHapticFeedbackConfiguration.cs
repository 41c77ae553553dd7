/*
 * Haptic settings: per-platform disable switches and a list of unsupported Android devices.
 */
using System.Collections.Generic;

namespace Drasario.Core.Inputs.Haptics
{
	public interface IHapticFeedbackConfiguration
	{
		bool DisableForAndroid { get; }
		bool DisableForIOS { get; }
		List<string> AndroidUnsupportedDevices { get; }
	}
}
