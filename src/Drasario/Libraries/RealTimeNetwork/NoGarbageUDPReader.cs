/*
 * Wraps a socket's begin/end receive pair in a Task that yields one UDP datagram. Each call takes
 * a 512-byte receive buffer from the shared byte array pools. When the receive ends, it takes a
 * second pooled array sized exactly to the received count and copies the datagram into it. Both
 * arrays come from rings that recycle them, so the result must be consumed before later receives
 * reuse them. Cancellation is checked only before the receive starts and after it completes.
 */
namespace Drasario.Libraries.RealTimeNetwork
{
   using Drasario.Common;
   using System.Net;
   using System.Net.Sockets;
   using System.Threading.Tasks;
   using System.Threading;

   internal class NoGarbageUDPReader
   {
      /// <summary>
      /// Placeholder sender endpoints for ReceiveFrom; the one passed is chosen to match the
      /// socket's address family.
      /// </summary>
      private static IPEndPoint anyIP   = new IPEndPoint(IPAddress.Any, 0);
      private static IPEndPoint anyIPv6 = new IPEndPoint(IPAddress.IPv6Any, 0);

      private NoGarbageUDPReader()
      {
      }

      internal static Task<byte[]> ReceiveAsync(UdpClient udpClient, CancellationToken cancellationToken)
      {
         cancellationToken.ThrowIfCancellationRequested();
         // The receive reads into this pooled 512-byte buffer.
         byte[] Buffer = ByteArrayPools.Instance.Get(512);

         return Task<byte[]>.Factory.FromAsync((callback, state) =>
         {
            EndPoint remoteEP;

            if (udpClient.Client.AddressFamily == AddressFamily.InterNetwork)
               remoteEP = anyIP;
            else
               remoteEP = anyIPv6;

            return udpClient.Client.BeginReceiveFrom(Buffer, 0, Buffer.Length, SocketFlags.None, ref remoteEP, callback, state);
         },
         ar =>
         {
            // A cancel that arrives during the wait throws here, after the receive has completed,
            // so that datagram is not returned.
            cancellationToken.ThrowIfCancellationRequested();
            EndPoint remoteEP;

            if (udpClient.Client.AddressFamily == AddressFamily.InterNetwork)
               remoteEP = anyIP;
            else
               remoteEP = anyIPv6;

            int received = udpClient.Client.EndReceiveFrom(ar, ref remoteEP);
            if (received > Buffer.Length)
               Logger.LogError(typeof(NoGarbageUDPReader).Name, "Buffer overflow");

            // Only the bytes of this datagram are handed on.
            byte[] datagram = ByteArrayPools.Instance.Get(received);
            System.Array.Copy(Buffer, datagram, received);
            return datagram;
         }, null);
      }
   }
}
