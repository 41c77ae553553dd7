/*
 * Holds a vehicle's displayed statistics and its overall rating. The telemetry constructor copies
 * mass, top speed, acceleration times, power and braking distance at 100 km/h. If the scene's
 * DatabaseManager supplies an IVehicleStatisticsConfiguration, that constructor then lets it
 * compute the rating and handling; without one, both stay 0. The second constructor sets every
 * value directly and leaves the sub-rating list empty.
 */
using System.Collections.Generic;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Vehicle.DOTS;


namespace Drasario.Racing.Vehicle.Statistics
{
	public class VehicleStatisticsData
	{
		public Weight Mass => _mass;

		public Speed MaxSpeed => _maxSpeed;

		public float TimeTo100Kph => _timeTo100Kph;

		public float TimeTo200Kph => _timeTo200Kph;

		public float HorsePower => _horsePower;

		public Distance BrakingDistanceAt100Kph => _brakingDistanceAt100Kph;

		public float Handling => _handling;

		public float Ip => _ip;

		private Weight _mass = Weight.Zero;
		private Speed _maxSpeed = Speed.Zero;
		private float _timeTo100Kph;
		private float _timeTo200Kph;
		private float _horsePower;
		private Distance _brakingDistanceAt100Kph = Distance.Zero;
		private float _handling;
		private List<float> _subIps = new List<float>();

		private float _ip;

		public VehicleStatisticsData(TelemetryGenerationComponent telemetryComponent, float mass)
		{
			// The configuration is fetched on every construction, and a null result skips both
			// rating and handling.
			IVehicleStatisticsConfiguration computationConfiguration = BaseSceneSingleton<DatabaseManager, SingletonNotAutoCreatable>.Instance.GetScriptableObject<IVehicleStatisticsConfiguration>();

			_mass = Weight.FromKilograms(mass);
			_maxSpeed = Speed.FromKmh(telemetryComponent.NativeTelemetryMaxVelocityData.MaxVelocityInKmph);
			_timeTo100Kph = telemetryComponent.NativeTelemetryAccelerationData.TimeTo100Kmph;
			_timeTo200Kph = telemetryComponent.NativeTelemetryAccelerationData.TimeTo200Kmph;
			// Stores the peak power, whereas the rating schemes read specific power.
			_horsePower = telemetryComponent.NativeTelemetryAccelerationData.MaxPowerInHp;
			// The stored braking distance is the one at 100 km/h, while the rating schemes read
			// the distance at 200 km/h.
			_brakingDistanceAt100Kph =
				Distance.FromMeters(telemetryComponent.NativeTelemetryBrakingData.DistanceAt100Kmph);
			
			if (computationConfiguration != null)
			{
				// ComputePI writes slots 0 to 2 by index, so the list needs three entries first or
				// the indexer would throw; the shown schemes overwrite all three -1 values.
				_subIps.Add(-1);
				_subIps.Add(-1);
				_subIps.Add(-1);
				_ip = computationConfiguration.ComputePI(telemetryComponent, ref _subIps);
				// This must follow ComputePI, because it reads the sub-ratings that call just
				// wrote.
				_handling = computationConfiguration.GetHandlingSubPI(in _subIps);
			}
		}

		public VehicleStatisticsData(Weight mass, Speed maxSpeed, float timeTo100Kph, float timeTo200Kph,
		                             float horsePower, Distance brakingDistanceAt100Kph, float handling, float ip)
		{
			_mass = mass;
			_maxSpeed = maxSpeed;
			_timeTo100Kph = timeTo100Kph;
			_timeTo200Kph = timeTo200Kph;
			_horsePower = horsePower;
			_brakingDistanceAt100Kph = brakingDistanceAt100Kph;
			_handling = handling;
			_ip = ip;
		}

		public override string ToString()
		{
			return $"IP: {_ip}\n Mass: {_mass.ToString(WeightUnit.Kilogram)}\n Max speed: {_maxSpeed.ToString(SpeedUnit.KMH)}\n 0->100: {_timeTo100Kph:0.00}s\n Braking distance: {_brakingDistanceAt100Kph.ToString(DistanceUnit.Meter)}\n Handling : {_handling.ToString()}";
		}

		public override bool Equals(object obj)
		{
			return obj is VehicleStatisticsData data && data._maxSpeed == _maxSpeed && data._mass == _mass &&
			       data._timeTo100Kph == _timeTo100Kph && data._timeTo200Kph == _timeTo200Kph && data._brakingDistanceAt100Kph == _brakingDistanceAt100Kph && data._handling == _handling && data._ip == _ip;
		}

		public override int GetHashCode()
		{
			var hashCode = new System.HashCode();
			hashCode.Add(_mass);
			hashCode.Add(_maxSpeed);
			hashCode.Add(_timeTo100Kph);
			hashCode.Add(_timeTo200Kph);
			hashCode.Add(_horsePower);
			hashCode.Add(_brakingDistanceAt100Kph);
			hashCode.Add(_handling);
			// This adds the list contents, so equal data from different instances hashes alike.
			foreach (float subIp in _subIps)
			{
				hashCode.Add(subIp);
			}
			hashCode.Add(_ip);
			return hashCode.ToHashCode();
		}
	}
}
