/*
 * Byte-backed ids of dynamic vehicle characteristics, grouped by tens: body mass and Fiability
 * from 0, aero from 10, torque and RPM from 21, gears from 30, friction from 40, brake and KERS
 * from 50, and Dynamics and Traction from 60.
 */
namespace Drasario.Racing.Catalogs
{
    public enum DynamicCharacteristic : byte
    {
        Fiability = 0,
        BodyMassReduction = 1,
        BodyMassReductionDegradation = 2,
        
        AeroLoad = 10,
        AeroDamping = 11,
        AeroLateralDamping = 12,
        AeroLoadDegradation = 13,
        
        /// <summary>
        /// The torque group starts at 21, leaving 20 unassigned; unassigned bytes can still be cast
        /// to this enum.
        /// </summary>
        TorqueLowRPM = 21,
        TorqueHighRPM = 22,
        RPMMax = 23,
        TorqueLowRPMDegradation = 24,
        TorqueHighRPMDegradation = 25,
        
        GearEfficiency = 30,
        GearShifting = 31,
        GearRatio = 32,
        GearEfficiencyDegradation = 33,
        GearRatioDegradation = 34,
        
        FrictionLongitudinal = 40,
        FrictionLateral = 41,
        SpeedLateralToLongitudinalConversion = 42,
        FrictionLongitudinalDegradation = 43,
        FrictionLateralDegradation = 44,
        
        Brake = 50,
        KERSEfficiency = 51,
        KERSDuration = 52,
        BrakeDegradation = 53,

        Dynamics = 60,
        Traction = 61,
    }
}
