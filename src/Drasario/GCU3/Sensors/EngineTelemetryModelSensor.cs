/*
 * Derives engine gauge readings from the native engine of the vehicle dynamics. GetValue advances
 * the model through Tick, which samples the engine once, splits the frame time into substeps and
 * runs Step for each substep. Step works out throttle airflow and power, then updates boost,
 * injectors, fluids, gases, transmission, electrics and fuel in that order, and each update writes
 * its channel into _values. Boost must come first because injector duty and intake temperature
 * read the manifold pressure it integrates. The first tick after Setup seeds the state warm from
 * the asset tuning.
 */
using System;
using Drasario.Game.Actor;
using Drasario.Vehicle;
using Unity.Mathematics;
using UnityEngine;
using Drasario.GCU3.Sensors.Attributes;

namespace Drasario.GCU3.Sensors
{
  /// <summary>
  /// Simulates twelve engine telemetry channels. The model is evaluated at most
  /// once per frame, however many sensors read its channels.
  /// </summary>
  [RegisterForAsset(typeof(EngineTelemetryModelSensorAsset), typeof(EngineTelemetryModelSensor))]
  public sealed class EngineTelemetryModelSensor : IVehicleDynamicsSensor<EngineTelemetryModelSensorAsset>
  {
    /// <summary>
    /// Indexes _values, and Count sizes that array, so any new channel must be placed before Count.
    /// </summary>
    public enum Channel
    {
      Boost = 0,
      ThrottleOpening,
      InjectorDuty,
      CoolantTemperature,
      OilTemperature,
      OilPressure,
      ExhaustTemperature,
      IntakeTemperature,
      TransmissionOilTemperature,
      TransmissionOilPressure,
      BatteryVoltage,
      FuelLevel,
      Count
    }

    /// <summary>
    /// Longest frame time integrated in one tick.
    /// </summary>
    private const float MAX_FRAME_TIME = 0.25f;

    /// <summary>
    /// One frame at 60 Hz.
    /// </summary>
    private const float MAX_STEP_TIME = 1f / 60f;

    /// <summary>
    /// Time constant in seconds of the running power average that drives the load-dependent
    /// temperature targets.
    /// </summary>
    private const float POWER_AVERAGE_TIME = 25f;

    /// <summary>
    /// Speed at which ram air has its full effect.
    /// </summary>
    private const float FULL_RAM_AIR_SPEED = 45f;

    /// <summary>
    /// While the engine is off, the coolant and oil temperatures settle on a
    /// much slower constant.
    /// </summary>
    private const float ENGINE_OFF_COOLING_FACTOR = 20f;

    /// <summary>
    /// Relative oil viscosity rise per degree below the nominal oil temperature.
    /// </summary>
    private const float OIL_VISCOSITY_PER_DEGREE = 0.012f;

    /// <summary>
    /// Time constants in seconds for the exponential responses below; the exhaust heats faster than
    /// it cools.
    /// </summary>
    private const float OIL_PRESSURE_RESPONSE_TIME = 0.15f;
    private const float EXHAUST_HEATING_TIME = 1.2f;
    private const float EXHAUST_COOLING_TIME = 3.5f;
    private const float INTAKE_RESPONSE_TIME = 12f;
    /// <summary>
    /// Added to the gauge manifold pressure to give absolute pressure, in kgf/cm2 like the asset
    /// pressures.
    /// </summary>
    private const float ATMOSPHERIC_PRESSURE = 1.033f;

    /// <summary>
    /// Percentage of an engine cycle per millisecond of pulse width and revolution per minute.
    /// </summary>
    private const float DUTY_PERCENT_PER_MILLISECOND_RPM = 100f / 120000f;

    /// <summary>
    /// Throttle-above-idle share under which the throttle counts as closed for fuel cut; it also
    /// serves as a floor on two divisors.
    /// </summary>
    private const float CLOSED_THROTTLE = 0.01f;
    private const float WASTEGATE_RESPONSE_TIME = 0.25f;
    private const float TRANSMISSION_PRESSURE_RESPONSE_TIME = 0.12f;
    /// <summary>
    /// Converts 0 to 1 fractions into the percent values stored in the channels.
    /// </summary>
    private const float PERCENT = 100f;
    private const float VOLTAGE_RESPONSE_TIME = 0.8f;
    /// <summary>
    /// Span above idle rpm over which the alternator voltage climbs from its idle value to the
    /// regulated value.
    /// </summary>
    private const float ALTERNATOR_CHARGING_RPM_RANGE = 1200f;
    private const float SECONDS_PER_HOUR = 3600f;

    /// <summary>
    /// Latest reading of each channel. Most updates integrate their channel in place through a ref,
    /// so each value is also the state carried into the next substep.
    /// </summary>
    private readonly float[] _values = new float[(int)Channel.Count];

    /// <summary>
    /// Frame of the last tick. int.MinValue means no tick has happened since Setup, and the next
    /// tick then calls StartWarm.
    /// </summary>
    private int _updatedFrame = int.MinValue;

    /// <summary>
    /// Turbo speed as a 0 to 1 share of full boost. It follows a target that is itself the product
    /// of two 0 to 1 factors.
    /// </summary>
    private float _turboSpeed;
    /// <summary>
    /// Boost currently bled off above the wastegate setting.
    /// </summary>
    private float _wastegateRelief;
    /// <summary>
    /// Manifold pressure and its rate of change, the state of the damped spring integrated in
    /// UpdateBoost.
    /// </summary>
    private float _manifoldPressure;
    private float _manifoldPressureVelocity;
    /// <summary>
    /// Smoothed 0 to 1 power that sets the load-dependent temperature targets.
    /// </summary>
    private float _averagePower;

    public override void Setup(ISensorAsset sensorAsset, IActor actor)
    {
      base.Setup(sensorAsset, actor);

      // Resetting the marker makes the next tick reseed every channel for the new asset and actor.
      _updatedFrame = int.MinValue;
    }

    /// <summary>
    /// Read directly as a sensor, the model reports boost; the other channels are reached through
    /// GetValue.
    /// </summary>
    public override float RetrieveValue()
    {
      return GetValue(Channel.Boost);
    }

    public float GetValue(Channel channel)
    {
      // Tick returns early when it has already run this frame, so several readings in one frame
      // share one update.
      Tick();

      return _values[(int)channel];
    }

    private void Tick()
    {
      int frame = Time.frameCount;

      if (frame == _updatedFrame)
        return;

      // Without dynamics the channels keep their last values. Only the first such tick seeds them,
      // using the engine-off values.
      if (VehicleDynamics == null || !VehicleDynamics.HasDynamics)
      {
        if (_updatedFrame == int.MinValue)
        {
          StartWarm(isRunning: false);
          _updatedFrame = frame;
        }

        return;
      }

      Drasario.Vehicle.Dynamics dynamics = VehicleDynamics.Dynamics;
      // One engine sample is reused by every substep. Speed is taken as a magnitude so reversing
      // still gives ram air, and a shift is in progress while the selected ratio differs from the
      // target ratio.
      EngineSample sample = new EngineSample(dynamics.NativeEngine, Math.Abs(dynamics.LongitudinalVelocity),
        dynamics.SelectedRatio != dynamics.TargetRatio);

      // On the first tick with dynamics the state is seeded to match whether the engine is already
      // running.
      if (_updatedFrame == int.MinValue)
        StartWarm(sample.IsRunning);

      _updatedFrame = frame;

      // Example: a frame time of 0.04 s gives CeilToInt(2.4) = 3 substeps of about 0.0133 s. Max
      // keeps at least one substep when the frame time is zero.
      float deltaTime = Mathf.Min(Time.deltaTime, MAX_FRAME_TIME);
      int stepCount = Mathf.Max(1, Mathf.CeilToInt(deltaTime / MAX_STEP_TIME));

      float step = deltaTime / stepCount;
      for (int i = 0; i < stepCount; i++)
        Step(sample, step);
    }

    /// <summary>
    /// Seeds the channels near operating values rather than at ambient: coolant just above the
    /// thermostat, oil and transmission oil a few degrees under nominal, and intake half
    /// heat-soaked. Pressures, exhaust temperature and voltage depend on whether the engine is
    /// running.
    /// </summary>
    private void StartWarm(bool isRunning)
    {
      EngineTelemetryModelSensorAsset asset = SensorAsset;

      _turboSpeed = 0f;
      _wastegateRelief = 0f;
      _averagePower = 0f;
      _manifoldPressure = isRunning ? asset.IdleVacuum : 0f;
      _manifoldPressureVelocity = 0f;

      _values[(int)Channel.Boost] = _manifoldPressure;
      _values[(int)Channel.ThrottleOpening] = 0f;
      _values[(int)Channel.CoolantTemperature] = asset.ThermostatTemperature + 2f;
      _values[(int)Channel.OilTemperature] = asset.OilNominalTemperature - 3f;
      _values[(int)Channel.OilPressure] = isRunning ? asset.OilIdlePressure : 0f;
      _values[(int)Channel.ExhaustTemperature] = isRunning ? asset.ExhaustIdleTemperature : asset.AmbientTemperature;
      _values[(int)Channel.IntakeTemperature] = asset.AmbientTemperature + asset.IntakeHeatSoakRise * 0.5f;
      _values[(int)Channel.TransmissionOilTemperature] = asset.TransmissionNominalTemperature - 5f;
      // Transmission pressure and fuel level are tuned as 0 to 1 fractions and stored as percent.
      _values[(int)Channel.TransmissionOilPressure] = isRunning ? asset.TransmissionIdlePressure * PERCENT : 0f;
      _values[(int)Channel.BatteryVoltage] = isRunning ? asset.AlternatorIdleVoltage : asset.BatteryRestVoltage;
      _values[(int)Channel.FuelLevel] = asset.InitialFuelLevel * PERCENT;
    }

    private void Step(in EngineSample sample, float deltaTime)
    {
      EngineTelemetryModelSensorAsset asset = SensorAsset;

      bool isRunning = sample.IsRunning;
      float idleRpm = sample.IdleRpm;
      // Keeping red line at least 1 rpm above idle prevents the rpm ratio from dividing by zero.
      float redLineRpm = Mathf.Max(sample.RedLineRpm, idleRpm + 1f);
      float rpm = isRunning ? sample.Rpm : 0f;
      float rpmRatio = Mathf.Clamp01((rpm - idleRpm) / (redLineRpm - idleRpm));
      float throttle = isRunning ? Mathf.Clamp01(sample.Throttle) : 0f;
      // Rescales the throttle so that the idle position maps to 0. Example: idle 0.1 and throttle
      // 0.55 give 0.45 / 0.9 = 0.5; the Max guards an idle position of 1 or more.
      float throttleAboveIdle = Mathf.Clamp01(
        (throttle - sample.IdleThrottle) / Mathf.Max(1f - sample.IdleThrottle, CLOSED_THROTTLE));

      float airflow = ThrottleAirflow(throttleAboveIdle, rpmRatio);
      // Power is airflow scaled by rpm as a share of red line, so it stays within 0 to 1.
      float power = airflow * Mathf.Clamp01(rpm / redLineRpm);
      float ramAir = Mathf.Clamp01(sample.Speed / FULL_RAM_AIR_SPEED);

      // Exponential moving average with a 25 s time constant, so a brief full-throttle burst
      // barely moves the load temperatures.
      _averagePower += (power - _averagePower) * Blend(deltaTime, POWER_AVERAGE_TIME);

      UpdateBoost(asset, isRunning, rpm, rpmRatio, airflow, deltaTime);
      UpdateInjectors(asset, isRunning, rpm, throttleAboveIdle, airflow);
      UpdateFluids(asset, isRunning, rpm, idleRpm, ramAir, deltaTime);
      UpdateGases(asset, isRunning, power, ramAir, deltaTime);
      UpdateTransmission(asset, isRunning, sample.IsShifting, rpmRatio, ramAir, deltaTime);
      UpdateElectrics(asset, isRunning, rpm, idleRpm, deltaTime);
      UpdateFuel(asset, isRunning, power, deltaTime);

      _values[(int)Channel.ThrottleOpening] = throttle * PERCENT;
    }

    private void UpdateBoost(EngineTelemetryModelSensorAsset asset, bool isRunning, float rpm, float rpmRatio,
      float airflow, float deltaTime)
    {
      // The target rises smoothly from 0 at the threshold rpm to full at the full-boost rpm,
      // scaled by airflow.
      float target = InverseSmoothStep(asset.BoostThresholdRpm, asset.FullBoostRpm, rpm) * airflow;
      // Spool-up slows at lower rpm. With the defaults, at 2600 rpm the time constant is 0.45 ×
      // 4300 / 2600 ≈ 0.74 s, and below the threshold it stays at that value. Spin-down uses a
      // fixed time constant.
      float spoolTime = target > _turboSpeed
        ? asset.SpoolTime * asset.FullBoostRpm / Mathf.Max(rpm, asset.BoostThresholdRpm)
        : asset.SpinDownTime;

      _turboSpeed += (target - _turboSpeed) * Blend(deltaTime, spoolTime);

      // With the defaults, full turbo speed gives 0.9 × 1.35 = 1.215. The relief chases the 0.315
      // excess with a 0.25 s lag, so boost spikes and then settles to 0.9.
      float headroomBoost = asset.WastegateBoost * asset.TurboHeadroom * _turboSpeed;

      _wastegateRelief += (Mathf.Max(headroomBoost - asset.WastegateBoost, 0f) - _wastegateRelief) *
        Blend(deltaTime, WASTEGATE_RESPONSE_TIME);

      float vacuum = Mathf.Lerp(asset.IdleVacuum, asset.OverrunVacuum, rpmRatio);

      // A closed throttle holds the rpm-dependent vacuum, and full airflow replaces the vacuum
      // with the net boost.
      float desiredPressure = isRunning
        ? Mathf.Lerp(vacuum, 0f, airflow) + (headroomBoost - _wastegateRelief) * airflow
        : 0f;

      float w = asset.PressurePulsation;

      // A damped spring, x'' = w²(target − x) − 2ζw x'. A damping ratio under 1 overshoots the
      // target. Velocity is updated first and the new velocity then moves the pressure
      // (semi-implicit Euler). The small substeps keep w × step small, 16 / 60 ≈ 0.27 with the
      // defaults.
      float velocityDerivative = w * w * (desiredPressure - _manifoldPressure) -
        2f * asset.PressureDamping * w * _manifoldPressureVelocity;

      _manifoldPressureVelocity += velocityDerivative * deltaTime;
      _manifoldPressure += _manifoldPressureVelocity * deltaTime;

      _values[(int)Channel.Boost] = _manifoldPressure;
    }

    private void UpdateInjectors(EngineTelemetryModelSensorAsset asset, bool isRunning, float rpm,
      float throttleAboveIdle, float airflow)
    {
      // Fuel is cut on a closed throttle above the overrun rpm, which sets the duty to zero.
      bool fuelCut = throttleAboveIdle < CLOSED_THROTTLE && rpm > asset.OverrunFuelCutRpm;

      float duty = 0f;

      if (isRunning && fuelCut == false)
      {
        float absolutePressure = Mathf.Max(ATMOSPHERIC_PRESSURE + _manifoldPressure, 0f);

        // Example at idle vacuum −0.62 with no airflow: absolute 0.413 gives 0.4 + 4.2 × 0.413 ≈
        // 2.13 ms.
        float pulseWidth = asset.InjectorDeadTime +
          asset.InjectorPulsePerPressure * absolutePressure * (1f + asset.FullLoadEnrichment * airflow);

        // Continuing the example, 2.13 ms at 800 rpm gives 2.13 × 800 / 1200 ≈ 1.4 %. The duty
        // never exceeds 100 %.
        duty = Mathf.Min(pulseWidth * rpm * DUTY_PERCENT_PER_MILLISECOND_RPM, PERCENT);
      }

      _values[(int)Channel.InjectorDuty] = duty;
    }

    private void UpdateFluids(EngineTelemetryModelSensorAsset asset, bool isRunning, float rpm, float idleRpm,
      float ramAir, float deltaTime)
    {
      // Ram-air cooling counts fully only at high speed with a low average load.
      float oilAirflow = ramAir * (1f - _averagePower);
      float coolingFactor = 1f;

      // While running, the coolant target never falls below the thermostat temperature, but the
      // oil target can.
      float coolantTarget = Mathf.Max(asset.ThermostatTemperature,
        asset.ThermostatTemperature + asset.CoolantLoadRise * _averagePower - asset.AirflowCooling * oilAirflow);

      float oilTarget = asset.OilNominalTemperature + asset.OilLoadRise * _averagePower -
        asset.AirflowCooling * oilAirflow;

      // With the engine off all targets become ambient, and time constants are 20 times longer, so
      // 30 s becomes 600 s.
      if (isRunning == false)
      {
        coolantTarget = asset.AmbientTemperature;
        oilTarget = asset.AmbientTemperature;
        coolingFactor = ENGINE_OFF_COOLING_FACTOR;
      }

      ref float coolant = ref _values[(int)Channel.CoolantTemperature];
      ref float oilTemperature = ref _values[(int)Channel.OilTemperature];

      coolant += (coolantTarget - coolant) * Blend(deltaTime, asset.CoolantTimeConstant * coolingFactor);
      oilTemperature += (oilTarget - oilTemperature) * Blend(deltaTime, asset.OilTimeConstant * coolingFactor);

      float pressure = 0f;

      if (isRunning)
      {
        // Uses the oil temperature from this substep. Example: oil 20 °C under nominal gives 1 +
        // 0.012 × 20 = 1.24, clamped to between 0.8 and 1.6.
        float viscosity = Mathf.Clamp(1f + OIL_VISCOSITY_PER_DEGREE *
          (asset.OilNominalTemperature - oilTemperature), 0.8f, 1.6f);

        // Cold oil multiplies the pressure, but the result never exceeds the relief pressure.
        pressure = Mathf.Lerp(asset.OilIdlePressure, asset.OilReliefPressure,
          InverseSmoothStep(idleRpm, asset.OilReliefRpm, rpm)) * viscosity;

        pressure = Mathf.Min(pressure, asset.OilReliefPressure);
      }

      ref float oilPressure = ref _values[(int)Channel.OilPressure];

      oilPressure += (pressure - oilPressure) * Blend(deltaTime, OIL_PRESSURE_RESPONSE_TIME);
    }

    private void UpdateGases(EngineTelemetryModelSensorAsset asset, bool isRunning, float power, float ramAir,
      float deltaTime)
    {
      // The 0.8 power lifts mid-load, so power 0.5 places the exhaust target about 57 % of the way
      // to full-load temperature.
      float exhaustTarget = isRunning
        ? Mathf.Lerp(asset.ExhaustIdleTemperature, asset.ExhaustFullLoadTemperature, Mathf.Pow(power, 0.8f))
        : asset.AmbientTemperature;

      ref float exhaust = ref _values[(int)Channel.ExhaustTemperature];

      exhaust += (exhaustTarget - exhaust) *
        Blend(deltaTime, exhaustTarget > exhaust ? EXHAUST_HEATING_TIME : EXHAUST_COOLING_TIME);

      // Vacuum counts as zero and boost at or above the wastegate setting counts as one; the Max
      // guards a zero wastegate setting.
      float boostedFraction = Mathf.Clamp01(_manifoldPressure / Mathf.Max(asset.WastegateBoost, CLOSED_THROTTLE));

      // Heat soak is full at standstill and fades as ram air rises.
      float intakeTarget = asset.AmbientTemperature + asset.IntakeBoostRise * boostedFraction +
        asset.IntakeHeatSoakRise * (1f - ramAir);

      ref float intake = ref _values[(int)Channel.IntakeTemperature];

      intake += (intakeTarget - intake) * Blend(deltaTime, INTAKE_RESPONSE_TIME);
    }

    private void UpdateTransmission(EngineTelemetryModelSensorAsset asset, bool isRunning, bool isShifting,
      float rpmRatio, float ramAir, float deltaTime)
    {
      float oilAirflow = ramAir * (1f - _averagePower);
      float timeConstant = asset.TransmissionTimeConstant;

      float temperatureTarget = asset.TransmissionNominalTemperature +
        asset.TransmissionLoadRise * _averagePower - asset.AirflowCooling * oilAirflow;

      if (isRunning == false)
      {
        temperatureTarget = asset.AmbientTemperature;
        timeConstant *= ENGINE_OFF_COOLING_FACTOR;
      }

      ref float temperature = ref _values[(int)Channel.TransmissionOilTemperature];

      temperature += (temperatureTarget - temperature) * Blend(deltaTime, timeConstant);

      float pressure = 0f;

      if (isRunning)
      {
        // During a shift the line pressure jumps to the shift value; otherwise it rises with the
        // rpm ratio.
        pressure = isShifting
          ? asset.TransmissionShiftPressure
          : Mathf.Lerp(asset.TransmissionIdlePressure, asset.TransmissionMaxPressure, rpmRatio);
      }

      ref float transmissionPressure = ref _values[(int)Channel.TransmissionOilPressure];

      transmissionPressure += (pressure * PERCENT - transmissionPressure) *
        Blend(deltaTime, TRANSMISSION_PRESSURE_RESPONSE_TIME);
    }

    private void UpdateElectrics(EngineTelemetryModelSensorAsset asset, bool isRunning, float rpm, float idleRpm,
      float deltaTime)
    {
      float voltage = asset.BatteryRestVoltage;

      if (isRunning)
      {
        // Voltage rises smoothly over the 1200 rpm above idle. With the engine off it settles back
        // to the rest voltage.
        voltage = Mathf.Lerp(asset.AlternatorIdleVoltage, asset.AlternatorVoltage,
          InverseSmoothStep(idleRpm, idleRpm + ALTERNATOR_CHARGING_RPM_RANGE, rpm));
      }

      ref float batteryVoltage = ref _values[(int)Channel.BatteryVoltage];

      batteryVoltage += (voltage - batteryVoltage) * Blend(deltaTime, VOLTAGE_RESPONSE_TIME);
    }

    private void UpdateFuel(EngineTelemetryModelSensorAsset asset, bool isRunning, float power, float deltaTime)
    {
      // With the engine off the fuel level stays where it is.
      if (isRunning == false)
        return;

      float consumption = Mathf.Lerp(asset.IdleFuelConsumption, asset.FullPowerFuelConsumption, power);
      float capacityLiters = Mathf.Max(asset.FuelTankCapacity, 1f);

      ref float fuelLevel = ref _values[(int)Channel.FuelLevel];

      // Example: 45 L/h for 1 s in a 50 L tank drains 45 / 3600 / 50 × 100 = 0.025 %. The level
      // stops at zero and is never refilled here.
      fuelLevel = Mathf.Max(fuelLevel - consumption * deltaTime / SECONDS_PER_HOUR / capacityLiters * PERCENT, 0f);
    }

    /// <summary>
    /// Maps the throttle opening above idle to the share of airflow it lets
    /// through. The curve is steeper at low rpm, where a small opening already
    /// passes most of the air the engine can draw.
    /// </summary>
    private static float ThrottleAirflow(float throttle, float rpmRatio)
    {
      // The exponent is 5 at idle and 1 at red line. Example: throttle 0.2 gives 1 − 0.8⁵ ≈ 0.67
      // at idle but 0.2 at red line.
      float nonlinearity = 1f + 4f * (1f - rpmRatio);

      return 1f - Mathf.Pow(1f - throttle, nonlinearity);
    }

    private static float InverseSmoothStep(float edge0, float edge1, float value)
    {
      // Clamps the position between the edges to 0 to 1 and applies 3t² − 2t³, so the midpoint
      // gives 0.5. The span floor turns equal edges into a step.
      float t = Mathf.Clamp01((value - edge0) / Mathf.Max(edge1 - edge0, 1e-4f));

      return t * t * (3f - 2f * t);
    }

    /// <summary>
    /// Share of the remaining gap an exponential response covers in deltaTime.
    /// </summary>
    private static float Blend(float deltaTime, float timeConstant)
    {
      // Computed as 1 − exp(−dt / τ). Example: dt 1/60 and τ 0.15 give ≈ 0.105. For a fixed
      // target, several substeps add up to the same result as one long step.
      return 1f - Mathf.Exp(-deltaTime / Mathf.Max(timeConstant, 1e-4f));
    }

    /// <summary>
    /// Snapshot of the engine values read once per tick, so every substep works from identical
    /// input.
    /// </summary>
    private readonly struct EngineSample
    {
      public readonly float Rpm;
      public readonly float IdleRpm;
      public readonly float RedLineRpm;
      public readonly float Throttle;
      public readonly float IdleThrottle;
      public readonly bool IsRunning;
      public readonly float Speed;
      public readonly bool IsShifting;

      public EngineSample(in Drasario.Vehicle.DOTS.NativeEngine engine, float speed, bool isShifting)
      {
        // Throttle and idle throttle come from the engine control's current and idle positions.
        EngineControl control = engine.Control;

        Rpm = engine.Rpm;
        IdleRpm = engine.IdleRpm;
        RedLineRpm = engine.RedLineRpm;
        Throttle = control.Position;
        IdleThrottle = control.IdlePosition;
        IsRunning = engine.IsRunning;
        Speed = speed;
        IsShifting = isShifting;
      }
    }
  }
}
