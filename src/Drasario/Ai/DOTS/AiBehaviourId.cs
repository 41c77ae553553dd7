using System;
using Unity.Burst;
using Unity.Burst.Intrinsics;

namespace Drasario.Ai.DOTS
{
    /// <summary>
    /// A type wrapping an underlying <see cref="ushort"/> used to identify an AI behaviour.
    /// </summary>
    public readonly struct AiBehaviourId : IEquatable<AiBehaviourId>
    {
        /// <summary>The raw <see cref="ushort"/> ID</summary>
        public readonly ushort value;

        /// <summary>Constructs a new ID from a <see cref="ushort"/>.</summary>
        /// <param name="id">The <see cref="ushort"/> ID to wrap.</param>
        public AiBehaviourId(ushort id) => value = id;
        /// <summary>Constructs a new ID from a <see cref="int"/>.</summary>
        /// <param name="id">The <see cref="int"/> ID to wrap.</param>
        public AiBehaviourId(int id) => value = (ushort)id;

        /// <summary>
        /// ushort.MaxValue is reserved as "no behaviour", so 65535 can't be a real ID. In an
        /// unchecked context, new AiBehaviourId(-1) also equals NULL.
        /// </summary>
        public static readonly AiBehaviourId NULL = new AiBehaviourId(ushort.MaxValue);

        public static bool operator ==(AiBehaviourId x, AiBehaviourId y) => x.value == y.value;
        public static bool operator !=(AiBehaviourId x, AiBehaviourId y) => x.value != y.value;
        public bool Equals(AiBehaviourId other) => value == other.value;
        /// <summary>
        /// The hash depends only on value, so IDs that compare equal always hash equal.
        /// </summary>
        public override int GetHashCode() => -1584136870 + value.GetHashCode();
        public override bool Equals(object obj) => obj is AiBehaviourId other && other == this;
    }
}
