/*
 * Holds the serialized tuning that EngineTelemetryModelSensor reads through read-only properties,
 * grouped by the inspector headers. Properties return the fields unchanged. The model supplies its
 * own guards, such as keeping red line above idle, a 1 L minimum tank and minimum time constants.
 */
using UnityEngine;

namespace Drasario.GCU3.Sensors
{
  /// <summary>
  /// Tuning of the engine telemetry model. Pressures are in kgf/cm2,
  /// temperatures in degrees Celsius.
  /// </summary>
  public sealed class EngineTelemetryModelSensorAsset : ScriptableSensorAsset
  {
    /// <summary>
    /// Also divides manifold pressure to give the boosted share that heats the intake air.
    /// </summary>
    [Header("Turbo")]
    [SerializeField]
    [Tooltip("Boost held by the wastegate at full load (kgf/cm2).")]
    private float _wastegateBoost = 0.9f;

    /// <summary>
    /// At 1 or below the relief target stays zero, and boost never exceeds this setting times the
    /// turbo speed.
    /// </summary>
    [SerializeField]
    [Tooltip("Turbo capacity over the wastegate setting. Above 1 the boost spikes until the wastegate catches up.")]
    private float _turboHeadroom = 1.35f;

    /// <summary>
    /// This and the full-boost rpm are the edges of the boost curve. If they are equal, the curve
    /// becomes a step.
    /// </summary>
    [SerializeField]
    [Tooltip("Engine speed where the turbos start building boost.")]
    private float _boostThresholdRpm = 2600f;

    [SerializeField]
    [Tooltip("Engine speed where full boost is available.")]
    private float _fullBoostRpm = 4300f;

    [SerializeField]
    [Tooltip("Turbo spool-up time constant at full boost rpm (s). Longer at lower rpm.")]
    private float _spoolTime = 0.45f;

    [SerializeField]
    [Tooltip("Turbo spin-down time constant (s).")]
    private float _spinDownTime = 1.6f;

    /// <summary>
    /// Negative values are below atmospheric. This is also the starting manifold pressure when the
    /// engine is already running.
    /// </summary>
    [SerializeField]
    [Tooltip("Manifold pressure at idle (kgf/cm2).")]
    private float _idleVacuum = -0.62f;

    /// <summary>
    /// Vacuum moves from the idle value to this one as rpm goes from idle to red line.
    /// </summary>
    [SerializeField]
    [Tooltip("Manifold pressure on a closed throttle at red line (kgf/cm2).")]
    private float _overrunVacuum = -0.75f;

    /// <summary>
    /// Higher values make boost follow its target faster.
    /// </summary>
    [SerializeField]
    [Tooltip("Natural pulsation of the manifold pressure response (rad/s).")]
    private float _pressurePulsation = 16f;

    /// <summary>
    /// Values under 1 let the boost overshoot before settling.
    /// </summary>
    [SerializeField]
    [Range(0.1f, 1f)]
    [Tooltip("Damping ratio of the manifold pressure response.")]
    private float _pressureDamping = 0.85f;

    /// <summary>
    /// Target of every temperature with the engine off, and the base of the intake temperature.
    /// </summary>
    [Header("Coolant and oil")]
    [SerializeField]
    private float _ambientTemperature = 22f;

    /// <summary>
    /// Floor of the coolant target while running; coolant starts 2 degrees above it.
    /// </summary>
    [SerializeField]
    private float _thermostatTemperature = 82f;

    /// <summary>
    /// Scaled by the 0 to 1 average power.
    /// </summary>
    [SerializeField]
    [Tooltip("Coolant temperature rise at sustained full power.")]
    private float _coolantLoadRise = 12f;

    [SerializeField]
    [Tooltip("Coolant temperature time constant (s).")]
    private float _coolantTimeConstant = 30f;

    /// <summary>
    /// Reference for the viscosity factor on oil pressure; oil starts 3 degrees under it.
    /// </summary>
    [SerializeField]
    private float _oilNominalTemperature = 88f;

    [SerializeField]
    [Tooltip("Oil temperature rise at sustained full power.")]
    private float _oilLoadRise = 30f;

    [SerializeField]
    [Tooltip("Oil temperature time constant (s).")]
    private float _oilTimeConstant = 80f;

    /// <summary>
    /// Subtracted from the coolant, oil and transmission targets, scaled by ram air times (1 −
    /// average power).
    /// </summary>
    [SerializeField]
    [Tooltip("Temperature drop brought by ram air at high speed and light load.")]
    private float _airflowCooling = 6f;

    /// <summary>
    /// Reached at idle rpm with oil at nominal temperature; colder oil raises it by up to 1.6
    /// times.
    /// </summary>
    [SerializeField]
    [Tooltip("Oil pressure at hot idle (kgf/cm2).")]
    private float _oilIdlePressure = 1.5f;

    /// <summary>
    /// Also a hard ceiling on oil pressure.
    /// </summary>
    [SerializeField]
    [Tooltip("Oil pressure once the relief valve opens (kgf/cm2).")]
    private float _oilReliefPressure = 5.4f;

    /// <summary>
    /// Oil pressure climbs smoothly from idle rpm up to this speed.
    /// </summary>
    [SerializeField]
    [Tooltip("Engine speed where the relief valve opens.")]
    private float _oilReliefRpm = 4000f;

    /// <summary>
    /// Also the starting exhaust temperature when the engine is already running.
    /// </summary>
    [Header("Gas temperatures")]
    [SerializeField]
    private float _exhaustIdleTemperature = 320f;

    [SerializeField]
    private float _exhaustFullLoadTemperature = 860f;

    /// <summary>
    /// Scaled by manifold pressure over the wastegate boost.
    /// </summary>
    [SerializeField]
    [Tooltip("Intake air temperature rise above ambient at full boost after the intercooler.")]
    private float _intakeBoostRise = 22f;

    /// <summary>
    /// Fades with ram air; start-up uses half of it.
    /// </summary>
    [SerializeField]
    [Tooltip("Intake air temperature rise above ambient when heat-soaked at standstill.")]
    private float _intakeHeatSoakRise = 16f;

    [Header("Fuel")]
    [SerializeField]
    [Tooltip("Injector opening delay (ms).")]
    private float _injectorDeadTime = 0.4f;

    /// <summary>
    /// Absolute pressure is manifold pressure plus 1.033.
    /// </summary>
    [SerializeField]
    [Tooltip("Injector pulse width per kgf/cm2 of absolute manifold pressure (ms).")]
    private float _injectorPulsePerPressure = 4.2f;

    /// <summary>
    /// At full airflow the pressure-dependent part of the pulse is scaled by 1 plus this value.
    /// </summary>
    [SerializeField]
    [Tooltip("Extra fuel at full load (power enrichment ratio).")]
    private float _fullLoadEnrichment = 0.3f;

    /// <summary>
    /// Applies when the throttle is under 1 % above its idle position.
    /// </summary>
    [SerializeField]
    [Tooltip("Above this engine speed a closed throttle cuts the fuel.")]
    private float _overrunFuelCutRpm = 1800f;

    /// <summary>
    /// Running target before load and airflow; transmission oil starts 5 degrees under it.
    /// </summary>
    [Header("Transmission")]
    [SerializeField]
    private float _transmissionNominalTemperature = 70f;

    [SerializeField]
    [Tooltip("Transmission oil temperature rise at sustained full power.")]
    private float _transmissionLoadRise = 40f;

    /// <summary>
    /// Multiplied by 20 with the engine off.
    /// </summary>
    [SerializeField]
    [Tooltip("Transmission oil temperature time constant (s).")]
    private float _transmissionTimeConstant = 180f;

    /// <summary>
    /// The three line pressures are fractions that the model multiplies by 100 for the channel.
    /// </summary>
    [SerializeField]
    [Range(0f, 1f)]
    [Tooltip("Line pressure at idle, as a fraction of the gauge range.")]
    private float _transmissionIdlePressure = 0.3f;

    [SerializeField]
    [Range(0f, 1f)]
    [Tooltip("Line pressure at red line, as a fraction of the gauge range.")]
    private float _transmissionMaxPressure = 0.65f;

    [SerializeField]
    [Range(0f, 1f)]
    [Tooltip("Line pressure while a gear change engages the clutches.")]
    private float _transmissionShiftPressure = 0.92f;

    /// <summary>
    /// Target with the engine off and starting value for a stopped engine.
    /// </summary>
    [Header("Electrics")]
    [SerializeField]
    [Tooltip("Battery voltage with the engine off (V).")]
    private float _batteryRestVoltage = 12.5f;

    [SerializeField]
    [Tooltip("Charging voltage at idle with the usual electrical load (V).")]
    private float _alternatorIdleVoltage = 13.9f;

    /// <summary>
    /// Reached 1200 rpm above idle.
    /// </summary>
    [SerializeField]
    [Tooltip("Regulated charging voltage once the alternator spins fast enough (V).")]
    private float _alternatorVoltage = 14.3f;

    /// <summary>
    /// The model treats anything under 1 L as 1 L.
    /// </summary>
    [Header("Fuel tank")]
    [SerializeField]
    [Tooltip("Tank capacity (L).")]
    private float _fuelTankCapacity = 50f;

    /// <summary>
    /// Stored as percent at start-up.
    /// </summary>
    [SerializeField]
    [Range(0f, 1f)]
    [Tooltip("Tank level when the car spawns.")]
    private float _initialFuelLevel = 0.8f;

    /// <summary>
    /// Consumption interpolates between this and full power by the instantaneous power, not the
    /// average.
    /// </summary>
    [SerializeField]
    [Tooltip("Consumption at idle (L/h).")]
    private float _idleFuelConsumption = 0.8f;

    [SerializeField]
    [Tooltip("Consumption at sustained full power (L/h).")]
    private float _fullPowerFuelConsumption = 45f;

    public float WastegateBoost
    {
      get { return _wastegateBoost; }
    }

    public float TurboHeadroom
    {
      get { return _turboHeadroom; }
    }

    public float BoostThresholdRpm
    {
      get { return _boostThresholdRpm; }
    }

    public float FullBoostRpm
    {
      get { return _fullBoostRpm; }
    }

    public float SpoolTime
    {
      get { return _spoolTime; }
    }

    public float SpinDownTime
    {
      get { return _spinDownTime; }
    }

    public float IdleVacuum
    {
      get { return _idleVacuum; }
    }

    public float OverrunVacuum
    {
      get { return _overrunVacuum; }
    }

    public float PressurePulsation
    {
      get { return _pressurePulsation; }
    }

    public float PressureDamping
    {
      get { return _pressureDamping; }
    }

    public float AmbientTemperature
    {
      get { return _ambientTemperature; }
    }

    public float ThermostatTemperature
    {
      get { return _thermostatTemperature; }
    }

    public float CoolantLoadRise
    {
      get { return _coolantLoadRise; }
    }

    public float CoolantTimeConstant
    {
      get { return _coolantTimeConstant; }
    }

    public float OilNominalTemperature
    {
      get { return _oilNominalTemperature; }
    }

    public float OilLoadRise
    {
      get { return _oilLoadRise; }
    }

    public float OilTimeConstant
    {
      get { return _oilTimeConstant; }
    }

    public float AirflowCooling
    {
      get { return _airflowCooling; }
    }

    public float OilIdlePressure
    {
      get { return _oilIdlePressure; }
    }

    public float OilReliefPressure
    {
      get { return _oilReliefPressure; }
    }

    public float OilReliefRpm
    {
      get { return _oilReliefRpm; }
    }

    public float ExhaustIdleTemperature
    {
      get { return _exhaustIdleTemperature; }
    }

    public float ExhaustFullLoadTemperature
    {
      get { return _exhaustFullLoadTemperature; }
    }

    public float IntakeBoostRise
    {
      get { return _intakeBoostRise; }
    }

    public float IntakeHeatSoakRise
    {
      get { return _intakeHeatSoakRise; }
    }

    public float InjectorDeadTime
    {
      get { return _injectorDeadTime; }
    }

    public float InjectorPulsePerPressure
    {
      get { return _injectorPulsePerPressure; }
    }

    public float FullLoadEnrichment
    {
      get { return _fullLoadEnrichment; }
    }

    public float OverrunFuelCutRpm
    {
      get { return _overrunFuelCutRpm; }
    }

    public float TransmissionNominalTemperature
    {
      get { return _transmissionNominalTemperature; }
    }

    public float TransmissionLoadRise
    {
      get { return _transmissionLoadRise; }
    }

    public float TransmissionTimeConstant
    {
      get { return _transmissionTimeConstant; }
    }

    public float TransmissionIdlePressure
    {
      get { return _transmissionIdlePressure; }
    }

    public float TransmissionMaxPressure
    {
      get { return _transmissionMaxPressure; }
    }

    public float TransmissionShiftPressure
    {
      get { return _transmissionShiftPressure; }
    }

    public float BatteryRestVoltage
    {
      get { return _batteryRestVoltage; }
    }

    public float AlternatorIdleVoltage
    {
      get { return _alternatorIdleVoltage; }
    }

    public float AlternatorVoltage
    {
      get { return _alternatorVoltage; }
    }

    public float FuelTankCapacity
    {
      get { return _fuelTankCapacity; }
    }

    public float InitialFuelLevel
    {
      get { return _initialFuelLevel; }
    }

    public float IdleFuelConsumption
    {
      get { return _idleFuelConsumption; }
    }

    public float FullPowerFuelConsumption
    {
      get { return _fullPowerFuelConsumption; }
    }
  }
}
