namespace Vehicle
{
    /// <summary>
    /// Extends base vehicle part animator to have the specificities of showroom, such as allowing callers to set parameters by themselves.
    /// </summary>
    public class ShowroomPartAnimator : VehiclePartAnimator
    {
        /// <summary>
        /// See <see cref="VehiclePartAnimator.RaceModeEnabled"/>.
        /// </summary>
        public void SetRaceModeEnabled(bool raceModeEnabled)
        {
            // Each setter below marks its parameter fresh only when the value changes, and the
            // next Update pushes it to the animators.
            RaceModeEnabled = raceModeEnabled;
        }

        /// <summary>
        /// See <see cref="VehiclePartAnimator.VehicleSpeed"/>.
        /// </summary>
        public void SetVehicleSpeed(float vehicleSpeed)
        {
            VehicleSpeed = vehicleSpeed;
        }

        /// <summary>
        /// See <see cref="VehiclePartAnimator.BrakePedal"/>.
        /// </summary>
        public void SetBrakePedal(float brakePedal)
        {
            BrakePedal = brakePedal;
        }

        /// <summary>
        /// See <see cref="VehiclePartAnimator.Direction"/>.
        /// </summary>
        public void SetDirection(float direction)
        {
            Direction = direction;
        }

        /// <summary>
        /// See <see cref="VehiclePartAnimator.Headlights"/>.
        /// </summary>
        public void SetHeadlights(int headlights)
        {
            // The race animator uses 0 for off, 1 for low beams and 2 for high beams; match these
            // so the same controllers react the same way.
            Headlights = headlights;
        }
    }
}
