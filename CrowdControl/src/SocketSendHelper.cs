/*
 * Writes a whole buffer to a socket, looping because Socket.Send may accept only part of it. One
 * static lock serializes sends across all threads and sockets, so framed messages never
 * interleave.
 */
using System.Net.Sockets;

namespace CrowdControl
{
    /// <summary>
    /// Sends complete buffers on a blocking server socket.
    /// </summary>
    internal static class SocketSendHelper
    {
        private static readonly object SendLock = new object();

        public static void Send(Socket socket, byte[] outData)
        {
            if (socket == null || outData == null || outData.Length == 0)
                return;

            lock (SendLock)
            {
                int offset = 0;
                while (offset < outData.Length)
                {
                    int sent = socket.Send(outData, offset, outData.Length - offset, SocketFlags.None);
                    // A send that accepts no bytes is raised as a connection reset, so callers
                    // such as TrySend see a failure.
                    if (sent <= 0)
                        throw new SocketException((int)SocketError.ConnectionReset);
                    offset += sent;
                }
            }
        }
    }
}
