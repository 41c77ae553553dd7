using System;
using System.IO;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Common
{
    /// <summary>
    /// 128-bit asset identifier, written as 32 lower-case hex digits (the form of the editor's
    /// asset GUIDs). The default value, all zeros, is the empty GUID.
    /// </summary>
    [Serializable]
    public struct DrasarioGUID : IEquatable<DrasarioGUID>, ISerializable
    {
        [SerializeField] private uint _a;
        [SerializeField] private uint _b;
        [SerializeField] private uint _c;
        [SerializeField] private uint _d;

        public DrasarioGUID( uint a, uint b, uint c, uint d )
        {
            _a = a;
            _b = b;
            _c = c;
            _d = d;
        }

        /// <summary>
        /// Parses the 32 hex digits written by ToString; dashes are skipped. Null, empty or
        /// malformed text gives the empty GUID.
        /// </summary>
        public static DrasarioGUID Create( string guid )
        {
            if ( string.IsNullOrEmpty( guid ) )
                return default;
            string hex = guid.Replace( "-", string.Empty );
            if ( hex.Length != 32 )
                return default;
            uint[] parts = new uint[4];
            for ( int i = 0; i < 4; i++ )
            {
                if ( !uint.TryParse( hex.Substring( i * 8, 8 ), System.Globalization.NumberStyles.HexNumber, null, out parts[i] ) )
                    return default;
            }
            return new DrasarioGUID( parts[0], parts[1], parts[2], parts[3] );
        }

        /// <summary>
        /// Reads the four 32-bit words as four little-endian 32-bit words, most significant first.
        /// </summary>
        public static void ReadBinary( BinaryReader binaryReader, ref DrasarioGUID guid )
        {
            guid._a = binaryReader.ReadUInt32();
            guid._b = binaryReader.ReadUInt32();
            guid._c = binaryReader.ReadUInt32();
            guid._d = binaryReader.ReadUInt32();
        }

        /// <summary>
        /// Stored as its hex string under "guid", the key the libraries that hold GUIDs use.
        /// </summary>
        public void Serialize( ISerializer serializer, byte parentDataVersion = 0 )
        {
            string hexString = ToString();
            serializer.Serialize( ref hexString, "guid" );
            this = Create( hexString );
        }

        public override string ToString()
        {
            return _a.ToString( "x8" ) + _b.ToString( "x8" ) + _c.ToString( "x8" ) + _d.ToString( "x8" );
        }

        public bool Equals( DrasarioGUID other )
        {
            return _a == other._a && _b == other._b && _c == other._c && _d == other._d;
        }

        public override bool Equals( object obj )
        {
            return obj is DrasarioGUID other && Equals( other );
        }

        public override int GetHashCode()
        {
            return HashCode.Combine( _a, _b, _c, _d );
        }

        public static bool operator ==( DrasarioGUID left, DrasarioGUID right ) { return left.Equals( right ); }
        public static bool operator !=( DrasarioGUID left, DrasarioGUID right ) { return !left.Equals( right ); }
    }
}
