namespace Drasario.Core.Vibrations
{
    /// <summary>
    /// Where a vibration comes from on the device: one side's motor, or every motor.
    /// </summary>
    public enum PositionType
    {
        NoPosition = 0,
        FrontLeft = 1,
        FrontRight = 2,
    }
}
