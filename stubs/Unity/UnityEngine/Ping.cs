// Stand-in for the Unity engine (UnityEngine.Ping): not the engine; an ICMP echo to the given address,
// handed on to System.Net.NetworkInformation.Ping. isDone turns true when the answer (or its failure)
// is in; time is the round trip in milliseconds, or -1 when no answer came.
using System.Threading.Tasks;

namespace UnityEngine
{
    public sealed class Ping
    {
        private volatile bool _isDone;
        private int _time = -1;

        public Ping(string address)
        {
            ip = address;
            Task.Run(async () =>
            {
                try
                {
                    using (var sender = new System.Net.NetworkInformation.Ping())
                    {
                        var reply = await sender.SendPingAsync(address, 5000).ConfigureAwait(false);
                        if (reply.Status == System.Net.NetworkInformation.IPStatus.Success)
                        {
                            _time = (int)reply.RoundtripTime;
                        }
                    }
                }
                catch (System.Exception)
                {
                    _time = -1;
                }
                _isDone = true;
            });
        }

        public bool isDone => _isDone;

        public int time => _isDone ? _time : -1;

        public string ip { get; }

        public void DestroyPing()
        {
        }
    }
}
