namespace Drasario.Core
{
    /// <summary>
    /// Groups one default unit per quantity. The constructor is private, so SI and Imperial are the
    /// only non-default instances that can be built.
    /// </summary>
    public struct SystemOfUnits
    {
        private SpeedUnit _defaultSpeedUnit;
        private WeightUnit _defaultWeightUnit;
        private DistanceUnit _defaultDistanceUnit;

        /// <summary>
        /// This static state is shared by every ToDefaultUnit call without arguments. Switching it
        /// changes all later results and has no locking.
        /// </summary>
        public static SystemOfUnits CurrentSystem
        {
            get => _currentSystem;
            set => _currentSystem = value;
        }

        public SpeedUnit DefaultSpeedUnit => _defaultSpeedUnit;

        public WeightUnit DefaultWeightUnit => _defaultWeightUnit;

        public DistanceUnit DefaultDistanceUnit => _defaultDistanceUnit;

        /// <summary>
        /// System of unit associated with the International System of Units.<br/>
        /// SI is the standard in Europe for example.
        /// </summary>
        public static readonly SystemOfUnits SI =
            new SystemOfUnits(SpeedUnit.KMH, WeightUnit.Kilogram, DistanceUnit.Meter);

        /// <summary>
        /// System of unit associated with the Imperial System.<br/>
        /// Imperial is mostly used in the US.
        /// </summary>
        public static readonly SystemOfUnits Imperial =
            new SystemOfUnits(SpeedUnit.MPH, WeightUnit.Pound, DistanceUnit.Foot);

        /// <summary>
        /// This must be declared after SI: static fields initialize in textual order, and placing
        /// it earlier would copy a still-default SI.
        /// </summary>
        private static SystemOfUnits _currentSystem = SI;

        /// <summary>
        /// Object representing a system of unit,
        /// with a default component for each unit type.
        /// </summary>
        /// <param name="defaultSpeedUnit"> Default Speed unit of the system of unit.</param>
        /// <param name="defaultWeightUnit"> Default Weight unit of the system of unit.</param>
        /// <param name="defaultDistanceUnit"> Default Distance unit of the system of unit.</param>
        private SystemOfUnits(SpeedUnit defaultSpeedUnit, WeightUnit defaultWeightUnit,
            DistanceUnit defaultDistanceUnit)
        {
            _defaultSpeedUnit = defaultSpeedUnit;
            _defaultWeightUnit = defaultWeightUnit;
            _defaultDistanceUnit = defaultDistanceUnit;
        }
    }
}
