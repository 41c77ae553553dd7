/*
 * Round-trip tests for the serializers: each builds an object, writes it and reads it back with
 * the matching reader, then compares fields. DtdSerializer and UnityDtdSerializer take whole
 * objects by reflection. The ISerializable classes here instead drive JsonEncoder/FastJsonDecoder
 * and BinaryEncoder/BinaryDecoder through their own Serialize method, which both writing and
 * reading call. Version-gated reads, nullable nested objects and reuse of a decoder after a
 * failure each get their own test.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Dtd;
using Drasario.Serialization;
using Xunit;

namespace Drasario.Tests.Dtd
{
    public class DtdSerializerRoundTripTests
    {
        public enum Kind { None, Road, Track }

        /// <summary>
        /// Public fields are expected to survive a round trip. Of the private fields, only the one
        /// marked DtdSerializeField is, and the first test checks both through their properties.
        /// </summary>
        public class Sample
        {
            public int Count;
            public string Name;
            public Kind Kind;
            public List<int> Values = new List<int>();
            public Sample Child;
            [DtdSerializeField] private float _ratio;
            private float _notSerialized;

            public float Ratio { get => _ratio; set => _ratio = value; }
            public float NotSerialized { get => _notSerialized; set => _notSerialized = value; }
        }

        [Fact]
        public void ObjectWrittenToBytesReadsBackWithItsFields()
        {
            // NotSerialized is set to 9, so reading back 0 shows that the unmarked private field
            // was skipped and not copied.
            var sample = new Sample { Count = 7, Name = "lap", Kind = Kind.Track, Ratio = 0.25f, NotSerialized = 9f };
            sample.Values.AddRange(new[] { 3, 1, 4 });
            // The child's own Child stays null, so the round trip must also carry a null
            // reference, which the last assertion checks.
            sample.Child = new Sample { Count = 2, Name = "child" };

            byte[] bytes = new DtdSerializer().Serialize(sample);
            Sample back = new DtdSerializer().Deserialize<Sample>(bytes);

            Assert.Equal(7, back.Count);
            Assert.Equal("lap", back.Name);
            Assert.Equal(Kind.Track, back.Kind);
            Assert.Equal(new[] { 3, 1, 4 }, back.Values);
            Assert.Equal(0.25f, back.Ratio);
            Assert.Equal(0f, back.NotSerialized);
            Assert.Equal(2, back.Child.Count);
            Assert.Equal("child", back.Child.Name);
            Assert.Null(back.Child.Child);
        }

        public class ByteSample
        {
            public List<byte> Data = new List<byte>();
        }

        [Fact]
        public void UnityDtdSerializerWritesWithoutAnAssignedObjectList()
        {
            var written = new ByteSample();
            written.Data.AddRange(new byte[] { 3, 1 });
            byte[] bytes = new UnityDtdSerializer().Serialize(written);

            Assert.Equal(new byte[] { 3, 1 }, new UnityDtdSerializer().Deserialize<ByteSample>(bytes).Data);
        }

        [Fact]
        public void UnityDtdSerializerReadsBytesIntoAListThatHeldMore()
        {
            var written = new ByteSample();
            written.Data.AddRange(new byte[] { 3, 1 });
            // Writing here uses an empty UnityObjects list, unlike the test above. Reading goes
            // into an existing object through the ref overload.
            byte[] bytes = new UnityDtdSerializer { UnityObjects = new List<UnityEngine.Object>() }.Serialize(written);

            var read = new ByteSample();
            // There are five old bytes against two written, so reading must replace the list's
            // content rather than overwrite its first two entries and keep the other three.
            read.Data.AddRange(new byte[] { 9, 9, 9, 9, 9 });
            new UnityDtdSerializer().Deserialize(bytes, ref read);

            Assert.Equal(new byte[] { 3, 1 }, read.Data);
        }

        private class Bytes : ISerializable
        {
            public byte[] Data = new byte[3];

            public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
            {
                // The span covers Data itself, so on reading the decoder can only fill the
                // existing array in place. That is why a fresh Bytes already holds three bytes.
                Span<byte> span = Data;
                serializer.Serialize(ref span, "data");
            }
        }

        [Fact]
        public void BytesWrittenFromASpanReadBackIntoASpanInOrder()
        {
            var written = new Bytes { Data = new byte[] { 3, 1, 4 } };
            Assert.True(JsonEncoder.SerializeAll(ref written, "bytes", out string json));

            var read = new Bytes();
            Assert.True(FastJsonDecoder.SerializeAll(new FastJsonDecoder(), json, ref read, "bytes"));

            Assert.Equal(new byte[] { 3, 1, 4 }, read.Data);
        }

        private class Holder : ISerializable
        {
            public Holder Child;
            public int Count;

            public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
            {
                serializer.Serialize(ref Count, "count");
                SerializationHelpers.SerializeNullableObject(serializer, ref Child, "child");
            }
        }

        [Fact]
        public void ANullableObjectWrittenInBinaryIsReadBackIntoItsHolder()
        {
            var written = new Holder { Count = 1, Child = new Holder { Count = 7 } };
            Assert.True(BinaryEncoder.SerializeAll(64, ref written, "holder", out byte[] bytes));

            // A fresh Holder has a null Child, so reading Child.Count back as 7 shows that the
            // nullable helper creates the child object on reading.
            var read = new Holder();
            Assert.True(BinaryDecoder.SerializeAll(bytes, ref read, "holder"));

            Assert.Equal(7, read.Child.Count);
            Assert.Null(read.Child.Child);
        }

        private class Step : ISerializable
        {
            public float Time;

            public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
            {
                // As a ghost's time step: data older than version 1 has no time; writing always has it.
                if (parentDataVersion >= 1 || serializer.IsWriting())
                    serializer.Serialize(ref Time, "time");
            }
        }

        private class StepHolder : ISerializable
        {
            public Step Step;

            public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
            {
                // The parent's version is passed on to the helper so that Step's check sees
                // version 1 when reading, matching the writer, which always writes the time.
                SerializationHelpers.SerializeNullableObject(serializer, ref Step, "step", parentDataVersion);
            }
        }

        [Fact]
        public void ANullableObjectIsReadAtItsParentsDataVersion()
        {
            var written = new StepHolder { Step = new Step { Time = 2.5f } };
            Assert.True(BinaryEncoder.SerializeAll(64, ref written, "holder", out byte[] bytes, 1));

            var read = new StepHolder();
            Assert.True(BinaryDecoder.SerializeAll(bytes, ref read, "holder", 1));

            Assert.Equal(2.5f, read.Step.Time);
        }

        [Fact]
        public void AFastJsonDecoderThatFailedOnMalformedDataReadsTheNextDocument()
        {
            var written = new Bytes { Data = new byte[] { 3, 1, 4 } };
            JsonEncoder.SerializeAll(ref written, "bytes", out string json);
            var decoder = new FastJsonDecoder();

            Assert.ThrowsAny<Exception>(() =>
            {
                var bad = new Bytes();
                // Turning the JSON brackets into braces makes the document malformed for the byte
                // span, so this decode throws partway through on the shared decoder.
                FastJsonDecoder.SerializeAll(decoder, json.Replace("[", "{").Replace("]", "}"), ref bad, "bytes");
            });
            var read = new Bytes();
            // The same decoder then reads the well-formed JSON, which works only if the failure
            // left no leftover state in it.
            Assert.True(FastJsonDecoder.SerializeAll(decoder, json, ref read, "bytes"));
            Assert.Equal(new byte[] { 3, 1, 4 }, read.Data);
        }
    }
}
