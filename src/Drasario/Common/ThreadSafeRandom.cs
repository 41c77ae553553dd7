using System;

namespace Drasario.Common
{
    /// <summary>
    /// An implementation of the <see cref="Random"/> interface that allows the use from multiple
    /// threads.  This class can be used from either a single thread or multiple threads.
    /// This implementation is a simple wrapper around the <see cref="Random"/> itself.  The performance
    /// decrease is minimal for most purposes, however this class should NOT be used when a high
    /// performance number generator is needed.  In general, it is recommended that the thread safe
    /// version be used only when working in the multiple threaded cases.
    /// </summary>
    public sealed class ThreadSafeRandom : Random
    {
        /// <summary>
        /// Every member of Random that is overridden takes the lock; NextSingle goes through
        /// NextDouble and so is locked too.
        /// </summary>
        public ThreadSafeRandom() : base() { }
        public ThreadSafeRandom(int seed) : base( seed ) {}

        /// <summary>
        /// After Destroy, sync is null and any further Next call throws because the lock cannot be
        /// taken on null.
        /// </summary>
        public void Destroy()
        {
            sync = null;
        }
        /// <see cref="M:System.Random.Next()">Random.Next</see>
        public override int Next()
        {
            lock ( sync )
            {
                return base.Next();
            }
        }
        /// <see cref="M:System.Random.Next(System.Int32)">Random.Next(Int32)</see>
        public override int Next( int maxValue )
        {
            lock ( sync )
            {
                return base.Next( maxValue );
            }
        }
        /// <see cref="M:System.Random.Next(System.Int32,System.Int32)">Random.Next(Int32,Int32)</see>
        public override int Next( int minValue, int maxValue )
        {
            lock ( sync )
            {
                return base.Next( minValue, maxValue );
            }
        }
        /// <see cref="M:System.Random.NextBytes(System.Byte[])">Random.NextBytes(Byte[])</see>
        public override void NextBytes( byte[] buffer )
        {
            lock ( sync )
            {
                base.NextBytes( buffer );
            }
        }
        /// <see cref="M:System.Random.NextDouble">Random.NextDouble</see>
        public override double NextDouble()
        {
            lock ( sync )
            {
                return base.NextDouble();
            }
        }

        /// <summary>
        /// The double in [0, 1) is narrowed to float. A value very close to 1 can round to exactly
        /// 1.0f.
        /// </summary>
        public float NextSingle()
        {
            return (float)NextDouble();
        }

        /// <summary>
        /// The private object used to synchronize access from multiple threads.
        /// </summary>
        private Object sync = new Object();
    }
}
