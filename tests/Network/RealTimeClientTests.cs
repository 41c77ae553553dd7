/*
 * Plays the server side of the real-time protocol over a loopback UDP socket to check the client's
 * handshake and message delivery. The test reads the client's connection datagram and answers it
 * with a ping, which should raise Connected and draw a pong carrying the same time. It then sends
 * an application message and checks MessageReceived. The client's events are bridged to the test
 * thread through a ManualResetEventSlim and a TaskCompletionSource, each waited on for at most 5
 * seconds.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Drasario.Libraries.RealTimeNetwork;
using Xunit;

namespace Drasario.Tests.Network
{
    public class RealTimeClientTests
    {
        private static UdpReceiveResult ReceiveOfType(UdpClient server, byte messageType)
        {
            while (true)
            {
                Task<UdpReceiveResult> receive = server.ReceiveAsync();
                Assert.True(receive.Wait(TimeSpan.FromSeconds(5)), "no datagram from the client");
                // The top bit of the first byte is a flag and is masked off, so 129 & 127 gives
                // type 1. Datagrams of other types are skipped.
                if ((receive.Result.Buffer[0] & 127) == messageType)
                {
                    return receive.Result;
                }
            }
        }

        [Fact]
        public void ClientConnectsToALocalServerAnswersItsPingAndDeliversItsMessages()
        {
            // Binding to port 0 lets the system choose the port, which is then read back for the
            // client.
            using var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            int port = ((IPEndPoint)server.Client.LocalEndPoint).Port;
            var client = new RealTimeClient(RealTimeClientConfiguration.DefaultConfiguration());
            var connected = new ManualResetEventSlim();
            var received = new TaskCompletionSource<(byte, byte[])>();
            client.Connected += () => connected.Set();
            // A copy of the content is kept, so the later assertion does not depend on the array
            // the client passed staying unchanged.
            client.MessageReceived += (type, content) => received.TrySetResult((type, (byte[])content.Clone()));
            try
            {
                client.Connect("127.0.0.1", port, "app", "user");

                // Reliable connection message: flagged type 1, sequence number, then the two ids.
                UdpReceiveResult connection = ReceiveOfType(server, 1);
                Assert.Equal(1 | 128, connection.Buffer[0]);
                // The first byte is the flagged type and the next four hold the sequence number.
                // From index 5 on, each id is a one-byte length followed by its characters: 3 then
                // app, 4 then user.
                Assert.Equal(new byte[] { 3, (byte)'a', (byte)'p', (byte)'p', 4, (byte)'u', (byte)'s', (byte)'e', (byte)'r' },
                             connection.Buffer[5..]);

                // The first ping of the server connects the client, which answers with the same time.
                byte[] ping = new byte[9];
                ping[0] = 3;
                // Byte 0 holds the unflagged type 3, and bytes 1 to 8 hold the time 42, written by
                // BitConverter in the machine's byte order.
                BitConverter.GetBytes(42UL).CopyTo(ping, 1);
                server.Send(ping, ping.Length, connection.RemoteEndPoint);
                Assert.True(connected.Wait(TimeSpan.FromSeconds(5)));
                Assert.True(client.IsConnected);
                UdpReceiveResult pong = ReceiveOfType(server, 4);
                // The pong carries the time back at offset 1 and is read in the same byte order.
                Assert.Equal(42UL, BitConverter.ToUInt64(pong.Buffer, 1));

                // An unreliable application message is delivered as it came.
                server.Send(new byte[] { 11, 7, 8, 9 }, 4, connection.RemoteEndPoint);
                Assert.True(received.Task.Wait(TimeSpan.FromSeconds(5)));
                // The first byte, 11, is the message type, and only the remaining bytes 7, 8, 9
                // are the content.
                Assert.Equal((byte)11, received.Task.Result.Item1);
                Assert.Equal(new byte[] { 7, 8, 9 }, received.Task.Result.Item2);
            }
            finally
            {
                // Delete runs in finally, so the client is torn down even when an assertion fails.
                client.Delete();
            }
        }
    }
}
