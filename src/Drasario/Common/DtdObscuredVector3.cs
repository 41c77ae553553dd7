/*
 * Holds a Vector3 whose three components are stored only as encrypted ints, each passed through
 * DtdObscuredFloat under one int key. The key in use is kept per instance in currentCryptoKey. The
 * static cryptoKey is the default that constructors, conversions and key-0 calls take, and
 * ApplyNewCryptoKey moves an instance onto it. While ObscuredCheatingDetector is running,
 * constructors, setters and SetEncrypted also keep a plain copy in fakeValue. Reads through the
 * properties, indexer, conversions and operators compare the decrypted value with that copy and
 * report cheating through the detector when they differ beyond its vector3Epsilon. Operators
 * decrypt, work on plain Vector3 values, and wrap any vector result in a new instance.
 */
namespace Drasario.Common
{
    using System;
    using CodeStage.AntiCheat.Detectors;
    using Drasario.Serialization;
    using UnityEngine;

    [Serializable]
    public class DtdObscuredVector3
    {
        /// <summary>
        /// Default key shared by all instances: new instances take it, and Encrypt and Decrypt use
        /// it in place of a key of 0.
        /// </summary>
        private static int cryptoKey = 120207;
        /// <summary>
        /// Returned by uninitialised instances and stored as fakeValue when the detector is off.
        /// </summary>
        private static readonly Vector3 zero = Vector3.zero;

        /// <summary>
        /// Serialized along with hiddenValue, so a loaded instance decrypts with the key its data
        /// was encrypted under, even if the static key has changed since.
        /// </summary>
        [DtdSerializeField]
        private int currentCryptoKey;
        [DtdSerializeField]
        private RawEncryptedVector3 hiddenValue;
        /// <summary>
        /// False on an instance that neither a constructor nor SetEncrypted has set up;
        /// InternalDecrypt then resets it to an encrypted zero.
        /// </summary>
        [DtdSerializeField]
        private bool inited;
        /// <summary>
        /// Plain copy of the value, kept only while the detector runs; fakeValueActive says whether
        /// it is current enough to compare against.
        /// </summary>
        [DtdSerializeField]
        private Vector3 fakeValue;
        [DtdSerializeField]
        private bool fakeValueActive;

        /// <summary>
        /// Encrypted form of the vector: each int is one component passed through
        /// DtdObscuredFloat.Encrypt, and all three use the same key.
        /// </summary>
        [Serializable]
        public struct RawEncryptedVector3
        {
            public int x;
            public int y;
            public int z;
        }

        /// <summary>
        /// Reached through the implicit conversion from Vector3. Encrypt(value) passes key 0, which
        /// selects the static cryptoKey, the same key stored in currentCryptoKey just above.
        /// </summary>
        private DtdObscuredVector3(Vector3 value)
        {
            this.currentCryptoKey = cryptoKey;
            this.hiddenValue = Encrypt(value);
            bool isRunning = ObscuredCheatingDetector.IsRunning;
            this.fakeValue = isRunning ? value : zero;
            this.fakeValueActive = isRunning;
            this.inited = true;
        }

        public DtdObscuredVector3(float x, float y, float z)
        {
            this.currentCryptoKey = cryptoKey;
            this.hiddenValue = Encrypt(x, y, z, this.currentCryptoKey);
            // With the detector off no plain copy is kept, and fakeValueActive set to false makes
            // later reads skip the comparison.
            if (ObscuredCheatingDetector.IsRunning)
            {
                this.fakeValue.x = x;
                this.fakeValue.y = y;
                this.fakeValue.z = z;
                this.fakeValueActive = true;
            }
            else
            {
                this.fakeValue = zero;
                this.fakeValueActive = false;
            }
            this.inited = true;
        }

        public float x
        {
            get
            {
                float decrypted = this.InternalDecryptField(this.hiddenValue.x);
                if (ObscuredCheatingDetector.IsRunning && this.fakeValueActive)
                {
                    // Checks only this component against its fake copy; a larger gap means
                    // hiddenValue.x changed without going through a setter, so it is reported.
                    if (Math.Abs(decrypted - this.fakeValue.x) > ObscuredCheatingDetector.Instance.vector3Epsilon)
                    {
                        ObscuredCheatingDetector.Instance.OnCheatingDetected();
                    }
                }
                return decrypted;
            }
            set
            {
                this.hiddenValue.x = this.InternalEncryptField(value);
                if (ObscuredCheatingDetector.IsRunning)
                {
                    // Refreshes all three fake components, decrypting the other two from
                    // hiddenValue, so fakeValue matches the whole stored vector and a later
                    // whole-vector check in InternalDecrypt doesn't report a false mismatch.
                    this.fakeValue.x = value;
                    this.fakeValue.y = this.InternalDecryptField(this.hiddenValue.y);
                    this.fakeValue.z = this.InternalDecryptField(this.hiddenValue.z);
                    this.fakeValueActive = true;
                    return;
                }
                // With the detector off the old fake copy may be stale, so it is marked inactive
                // instead of being compared later.
                this.fakeValueActive = false;
            }
        }

        public float y
        {
            get
            {
                float decrypted = this.InternalDecryptField(this.hiddenValue.y);
                if (ObscuredCheatingDetector.IsRunning && this.fakeValueActive)
                {
                    if (Math.Abs(decrypted - this.fakeValue.y) > ObscuredCheatingDetector.Instance.vector3Epsilon)
                    {
                        ObscuredCheatingDetector.Instance.OnCheatingDetected();
                    }
                }
                return decrypted;
            }
            set
            {
                this.hiddenValue.y = this.InternalEncryptField(value);
                if (ObscuredCheatingDetector.IsRunning)
                {
                    // Same as the x setter: the other two fake components are refreshed from
                    // hiddenValue.
                    this.fakeValue.x = this.InternalDecryptField(this.hiddenValue.x);
                    this.fakeValue.y = value;
                    this.fakeValue.z = this.InternalDecryptField(this.hiddenValue.z);
                    this.fakeValueActive = true;
                    return;
                }
                this.fakeValueActive = false;
            }
        }

        public float z
        {
            get
            {
                float decrypted = this.InternalDecryptField(this.hiddenValue.z);
                if (ObscuredCheatingDetector.IsRunning && this.fakeValueActive)
                {
                    if (Math.Abs(decrypted - this.fakeValue.z) > ObscuredCheatingDetector.Instance.vector3Epsilon)
                    {
                        ObscuredCheatingDetector.Instance.OnCheatingDetected();
                    }
                }
                return decrypted;
            }
            set
            {
                this.hiddenValue.z = this.InternalEncryptField(value);
                if (ObscuredCheatingDetector.IsRunning)
                {
                    // Same as the x setter: the other two fake components are refreshed from
                    // hiddenValue.
                    this.fakeValue.x = this.InternalDecryptField(this.hiddenValue.x);
                    this.fakeValue.y = this.InternalDecryptField(this.hiddenValue.y);
                    this.fakeValue.z = value;
                    this.fakeValueActive = true;
                    return;
                }
                this.fakeValueActive = false;
            }
        }

        /// <summary>
        /// Indices 0, 1 and 2 map to x, y and z and go through the same checked getters and
        /// setters; any other index throws IndexOutOfRangeException.
        /// </summary>
        public float this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0: return this.x;
                    case 1: return this.y;
                    case 2: return this.z;
                    default: throw new IndexOutOfRangeException("Invalid DtdObscuredVector3 index!");
                }
            }
            set
            {
                switch (index)
                {
                    case 0: this.x = value; break;
                    case 1: this.y = value; break;
                    case 2: this.z = value; break;
                    default: throw new IndexOutOfRangeException("Invalid DtdObscuredVector3 index!");
                }
            }
        }

        /// <summary>
        /// Changes only the default key; existing instances keep their own currentCryptoKey until
        /// ApplyNewCryptoKey is called on them.
        /// </summary>
        public static void SetNewCryptoKey(int newKey)
        {
            cryptoKey = newKey;
        }

        /// <summary>
        /// Key 0 here means the static cryptoKey, as in the four-argument overload.
        /// </summary>
        public static RawEncryptedVector3 Encrypt(Vector3 value)
        {
            return Encrypt(value, 0);
        }

        public static RawEncryptedVector3 Encrypt(Vector3 value, int key)
        {
            return Encrypt(value.x, value.y, value.z, key);
        }

        public static RawEncryptedVector3 Encrypt(float x, float y, float z, int key)
        {
            // 0 works as a sentinel, not as a usable key: after SetNewCryptoKey(5), Encrypt(v, 0)
            // encrypts with 5.
            if (key == 0)
                key = cryptoKey;
            return new RawEncryptedVector3
            {
                x = DtdObscuredFloat.Encrypt(x, key),
                y = DtdObscuredFloat.Encrypt(y, key),
                z = DtdObscuredFloat.Encrypt(z, key)
            };
        }

        public static Vector3 Decrypt(RawEncryptedVector3 value)
        {
            return Decrypt(value, 0);
        }

        public static Vector3 Decrypt(RawEncryptedVector3 value, int key)
        {
            // Same sentinel as Encrypt, so data encrypted with key 0 decrypts with key 0 only
            // while the static key stays the same between the two calls.
            if (key == 0)
                key = cryptoKey;
            return new Vector3
            {
                x = DtdObscuredFloat.Decrypt(value.x, key),
                y = DtdObscuredFloat.Decrypt(value.y, key),
                z = DtdObscuredFloat.Decrypt(value.z, key)
            };
        }

        /// <summary>
        /// Re-encrypts under the static key when this instance was encrypted under a different one;
        /// the plain value is unchanged, so fakeValue stays valid.
        /// </summary>
        public void ApplyNewCryptoKey()
        {
            if (this.currentCryptoKey != cryptoKey)
            {
                // InternalDecrypt must still read with the old currentCryptoKey, so
                // currentCryptoKey is updated only after re-encryption.
                this.hiddenValue = Encrypt(this.InternalDecrypt(), cryptoKey);
                this.currentCryptoKey = cryptoKey;
            }
        }

        /// <summary>
        /// Gives this instance a random key of its own; the plain value is read first, under the
        /// old key, and then re-encrypted.
        /// </summary>
        public void RandomizeCryptoKey()
        {
            Vector3 decrypted = this.InternalDecrypt();
            do
            {
                // Loops until the key is non-zero, because Encrypt below would swap a key of 0 for
                // the static cryptoKey and leave hiddenValue under a different key from the one
                // stored in currentCryptoKey.
                this.currentCryptoKey = UnityEngine.Random.Range(int.MinValue, int.MaxValue);
            } while (this.currentCryptoKey == 0);

            this.hiddenValue = Encrypt(decrypted, this.currentCryptoKey);
        }

        /// <summary>
        /// Calls ApplyNewCryptoKey first, so the returned data is under the current static key and
        /// can go to Decrypt(raw). For example, after RandomizeCryptoKey this re-encrypts under the
        /// static key and resets currentCryptoKey to it.
        /// </summary>
        public RawEncryptedVector3 GetEncrypted()
        {
            this.ApplyNewCryptoKey();
            return this.hiddenValue;
        }

        /// <summary>
        /// Stores the data as given and leaves currentCryptoKey alone, so encrypted must already be
        /// under this instance's current key, or later reads decrypt to wrong values. With the
        /// detector on, the decrypted result becomes the new fake copy.
        /// </summary>
        public void SetEncrypted(RawEncryptedVector3 encrypted)
        {
            this.inited = true;
            this.hiddenValue = encrypted;
            if (ObscuredCheatingDetector.IsRunning)
            {
                this.fakeValue = this.InternalDecrypt();
                this.fakeValueActive = true;
                return;
            }
            this.fakeValueActive = false;
        }

        /// <summary>
        /// Decrypts with the same detector check as the implicit conversion to Vector3.
        /// </summary>
        public Vector3 GetDecrypted()
        {
            return this.InternalDecrypt();
        }

        /// <summary>
        /// Whole-vector read path: conversions, operators, Equals, GetHashCode and ToString all go
        /// through here.
        /// </summary>
        private Vector3 InternalDecrypt()
        {
            // An uninitialised instance is given an encrypted zero under the static key and reads
            // as zero from then on.
            if (!this.inited)
            {
                this.currentCryptoKey = cryptoKey;
                this.hiddenValue = Encrypt(zero, cryptoKey);
                this.fakeValue = zero;
                this.fakeValueActive = false;
                this.inited = true;
                return zero;
            }
            Vector3 decrypted;
            decrypted.x = DtdObscuredFloat.Decrypt(this.hiddenValue.x, this.currentCryptoKey);
            decrypted.y = DtdObscuredFloat.Decrypt(this.hiddenValue.y, this.currentCryptoKey);
            decrypted.z = DtdObscuredFloat.Decrypt(this.hiddenValue.z, this.currentCryptoKey);
            // Skipped when the detector is off or the last write left the fake copy inactive, so a
            // stale copy never triggers a report.
            if (ObscuredCheatingDetector.IsRunning && this.fakeValueActive)
            {
                if (!this.CompareVectorsWithTolerance(decrypted, this.fakeValue))
                {
                    ObscuredCheatingDetector.Instance.OnCheatingDetected();
                }
            }
            return decrypted;
        }

        /// <summary>
        /// True only when every component is strictly less than vector3Epsilon away from its
        /// counterpart.
        /// </summary>
        private bool CompareVectorsWithTolerance(Vector3 vector1, Vector3 vector2)
        {
            float epsilon = ObscuredCheatingDetector.Instance.vector3Epsilon;
            return Math.Abs(vector1.x - vector2.x) < epsilon &&
                   Math.Abs(vector1.y - vector2.y) < epsilon &&
                   Math.Abs(vector1.z - vector2.z) < epsilon;
        }

        /// <summary>
        /// Both branches end up using currentCryptoKey, since the static key is chosen only when
        /// the two are equal; so per-component reads use the instance key, as InternalDecrypt does.
        /// </summary>
        private float InternalDecryptField(int encrypted)
        {
            int key = cryptoKey;
            if (this.currentCryptoKey != cryptoKey)
                key = this.currentCryptoKey;
            return DtdObscuredFloat.Decrypt(encrypted, key);
        }

        /// <summary>
        /// Encrypts with the per-instance key, the one InternalDecryptField reads it back with.
        /// </summary>
        private int InternalEncryptField(float encrypted)
        {
            return DtdObscuredFloat.Encrypt(encrypted, this.currentCryptoKey);
        }

        /// <summary>
        /// Builds a new instance under the static key; with the detector running it also records
        /// the fake copy.
        /// </summary>
        public static implicit operator DtdObscuredVector3(Vector3 value)
        {
            return new DtdObscuredVector3(value);
        }

        public static implicit operator Vector3(DtdObscuredVector3 value)
        {
            return value.InternalDecrypt();
        }

        /// <summary>
        /// Arithmetic decrypts the operands and uses Vector3's operators, and the implicit
        /// conversion wraps the result in a new instance under the static key; the operands are not
        /// modified.
        /// </summary>
        public static DtdObscuredVector3 operator +(DtdObscuredVector3 a, DtdObscuredVector3 b)
        {
            return a.InternalDecrypt() + b.InternalDecrypt();
        }

        public static DtdObscuredVector3 operator +(Vector3 a, DtdObscuredVector3 b)
        {
            return a + b.InternalDecrypt();
        }

        public static DtdObscuredVector3 operator +(DtdObscuredVector3 a, Vector3 b)
        {
            return a.InternalDecrypt() + b;
        }

        public static DtdObscuredVector3 operator -(DtdObscuredVector3 a, DtdObscuredVector3 b)
        {
            return a.InternalDecrypt() - b.InternalDecrypt();
        }

        public static DtdObscuredVector3 operator -(Vector3 a, DtdObscuredVector3 b)
        {
            return a - b.InternalDecrypt();
        }

        public static DtdObscuredVector3 operator -(DtdObscuredVector3 a, Vector3 b)
        {
            return a.InternalDecrypt() - b;
        }

        public static DtdObscuredVector3 operator -(DtdObscuredVector3 a)
        {
            return -a.InternalDecrypt();
        }

        public static DtdObscuredVector3 operator *(DtdObscuredVector3 a, float d)
        {
            return a.InternalDecrypt() * d;
        }

        public static DtdObscuredVector3 operator *(float d, DtdObscuredVector3 a)
        {
            return d * a.InternalDecrypt();
        }

        public static DtdObscuredVector3 operator /(DtdObscuredVector3 a, float d)
        {
            return a.InternalDecrypt() / d;
        }

        /// <summary>
        /// Compares decrypted values with Unity's Vector3 ==, which treats very close vectors as
        /// equal; instances under different keys hold different encrypted ints yet can compare
        /// equal.
        /// </summary>
        public static bool operator ==(DtdObscuredVector3 lhs, DtdObscuredVector3 rhs)
        {
            return lhs.InternalDecrypt() == rhs.InternalDecrypt();
        }

        public static bool operator ==(Vector3 lhs, DtdObscuredVector3 rhs)
        {
            return lhs == rhs.InternalDecrypt();
        }

        public static bool operator ==(DtdObscuredVector3 lhs, Vector3 rhs)
        {
            return lhs.InternalDecrypt() == rhs;
        }

        public static bool operator !=(DtdObscuredVector3 lhs, DtdObscuredVector3 rhs)
        {
            return lhs.InternalDecrypt() != rhs.InternalDecrypt();
        }

        public static bool operator !=(Vector3 lhs, DtdObscuredVector3 rhs)
        {
            return lhs != rhs.InternalDecrypt();
        }

        public static bool operator !=(DtdObscuredVector3 lhs, Vector3 rhs)
        {
            return lhs.InternalDecrypt() != rhs;
        }

        public override bool Equals(object other)
        {
            // Another DtdObscuredVector3 compares as operator == does; a boxed Vector3 compares
            // equal when its components are.
            if (other is DtdObscuredVector3 obscured)
            {
                return this == obscured;
            }
            return this.InternalDecrypt().Equals(other);
        }

        /// <summary>
        /// The hash comes from the decrypted vector, so it doesn't depend on which key an instance
        /// uses.
        /// </summary>
        public override int GetHashCode()
        {
            return this.InternalDecrypt().GetHashCode();
        }

        public override string ToString()
        {
            return this.InternalDecrypt().ToString();
        }

        /// <summary>
        /// The format string goes to Vector3.ToString, for example "F2" for two decimals per
        /// component.
        /// </summary>
        public string ToString(string format)
        {
            return this.InternalDecrypt().ToString(format);
        }
    }
}
