/*
 * Haptic feedback kinds, plus a contract describing one feedback entry: name, kind, one-shot flag,
 * duration and frequency.
 */
namespace Drasario.Core.Inputs.Haptics
{
    /// <summary>
    /// The types of haptic feedback
    /// </summary>
	public enum HapticTypes
	{
        Selection,
        Success,
        Warning,
        Failure,
        LightImpact,
        MediumImpact,
        HeavyImpact
    }
		
	public interface IHapticFeedback
	{
		string Name { get; }
		HapticTypes Type { get; }
		bool IsOneShot { get; }
		float Duration { get; }
		float Frequency { get; }
	}
}
