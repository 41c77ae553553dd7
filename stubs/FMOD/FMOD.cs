// Stand-in for the FMOD engine API (FMOD: RESULT, GUID, System, VECTOR, ATTRIBUTES_3D): not FMOD; there is no sound
// device, calls return RESULT.OK and nothing is heard.
using System;

namespace FMOD
{
    public enum RESULT { OK = 0, ERR_INTERNAL = 28, ERR_INVALID_HANDLE = 30, ERR_INVALID_PARAM = 31, ERR_EVENT_NOTFOUND = 74 }

    [Serializable]
    public struct GUID : IEquatable<GUID>
    {
        public int Data1;
        public int Data2;
        public int Data3;
        public int Data4;

        public GUID(Guid guid)
        {
            byte[] b = guid.ToByteArray();
            Data1 = BitConverter.ToInt32(b, 0);
            Data2 = BitConverter.ToInt32(b, 4);
            Data3 = BitConverter.ToInt32(b, 8);
            Data4 = BitConverter.ToInt32(b, 12);
        }

        public bool IsNull => Data1 == 0 && Data2 == 0 && Data3 == 0 && Data4 == 0;

        public bool Equals(GUID other) => Data1 == other.Data1 && Data2 == other.Data2 && Data3 == other.Data3 && Data4 == other.Data4;
        public override bool Equals(object obj) => obj is GUID g && Equals(g);
        public override int GetHashCode() => HashCode.Combine(Data1, Data2, Data3, Data4);
        public static bool operator ==(GUID a, GUID b) => a.Equals(b);
        public static bool operator !=(GUID a, GUID b) => !a.Equals(b);

        public override string ToString()
        {
            var b = new byte[16];
            BitConverter.GetBytes(Data1).CopyTo(b, 0);
            BitConverter.GetBytes(Data2).CopyTo(b, 4);
            BitConverter.GetBytes(Data3).CopyTo(b, 8);
            BitConverter.GetBytes(Data4).CopyTo(b, 12);
            return "{" + new Guid(b).ToString("D") + "}";
        }
    }

    public struct VECTOR
    {
        public float x, y, z;
    }

    public struct ATTRIBUTES_3D
    {
        public VECTOR position;
        public VECTOR velocity;
        public VECTOR forward;
        public VECTOR up;
    }

    /// <summary>The core system: no output device, so mixing can be suspended and resumed without effect.</summary>
    public struct System
    {
        public IntPtr handle;
        public RESULT mixerSuspend() => RESULT.OK;
        public RESULT mixerResume() => RESULT.OK;
    }
}
