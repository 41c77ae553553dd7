// Stand-in for the FMOD engine API (FMOD: RESULT, GUID, System, VECTOR, ATTRIBUTES_3D): not FMOD; there is no sound
// device, calls return RESULT.OK and nothing is heard.
using System;

namespace FMOD
{
    public enum RESULT
    {
        OK, ERR_BADCOMMAND, ERR_CHANNEL_ALLOC, ERR_CHANNEL_STOLEN, ERR_DMA, ERR_DSP_CONNECTION, ERR_DSP_DONTPROCESS,
        ERR_DSP_FORMAT, ERR_DSP_INUSE, ERR_DSP_NOTFOUND, ERR_DSP_RESERVED, ERR_DSP_SILENCE, ERR_DSP_TYPE, ERR_FILE_BAD,
        ERR_FILE_COULDNOTSEEK, ERR_FILE_DISKEJECTED, ERR_FILE_EOF, ERR_FILE_ENDOFDATA, ERR_FILE_NOTFOUND, ERR_FORMAT,
        ERR_HEADER_MISMATCH, ERR_HTTP, ERR_HTTP_ACCESS, ERR_HTTP_PROXY_AUTH, ERR_HTTP_SERVER_ERROR, ERR_HTTP_TIMEOUT,
        ERR_INITIALIZATION, ERR_INITIALIZED, ERR_INTERNAL, ERR_INVALID_FLOAT, ERR_INVALID_HANDLE, ERR_INVALID_PARAM,
        ERR_INVALID_POSITION, ERR_INVALID_SPEAKER, ERR_INVALID_SYNCPOINT, ERR_INVALID_THREAD, ERR_INVALID_VECTOR,
        ERR_MAXAUDIBLE, ERR_MEMORY, ERR_MEMORY_CANTPOINT, ERR_NEEDS3D, ERR_NEEDSHARDWARE, ERR_NET_CONNECT,
        ERR_NET_SOCKET_ERROR, ERR_NET_URL, ERR_NET_WOULD_BLOCK, ERR_NOTREADY, ERR_OUTPUT_ALLOCATED,
        ERR_OUTPUT_CREATEBUFFER, ERR_OUTPUT_DRIVERCALL, ERR_OUTPUT_FORMAT, ERR_OUTPUT_INIT, ERR_OUTPUT_NODRIVERS,
        ERR_PLUGIN, ERR_PLUGIN_MISSING, ERR_PLUGIN_RESOURCE, ERR_PLUGIN_VERSION, ERR_RECORD, ERR_REVERB_CHANNELGROUP,
        ERR_REVERB_INSTANCE, ERR_SUBSOUNDS, ERR_SUBSOUND_ALLOCATED, ERR_SUBSOUND_CANTMOVE, ERR_TAGNOTFOUND,
        ERR_TOOMANYCHANNELS, ERR_TRUNCATED, ERR_UNIMPLEMENTED, ERR_UNINITIALIZED, ERR_UNSUPPORTED, ERR_VERSION,
        ERR_EVENT_ALREADY_LOADED, ERR_EVENT_LIVEUPDATE_BUSY, ERR_EVENT_LIVEUPDATE_MISMATCH, ERR_EVENT_LIVEUPDATE_TIMEOUT,
        ERR_EVENT_NOTFOUND, ERR_STUDIO_UNINITIALIZED, ERR_STUDIO_NOT_LOADED, ERR_INVALID_STRING, ERR_ALREADY_LOCKED,
        ERR_NOT_LOCKED, ERR_RECORD_DISCONNECTED, ERR_TOOMANYSAMPLES,
    }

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

        public static GUID Parse(string s) => new GUID(new Guid(s));
        public bool IsNull => Data1 == 0 && Data2 == 0 && Data3 == 0 && Data4 == 0;

        public Guid ToGuid()
        {
            var b = new byte[16];
            BitConverter.GetBytes(Data1).CopyTo(b, 0);
            BitConverter.GetBytes(Data2).CopyTo(b, 4);
            BitConverter.GetBytes(Data3).CopyTo(b, 8);
            BitConverter.GetBytes(Data4).CopyTo(b, 12);
            return new Guid(b);
        }

        public bool Equals(GUID other) => Data1 == other.Data1 && Data2 == other.Data2 && Data3 == other.Data3 && Data4 == other.Data4;
        public override bool Equals(object obj) => obj is GUID g && Equals(g);
        public override int GetHashCode() => HashCode.Combine(Data1, Data2, Data3, Data4);
        public static bool operator ==(GUID a, GUID b) => a.Equals(b);
        public static bool operator !=(GUID a, GUID b) => !a.Equals(b);
        public override string ToString() => "{" + ToGuid().ToString("D") + "}";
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
        public bool hasHandle() => handle != IntPtr.Zero;
        public bool isValid() => hasHandle();
        public RESULT mixerSuspend() => RESULT.OK;
        public RESULT mixerResume() => RESULT.OK;
        public RESULT update() => RESULT.OK;
        public RESULT getNumDrivers(out int numdrivers) { numdrivers = 0; return RESULT.OK; }
    }
}
