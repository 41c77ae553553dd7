/*
 * Static random helpers. In-place Fisher–Yates shuffles of arrays and lists use Unity's random
 * generator. Alphanumeric strings are drawn with the cryptographic RandomNumberGenerator.
 */
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using System.Collections.Generic;
using System;
using Drasario.Common;

namespace Drasario.Core.Maths
{
    public static class RandomTools
    {
        private static readonly string ALPHANUM_CHARS =
            "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz" +
            "01234567890";

        public static void Shuffle<T>(ref T[] values)
        {
            // The swap partner j may equal i, so any element may stay in place: this
            // yields a uniform shuffle.
            for (int i = 0; i < values.Length - 1; i++)
            {
                // The integer overload of Random.Range excludes its upper bound, so j runs from i
                // to Length-1 inclusive.
                int j = UnityEngine.Random.Range(i, values.Length);
                values.Swap(i, j);
            }
        }

        public static void Shuffle<T>(ref List<T> values)
        {
            // The same scheme as the array version. The loop stops before the last index because
            // that element could only swap with itself.
            for (int i = 0; i < values.Count - 1; i++)
            {
                int j = UnityEngine.Random.Range(i, values.Count);
                values.Swap(i, j);
            }
        }
        public static string NewRandomString(int length)
        {
            StringBuilder randomString = new StringBuilder();

            int MaxKeySize = ALPHANUM_CHARS.Length;
            // A length of zero or less skips the loop and returns an empty string.
            using (RandomNumberGenerator rand = RandomNumberGenerator.Create())
            {
                byte[] buffer = new byte[4];
                for (int i = 0; i < length; i++)
                {
                    rand.GetBytes(buffer);
                    // Each character takes four fresh random bytes, read as an unsigned integer
                    // and reduced modulo the alphabet length to pick an index.
                    int index = (int) (BitConverter.ToUInt32(buffer, 0) % (uint) MaxKeySize);
                    randomString.Append(ALPHANUM_CHARS[index]);
                }
            }
            return randomString.ToString();
        }
    }
}
