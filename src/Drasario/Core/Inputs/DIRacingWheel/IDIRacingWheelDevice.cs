/*
 * Racing wheel device that also exposes its instance GUID as a string.
 */
namespace Drasario.Core.Inputs.DIRacingWheel
{
	public interface IDIRacingWheelDevice : IRacingWheelDevice
	{
		string GuidInstance { get; }
	}
}
