/*
 * Holds paired start and end tuning values for a car's mass, inertia, engine, gearbox, axle
 * friction, braking slip and aerodynamics, and exposes each one through a plain property.
 * Serialize writes 35 floats and 2 Vector3 objects in one fixed sequence, and Deserialize reads
 * them back in that same sequence. Loading goes through TryDeserialize, which saves the stream
 * position and tries Deserialize. On any exception it rewinds and tries DeserializeOutdated, and
 * an out flag reports which path worked. Because the private fields also carry SerializeField,
 * Unity stores them in its own serialization as well as this stream format.
 */
using System;
using Drasario.Vehicle;
using UnityEngine;

namespace Drasario.Vehicle
{
    /// <summary>
    /// Holds a start and end value for each tunable area of a car. The few fields without a
    /// start/end pair hold one value only. Serialize and the two Deserialize methods must list the
    /// fields in the same order.
    /// </summary>
    [Serializable]
    public class LevelingDataRange
    {
        /// <summary>
        /// SerializeField lets Unity's serializer store these private fields, and HideInInspector
        /// keeps them out of the default Inspector, so in the editor they are reached only through
        /// code such as the properties below. Each float is 0 until a setter or a read assigns it.
        /// </summary>
        [SerializeField, HideInInspector]
        float _startMass;
        [SerializeField, HideInInspector]
        float _endMass;
        [SerializeField, HideInInspector]
        float _startEngineMaxRpm;
        [SerializeField, HideInInspector]
        float _endEngineMaxRpm;
        /// <summary>
        /// _engineMaxTorque, _engineLowRpmMaxAdditionalTorque and _engineHighRpmMaxAdditionalTorque
        /// are the only unpaired values. The low and high ones each sit directly before the
        /// start/end pair that shares their name, both here and in the stream.
        /// </summary>
        [SerializeField, HideInInspector]
        float _engineMaxTorque;
        [SerializeField, HideInInspector]
        float _engineLowRpmMaxAdditionalTorque;
        [SerializeField, HideInInspector]
        float _startEngineLowRpmMaxAdditionalTorque;
        [SerializeField, HideInInspector]
        float _endEngineLowRpmMaxAdditionalTorque;
        [SerializeField, HideInInspector]
        float _engineHighRpmMaxAdditionalTorque;
        [SerializeField, HideInInspector]
        float _startEngineHighRpmMaxAdditionalTorque;
        [SerializeField, HideInInspector]
        float _endEngineHighRpmMaxAdditionalTorque;
        [SerializeField, HideInInspector]
        float _startGearBoxEfficiency;
        [SerializeField, HideInInspector]
        float _endGearBoxEfficiency;
        [SerializeField, HideInInspector]
        float _startGearBoxShifting;
        [SerializeField, HideInInspector]
        float _endGearBoxShifting;
        [SerializeField, HideInInspector]
        float _startFrontAxleMaxLateralFriction;
        [SerializeField, HideInInspector]
        float _endFrontAxleMaxLateralFriction;
        [SerializeField, HideInInspector]
        float _startFrontAxleMaxLongitudinalFriction;
        [SerializeField, HideInInspector]
        float _endFrontAxleMaxLongitudinalFriction;
        [SerializeField, HideInInspector]
        float _startRearAxleMaxLateralFriction;
        [SerializeField, HideInInspector]
        float _endRearAxleMaxLateralFriction;
        [SerializeField, HideInInspector]
        float _startRearAxleMaxLongitudinalFriction;
        [SerializeField, HideInInspector]
        float _endRearAxleMaxLongitudinalFriction;
        [SerializeField, HideInInspector]
        float _startFrontAxleBrakingSlipRatioAt100Kmph;
        [SerializeField, HideInInspector]
        float _endFrontAxleBrakingSlipRatioAt100Kmph;
        [SerializeField, HideInInspector]
        float _startRearAxleBrakingSlipRatioAt100Kmph;
        [SerializeField, HideInInspector]
        float _endRearAxleBrakingSlipRatioAt100Kmph;
        [SerializeField, HideInInspector]
        float _startAeroDampingInKgAt100Kmph;
        [SerializeField, HideInInspector]
        float _endAeroDampingInKgAt100Kmph;
        [SerializeField, HideInInspector]
        float _startAeroLateralDampingInKgAt100Kmph;
        [SerializeField, HideInInspector]
        float _endAeroLateralDampingInKgAt100Kmph;
        [SerializeField, HideInInspector]
        float _startAeroLoadInKgAt100Kmph;
        [SerializeField, HideInInspector]
        float _endAeroLoadInKgAt100Kmph;
        [SerializeField, HideInInspector]
        float _startAeroGroundLoadInKgAt100Kmph;
        [SerializeField, HideInInspector]
        float _endAeroGroundLoadInKgAt100Kmph;
        /// <summary>
        /// Written and read through WriteObject/ReadObject rather than as floats, so in the stream
        /// these take the object form, not a plain float.
        /// </summary>
        [SerializeField, HideInInspector]
        Vector3 _startInertiaTensorSize = Vector3.zero;
        /// <summary>
        /// Both inertia vectors start at (0, 0, 0), the same as a default Vector3, until a setter
        /// or a successful read changes them.
        /// </summary>
        [SerializeField, HideInInspector]
        Vector3 _endInertiaTensorSize = Vector3.zero;

        /// <summary>
        /// Leaves every float at 0 and both vectors at zero. Values arrive later from the setters
        /// or from TryDeserialize.
        /// </summary>
        public LevelingDataRange() { }

        /// <summary>
        /// The outdated flag and the success result are thrown away here. If both layouts fail, the
        /// fields keep whatever values were read before the failure.
        /// </summary>
        public LevelingDataRange(Drasario.Serialization.SerializationReader reader)
        {
            // Because both results are discarded, a caller of this constructor cannot tell a clean
            // load from an outdated or failed one. Building with the parameterless constructor and
            // then calling TryDeserialize gives both results. Anything thrown before the try in
            // TryDeserialize, such as reading BaseStream.Position, propagates out of this
            // constructor.
            TryDeserialize(reader, out var _);
        }

        /// <summary>
        /// Every property is a plain pass-through with no validation. Negative values, NaN, or a
        /// start larger than its end are stored and serialized exactly as given.
        /// </summary>
        public float StartMass
        {
            get => _startMass;
            set => _startMass = value;
        }

        public float EndMass
        {
            get => _endMass;
            set => _endMass = value;
        }

        /// <summary>
        /// The inertia properties sit right after mass, matching where the two WriteObject calls
        /// fall in Serialize rather than the field declarations. Vector3 is a struct, so the getter
        /// returns a copy: changing a component of it leaves the stored size alone, and assigning
        /// StartInertiaTensorSize.x directly does not compile. Set a whole new vector instead.
        /// </summary>
        public Vector3 StartInertiaTensorSize
        {
            get => _startInertiaTensorSize;
            set => _startInertiaTensorSize = value;
        }

        public Vector3 EndInertiaTensorSize
        {
            get => _endInertiaTensorSize;
            set => _endInertiaTensorSize = value;
        }

        public float StartEngineMaxRpm
        {
            get => _startEngineMaxRpm;
            set => _startEngineMaxRpm = value;
        }

        public float EndEngineMaxRpm
        {
            get => _endEngineMaxRpm;
            set => _endEngineMaxRpm = value;
        }

        /// <summary>
        /// Single value with no start/end pair. Serialize writes it once, between the RPM pair and
        /// the low-RPM additional torque.
        /// </summary>
        public float EngineMaxTorque
        {
          get => _engineMaxTorque;
          set => _engineMaxTorque = value;
        }

        /// <summary>
        /// Separate from the Start/End low-RPM pair that follows. All three are distinct stream
        /// entries, written in the order single, start, end.
        /// </summary>
        public float EngineLowRpmMaxAdditionalTorque
        {
          get => _engineLowRpmMaxAdditionalTorque;
          set => _engineLowRpmMaxAdditionalTorque = value;
        }

        public float StartEngineLowRpmMaxAdditionalTorque
        {
            get => _startEngineLowRpmMaxAdditionalTorque;
            set => _startEngineLowRpmMaxAdditionalTorque = value;
        }

        public float EndEngineLowRpmMaxAdditionalTorque
        {
            get => _endEngineLowRpmMaxAdditionalTorque;
            set => _endEngineLowRpmMaxAdditionalTorque = value;
        }

        /// <summary>
        /// Same pattern as the low-RPM group: the single value comes first in the stream, then
        /// start, then end.
        /// </summary>
        public float EngineHighRpmMaxAdditionalTorque
        {
          get => _engineHighRpmMaxAdditionalTorque;
          set => _engineHighRpmMaxAdditionalTorque = value;
        }

        public float StartEngineHighRpmMaxAdditionalTorque
        {
            get => _startEngineHighRpmMaxAdditionalTorque;
            set => _startEngineHighRpmMaxAdditionalTorque = value;
        }

        public float EndEngineHighRpmMaxAdditionalTorque
        {
            get => _endEngineHighRpmMaxAdditionalTorque;
            set => _endEngineHighRpmMaxAdditionalTorque = value;
        }

        public float StartGearBoxEfficiency
        {
            get => _startGearBoxEfficiency;
            set => _startGearBoxEfficiency = value;
        }

        public float EndGearBoxEfficiency
        {
            get => _endGearBoxEfficiency;
            set => _endGearBoxEfficiency = value;
        }

        public float StartGearBoxShifting
        {
            get => _startGearBoxShifting;
            set => _startGearBoxShifting = value;
        }

        public float EndGearBoxShifting
        {
            get => _endGearBoxShifting;
            set => _endGearBoxShifting = value;
        }

        public float StartFrontAxleMaxLateralFriction
        {
            get => _startFrontAxleMaxLateralFriction;
            set => _startFrontAxleMaxLateralFriction = value;
        }

        public float EndFrontAxleMaxLateralFriction
        {
            get => _endFrontAxleMaxLateralFriction;
            set => _endFrontAxleMaxLateralFriction = value;
        }

        public float StartFrontAxleMaxLongitudinalFriction
        {
            get => _startFrontAxleMaxLongitudinalFriction;
            set => _startFrontAxleMaxLongitudinalFriction = value;
        }

        public float EndFrontAxleMaxLongitudinalFriction
        {
            get => _endFrontAxleMaxLongitudinalFriction;
            set => _endFrontAxleMaxLongitudinalFriction = value;
        }

        public float StartRearAxleMaxLateralFriction
        {
            get => _startRearAxleMaxLateralFriction;
            set => _startRearAxleMaxLateralFriction = value;
        }

        public float EndRearAxleMaxLateralFriction
        {
            get => _endRearAxleMaxLateralFriction;
            set => _endRearAxleMaxLateralFriction = value;
        }

        public float StartRearAxleMaxLongitudinalFriction
        {
            get => _startRearAxleMaxLongitudinalFriction;
            set => _startRearAxleMaxLongitudinalFriction = value;
        }

        public float EndRearAxleMaxLongitudinalFriction
        {
            get => _endRearAxleMaxLongitudinalFriction;
            set => _endRearAxleMaxLongitudinalFriction = value;
        }

        public float StartFrontAxleBrakingSlipRatioAt100Kmph
        {
            get => _startFrontAxleBrakingSlipRatioAt100Kmph;
            set => _startFrontAxleBrakingSlipRatioAt100Kmph = value;
        }

        public float EndFrontAxleBrakingSlipRatioAt100Kmph
        {
            get => _endFrontAxleBrakingSlipRatioAt100Kmph;
            set => _endFrontAxleBrakingSlipRatioAt100Kmph = value;
        }

        public float StartRearAxleBrakingSlipRatioAt100Kmph
        {
            get => _startRearAxleBrakingSlipRatioAt100Kmph;
            set => _startRearAxleBrakingSlipRatioAt100Kmph = value;
        }

        public float EndRearAxleBrakingSlipRatioAt100Kmph
        {
            get => _endRearAxleBrakingSlipRatioAt100Kmph;
            set => _endRearAxleBrakingSlipRatioAt100Kmph = value;
        }

        public float StartAeroDampingInKgAt100Kmph
        {
            get => _startAeroDampingInKgAt100Kmph;
            set => _startAeroDampingInKgAt100Kmph = value;
        }

        public float EndAeroDampingInKgAt100Kmph
        {
            get => _endAeroDampingInKgAt100Kmph;
            set => _endAeroDampingInKgAt100Kmph = value;
        }

        public float StartAeroLateralDampingInKgAt100Kmph
        {
            get => _startAeroLateralDampingInKgAt100Kmph;
            set => _startAeroLateralDampingInKgAt100Kmph = value;
        }

        public float EndAeroLateralDampingInKgAt100Kmph
        {
            get => _endAeroLateralDampingInKgAt100Kmph;
            set => _endAeroLateralDampingInKgAt100Kmph = value;
        }

        public float StartAeroLoadInKgAt100Kmph
        {
            get => _startAeroLoadInKgAt100Kmph;
            set => _startAeroLoadInKgAt100Kmph = value;
        }

        public float EndAeroLoadInKgAt100Kmph
        {
            get => _endAeroLoadInKgAt100Kmph;
            set => _endAeroLoadInKgAt100Kmph = value;
        }

        public float StartAeroGroundLoadInKgAt100Kmph
        {
            get => _startAeroGroundLoadInKgAt100Kmph;
            set => _startAeroGroundLoadInKgAt100Kmph = value;
        }
        
        public float EndAeroGroundLoadInKgAt100Kmph
        {
            get => _endAeroGroundLoadInKgAt100Kmph;
            set => _endAeroGroundLoadInKgAt100Kmph = value;
        }

        public void Destroy() { }

        /// <summary>
        /// The field order here is the stream format. Deserialize and DeserializeOutdated read in
        /// this exact order, so any added, removed or moved field must be changed in all three
        /// methods together, or older data will no longer load.
        /// </summary>
        public void Serialize(Drasario.Serialization.SerializationWriter writer)
        {
            // Mass comes first, then the two inertia vectors, and only then the engine values.
            // This order differs from the field declarations above.
            writer.Write(_startMass);
            // Each pair is written start then end. Both are plain floats, so swapping a Start and
            // End write here without doing the same in both readers would load every such pair
            // reversed, and no exception would signal it.
            writer.Write(_endMass);
            // Whatever WriteObject stores for a vector must come back from ReadObject as a boxed
            // Vector3, or the casts in both readers throw.
            writer.WriteObject(_startInertiaTensorSize);
            writer.WriteObject(_endInertiaTensorSize);
            // From here to the end every entry is a single float, 33 in all, in the same order as
            // the property list above.
            writer.Write(_startEngineMaxRpm);
            writer.Write(_endEngineMaxRpm);
            writer.Write(_engineMaxTorque);
            writer.Write(_engineLowRpmMaxAdditionalTorque);
            writer.Write(_startEngineLowRpmMaxAdditionalTorque);
            writer.Write(_endEngineLowRpmMaxAdditionalTorque);
            writer.Write(_engineHighRpmMaxAdditionalTorque);
            writer.Write(_startEngineHighRpmMaxAdditionalTorque);
            writer.Write(_endEngineHighRpmMaxAdditionalTorque);
            writer.Write(_startGearBoxEfficiency);
            writer.Write(_endGearBoxEfficiency);
            writer.Write(_startGearBoxShifting);
            writer.Write(_endGearBoxShifting);
            writer.Write(_startFrontAxleMaxLateralFriction);
            writer.Write(_endFrontAxleMaxLateralFriction);
            writer.Write(_startFrontAxleMaxLongitudinalFriction);
            writer.Write(_endFrontAxleMaxLongitudinalFriction);
            writer.Write(_startRearAxleMaxLateralFriction);
            writer.Write(_endRearAxleMaxLateralFriction);
            writer.Write(_startRearAxleMaxLongitudinalFriction);
            writer.Write(_endRearAxleMaxLongitudinalFriction);
            writer.Write(_startFrontAxleBrakingSlipRatioAt100Kmph);
            writer.Write(_endFrontAxleBrakingSlipRatioAt100Kmph);
            writer.Write(_startRearAxleBrakingSlipRatioAt100Kmph);
            writer.Write(_endRearAxleBrakingSlipRatioAt100Kmph);
            writer.Write(_startAeroDampingInKgAt100Kmph);
            writer.Write(_endAeroDampingInKgAt100Kmph);
            writer.Write(_startAeroLateralDampingInKgAt100Kmph);
            writer.Write(_endAeroLateralDampingInKgAt100Kmph);
            writer.Write(_startAeroLoadInKgAt100Kmph);
            writer.Write(_endAeroLoadInKgAt100Kmph);
            writer.Write(_startAeroGroundLoadInKgAt100Kmph);
            // Last entry of the block. No end marker is written, so the next data in the stream
            // starts right after this float, and readers must consume exactly these 37 entries.
            writer.Write(_endAeroGroundLoadInKgAt100Kmph);
        }

        /// <summary>
        /// Returns true when either layout loads, and false only when both throw. isContentOutdated
        /// is true whenever the current layout failed, even if the fallback then works, so callers
        /// can re-save the data in the current form.
        /// </summary>
        public bool TryDeserialize(Drasario.Serialization.SerializationReader reader, out bool isContentOutdated)
        {
            // Saved before any read so both attempts can start from the same place. Reading
            // Position needs a seekable stream, and this line is outside the try, so anything it
            // throws reaches the caller instead of producing false.
            long position = reader.BaseStream.Position;
            try
            {
                // Fields are assigned one by one, so a throw part-way leaves the earlier fields
                // overwritten and the later ones unchanged before the fallback runs.
                Deserialize(reader);
                // Reached only when every read in Deserialize finished, so the data is in the
                // current layout.
                isContentOutdated = false;
            }
            catch (Exception ex)
            {
                // The first failure is logged as a warning and not rethrown, because the fallback
                // below may still succeed.
                Debug.LogWarning($"TryDeserialize exception: {ex}");

                // Set before the fallback runs so the out parameter is assigned on every path,
                // including the return false below, as C# requires. For example, if Deserialize
                // fails and DeserializeOutdated succeeds, the result is true with
                // isContentOutdated true. If both fail, the result is false and isContentOutdated
                // is still true.
                isContentOutdated = true;
                try
                {
                    // Reads again from where the failed read started.
                    reader.BaseStream.Position = position;
                    // Reassigns the fields starting from the first one again, so values left by
                    // the failed attempt are replaced as far as this read gets.
                    DeserializeOutdated(reader);
                }
                catch
                {
                    // The second exception is swallowed without logging. Only the first failure
                    // shows up in the log.
                    return false;
                }
            }

            // Also the result when only the fallback worked. Callers must check isContentOutdated
            // to tell the two successes apart.
            return true;
        }

        void Deserialize(Drasario.Serialization.SerializationReader reader)
        {
            // Reads in exactly the order Serialize wrote: two floats, two objects, then 33 floats.
            // Any read that throws stops this method at that field, and the rest stay as they were
            // for this pass.
            _startMass = reader.ReadSingle();
            _endMass = reader.ReadSingle();
            // The unboxing cast throws if the stored object is not a Vector3, and that throw is
            // what sends TryDeserialize to the fallback.
            _startInertiaTensorSize = (Vector3)reader.ReadObject();
            _endInertiaTensorSize = (Vector3)reader.ReadObject();
            // A misaligned stream does not always throw here, because bytes read from the wrong
            // offset still yield some float. A layout mismatch may surface only at the Vector3
            // casts above or at a later read that throws.
            _startEngineMaxRpm = reader.ReadSingle();
            _endEngineMaxRpm = reader.ReadSingle();
            _engineMaxTorque = reader.ReadSingle();
            _engineLowRpmMaxAdditionalTorque = reader.ReadSingle();
            _startEngineLowRpmMaxAdditionalTorque = reader.ReadSingle();
            _endEngineLowRpmMaxAdditionalTorque = reader.ReadSingle();
            _engineHighRpmMaxAdditionalTorque = reader.ReadSingle();
            _startEngineHighRpmMaxAdditionalTorque = reader.ReadSingle();
            _endEngineHighRpmMaxAdditionalTorque = reader.ReadSingle();
            _startGearBoxEfficiency = reader.ReadSingle();
            _endGearBoxEfficiency = reader.ReadSingle();
            _startGearBoxShifting = reader.ReadSingle();
            _endGearBoxShifting = reader.ReadSingle();
            _startFrontAxleMaxLateralFriction = reader.ReadSingle();
            _endFrontAxleMaxLateralFriction = reader.ReadSingle();
            _startFrontAxleMaxLongitudinalFriction = reader.ReadSingle();
            _endFrontAxleMaxLongitudinalFriction = reader.ReadSingle();
            _startRearAxleMaxLateralFriction = reader.ReadSingle();
            _endRearAxleMaxLateralFriction = reader.ReadSingle();
            _startRearAxleMaxLongitudinalFriction = reader.ReadSingle();
            _endRearAxleMaxLongitudinalFriction = reader.ReadSingle();
            _startFrontAxleBrakingSlipRatioAt100Kmph = reader.ReadSingle();
            _endFrontAxleBrakingSlipRatioAt100Kmph = reader.ReadSingle();
            _startRearAxleBrakingSlipRatioAt100Kmph = reader.ReadSingle();
            _endRearAxleBrakingSlipRatioAt100Kmph = reader.ReadSingle();
            _startAeroDampingInKgAt100Kmph = reader.ReadSingle();
            _endAeroDampingInKgAt100Kmph = reader.ReadSingle();
            _startAeroLateralDampingInKgAt100Kmph = reader.ReadSingle();
            _endAeroLateralDampingInKgAt100Kmph = reader.ReadSingle();
            _startAeroLoadInKgAt100Kmph = reader.ReadSingle();
            _endAeroLoadInKgAt100Kmph = reader.ReadSingle();
            _startAeroGroundLoadInKgAt100Kmph = reader.ReadSingle();
            // After this read the stream sits just past this block, where the caller's next read
            // begins. On success TryDeserialize leaves it there.
            _endAeroGroundLoadInKgAt100Kmph = reader.ReadSingle();
        }

        /// <summary>
        /// Fallback layout tried by TryDeserialize when the current one throws. It is kept as a
        /// separate method so the older layout can differ from Serialize without touching
        /// Deserialize.
        /// </summary>
        void DeserializeOutdated(Drasario.Serialization.SerializationReader reader)
        {
            // Begins at the position TryDeserialize restored, so its first read covers the same
            // stream entry that Deserialize read first.
            _startMass = reader.ReadSingle();
            _endMass = reader.ReadSingle();
            // As in Deserialize, a stored object that is not a Vector3 makes this cast throw. Here
            // that ends loading, and TryDeserialize returns false.
            _startInertiaTensorSize = (Vector3)reader.ReadObject();
            _endInertiaTensorSize = (Vector3)reader.ReadObject();
            _startEngineMaxRpm = reader.ReadSingle();
            _endEngineMaxRpm = reader.ReadSingle();
            _engineMaxTorque = reader.ReadSingle();
            _engineLowRpmMaxAdditionalTorque = reader.ReadSingle();
            _startEngineLowRpmMaxAdditionalTorque = reader.ReadSingle();
            _endEngineLowRpmMaxAdditionalTorque = reader.ReadSingle();
            _engineHighRpmMaxAdditionalTorque = reader.ReadSingle();
            _startEngineHighRpmMaxAdditionalTorque = reader.ReadSingle();
            _endEngineHighRpmMaxAdditionalTorque = reader.ReadSingle();
            _startGearBoxEfficiency = reader.ReadSingle();
            _endGearBoxEfficiency = reader.ReadSingle();
            _startGearBoxShifting = reader.ReadSingle();
            _endGearBoxShifting = reader.ReadSingle();
            _startFrontAxleMaxLateralFriction = reader.ReadSingle();
            _endFrontAxleMaxLateralFriction = reader.ReadSingle();
            _startFrontAxleMaxLongitudinalFriction = reader.ReadSingle();
            _endFrontAxleMaxLongitudinalFriction = reader.ReadSingle();
            _startRearAxleMaxLateralFriction = reader.ReadSingle();
            _endRearAxleMaxLateralFriction = reader.ReadSingle();
            _startRearAxleMaxLongitudinalFriction = reader.ReadSingle();
            _endRearAxleMaxLongitudinalFriction = reader.ReadSingle();
            _startFrontAxleBrakingSlipRatioAt100Kmph = reader.ReadSingle();
            _endFrontAxleBrakingSlipRatioAt100Kmph = reader.ReadSingle();
            _startRearAxleBrakingSlipRatioAt100Kmph = reader.ReadSingle();
            _endRearAxleBrakingSlipRatioAt100Kmph = reader.ReadSingle();
            _startAeroDampingInKgAt100Kmph = reader.ReadSingle();
            _endAeroDampingInKgAt100Kmph = reader.ReadSingle();
            _startAeroLateralDampingInKgAt100Kmph = reader.ReadSingle();
            _endAeroLateralDampingInKgAt100Kmph = reader.ReadSingle();
            _startAeroLoadInKgAt100Kmph = reader.ReadSingle();
            _endAeroLoadInKgAt100Kmph = reader.ReadSingle();
            _startAeroGroundLoadInKgAt100Kmph = reader.ReadSingle();
            // On success the stream is left just after this value, where following data begins. On
            // a throw the position is wherever the failing read stopped, since TryDeserialize does
            // not rewind a second time.
            _endAeroGroundLoadInKgAt100Kmph = reader.ReadSingle();
        }
    }
}
