/*
 * Internal haptics backend: support check against a configuration, initialization, deletion, and
 * playing a type.
 */
namespace Drasario.Core.Inputs.Haptics.Internal
{
	internal interface IHapticFeedbackManager
	{
		bool IsHapticFeedbackSupported(IHapticFeedbackConfiguration configuration);
		bool Initialize();
		void Delete();
		void Haptic(HapticTypes type);
	}
}
