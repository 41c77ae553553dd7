namespace Drasario.Common
{
    using System;
    using CodeStage.AntiCheat.Detectors;
    using Drasario.Serialization;

    /// <summary>
    /// Holds a float as an encrypted int, like DtdObscuredVector3 does for a Vector3. While
    /// ObscuredCheatingDetector runs, it also keeps a plain copy in fakeValue, and every read
    /// compares the decrypted value against that copy to catch edits made directly in memory.
    /// </summary>
    [Serializable]
    public class DtdObscuredFloat
    {
        /// <summary>
        /// This static key encrypts new values and is used whenever 0 is passed as a key.
        /// </summary>
        private static int cryptoKey = 230887;

        [DtdSerializeField]
        private int currentCryptoKey;
        [DtdSerializeField]
        private int hiddenValue;
        [DtdSerializeField]
        private bool inited;
        [DtdSerializeField]
        private float fakeValue;
        [DtdSerializeField]
        private bool fakeValueActive;

        private DtdObscuredFloat(float value)
        {
            this.currentCryptoKey = cryptoKey;
            this.hiddenValue = Encrypt(value, this.currentCryptoKey);
            bool isRunning = ObscuredCheatingDetector.IsRunning;
            this.fakeValue = isRunning ? value : 0f;
            this.fakeValueActive = isRunning;
            this.inited = true;
        }

        /// <summary>
        /// XORs the float's bits with the key; a key of 0 means "use the static key".
        /// </summary>
        public static int Encrypt(float value, int key)
        {
            if (key == 0)
                key = cryptoKey;
            return BitConverter.SingleToInt32Bits(value) ^ key;
        }

        public static float Decrypt(int value, int key)
        {
            if (key == 0)
                key = cryptoKey;
            return BitConverter.Int32BitsToSingle(value ^ key);
        }

        private float InternalDecrypt()
        {
            // An instance that never went through a constructor has inited false: its first read
            // sets it to zero under the static key and skips detection.
            if (!this.inited)
            {
                this.currentCryptoKey = cryptoKey;
                this.hiddenValue = Encrypt(0f, cryptoKey);
                this.fakeValue = 0f;
                this.fakeValueActive = false;
                this.inited = true;
                return 0f;
            }
            float decrypted = Decrypt(this.hiddenValue, this.currentCryptoKey);
            if (ObscuredCheatingDetector.IsRunning && this.fakeValueActive)
            {
                if (Math.Abs(decrypted - this.fakeValue) > ObscuredCheatingDetector.Instance.floatEpsilon)
                {
                    ObscuredCheatingDetector.Instance.OnCheatingDetected();
                }
            }
            return decrypted;
        }

        public static implicit operator DtdObscuredFloat(float value)
        {
            return new DtdObscuredFloat(value);
        }

        /// <summary>
        /// The parameter is a class, so converting null throws NullReferenceException.
        /// </summary>
        public static implicit operator float(DtdObscuredFloat value)
        {
            return value.InternalDecrypt();
        }

        public override string ToString()
        {
            return this.InternalDecrypt().ToString();
        }
    }
}
