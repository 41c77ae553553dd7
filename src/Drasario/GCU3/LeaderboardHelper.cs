/*
 * Static leaderboard helpers for three jobs: packing vehicle context into one 64-bit value and
 * unpacking it, resolving a leaderboard identifier through the GCU3LeaderboardsDatabase held by
 * DatabaseManager, and deriving a numeric leaderboard id from that identifier. The id is taken
 * from MD5 hashes of the identifier, retried with a suffixed input when no 32-bit word of a hash
 * qualifies. A word qualifies only if its eight-digit lowercase hex text does not look like a
 * plain or exponent-style number. The same identifier always yields the same id.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

using Drasario.Common;
using Drasario.Core;

using UnityEngine;

namespace Drasario.GCU3
{
    public static class LeaderboardHelper
    {
        /// <summary>
        /// Layout is model id in bits 0-31, performance value in bits 32-47 and career flag in bit
        /// 63, with bits 48-62 left zero. Example: model 5, value 700, career true gives
        /// 0x800002BC00000005.
        /// </summary>
        public static ulong PackBasicContext(uint vehicleModelId, ushort vehicleIpValue, bool isVehicleFromCareer)
        {
            ulong packed = 0UL;
            packed |= vehicleModelId; // 32 bits : 0-31
            packed |= (ulong)vehicleIpValue << 32; // 16 bits : 32-47
            packed |= ((isVehicleFromCareer ? 1ul : 0ul) << 63);

            Debug.Log($"LEADERBOARD - PACK = value [{packed}] - model [{vehicleModelId}] - vehicleIpValue [{vehicleIpValue}] - isVehicleFromCareer [{isVehicleFromCareer}]");
            return packed;
        }

        public static void UnpackBasicContext(ulong packed, out uint vehicleModelId, out ushort vehicleIpValue, out bool isVehicleFromCareer)
        {
            // The masks and shifts mirror PackBasicContext, so any bits set in 48-62 are ignored
            // when unpacking.
            vehicleModelId = (uint)(packed & 0xFFFFFFFFul);
            vehicleIpValue = (ushort)((packed >> 32) & 0xFFFFul);
            isVehicleFromCareer = ((packed >> 63) & 1UL) == 1UL;
            
            Debug.Log($"LEADERBOARD - UNPACK = value [{packed}] - model [{vehicleModelId}] - vehicleIpValue [{vehicleIpValue}] - isVehicleFromCareer [{isVehicleFromCareer}]");
        }
        
        /// <summary>
        /// Returns false without logging when the database asset is missing, unlike the category
        /// overload below, which logs an error first.
        /// </summary>
        public static bool TryGetLeaderboardIdentifier(UniqueId raceDescriptionId, int vehicleIP, out string identifier)
        {
            var instance = Core.FileSystem.DatabaseManager.Instance;
            var leaderboardDatabase = instance.GetScriptableObject<GCU3LeaderboardsDatabase>();
            if (leaderboardDatabase == null)
            {
                identifier = string.Empty;
                return false;
            }

            return leaderboardDatabase.TryToGetLeaderboardIdentifier(raceDescriptionId, vehicleIP, out identifier);
        }

        public static bool TryGetLeaderboardIdentifier(UniqueId raceDescriptionId, UniqueId vehicleCategory, out string identifier)
        {
            var instance = Core.FileSystem.DatabaseManager.Instance;
            var leaderboardDatabase = instance.GetScriptableObject<GCU3LeaderboardsDatabase>();
            if (leaderboardDatabase == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.Leaderboards>($"ERROR : There is no [GCU3LeaderboardsDatabase] in the DatabaseManager !");
                identifier = string.Empty;
                return false;
            }

            return leaderboardDatabase.TryToGetLeaderboardIdentifier(raceDescriptionId, vehicleCategory, out identifier);
        }
        
        public static uint GenerateLeaderboardId(string identifier)
        {
            // Null or empty input throws instead of returning false, so callers must resolve a
            // non-empty identifier first.
            if (string.IsNullOrEmpty(identifier)) throw new ArgumentException("Identifier must not be null or empty.", nameof(identifier));

            // Up to eight hashes are tried: attempt 0 on the identifier itself, later attempts on
            // a suffixed variant. Each 16-byte hash gives four candidate words at offsets 0, 4, 8
            // and 12, so at most 32 candidates are checked, in order.
            for (int attempt = 0; attempt < 8; attempt++)
            {
                byte[] md5 = ComputeMd5(identifier, attempt);

                for (int i = 0; i <= 16 - 4; i += 4)
                {
                    uint candidate = ReadUInt32LittleEndian(md5, i);
                    if (!IsNumericLookingHex(candidate))
                        return candidate;
                }
            }

            // if we absolutely cannot find somrhing go further and break out logically. 
            return ReadUInt32LittleEndian(ComputeMd5(identifier, 0), 0);
        }
        
        public static string GenerateLeaderboardIdHex(string identifier)
        {
            uint id = GenerateLeaderboardId(identifier);
            // Formats the same id as eight lowercase hex digits with leading zeros; for example,
            // 0x00ab12cd becomes "00ab12cd".
            return id.ToString("x8", CultureInfo.InvariantCulture);
        }

        private static byte[] ComputeMd5(string identifier, int attempt)
        {
            using (MD5 md5 = MD5.Create())
            {
                // Attempt 0 hashes the bare identifier, so the first candidates come from a plain
                // MD5 of its UTF-8 bytes.
                string input = attempt == 0 ? identifier : $"{identifier}#npln#{attempt}";
                return md5.ComputeHash(Encoding.UTF8.GetBytes(input));
            }
        }

        private static uint ReadUInt32LittleEndian(byte[] buffer, int offset)
        {
            // Assembles the four bytes low byte first: bytes 01 02 03 04 give 0x04030201,
            // regardless of the machine's byte order.
            return (uint)(
                buffer[offset +0] | 
                (buffer[offset + 1] << 8) | 
                (buffer[offset + 2] << 16) | 
                (buffer[offset + 3] << 24));
        }

        /// <summary>
        /// Returns true for all-digit text such as "01234567", and for text with a single 'e'
        /// strictly inside and digits elsewhere, such as "12e45678". Text like "e1234567",
        /// "1234567e", two e's or any other letter gives false.
        /// </summary>
        private static bool IsNumericLookingHex(uint value)
        {
            // Format the number as lowercase hex with fixed width 8
            string hex = value.ToString("x8", CultureInfo.InvariantCulture);

            bool hasNonDigit = false;
            bool hasE = false;
            int eIndex = -1;

            // Check each character
            for (int i = 0; i < hex.Length; i++)
            {
                char c = hex[i];

                // Digit? keep going.
                if (c >= '0' && c <= '9')
                    continue;

                // Non-digit → mark that we have at least hex letters
                hasNonDigit = true;

                // Special handling for 'e'
                if (c == 'e')
                {
                    // Only allow a single 'e'
                    if (hasE)
                        return false;

                    hasE = true;
                    eIndex = i;
                }
                else
                {
                    // Here, we found some other letter besides 'e'
                    return false;
                }
            }

            // If there were NO hex letters, it's fully numeric-looking:
            if (!hasNonDigit)
                return true;
            
            // If there is an 'e' and it's not the first position
            if (hasE && eIndex > 0 && eIndex < hex.Length - 1)
                return true;

            return false;
        }
    }
}
