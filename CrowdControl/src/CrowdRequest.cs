using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;

namespace CrowdControl
{
    /// <summary>
    /// One message from the interaction app: JSON ended by a 0 byte. Any field may be missing.
    /// </summary>
    public class CrowdRequest
    {
        public const int TYPE_STOP = 2;
        public const int TYPE_KEEPALIVE = 255;

        public int id;
        public string code;
        public string viewer;
        public int type;
        /// <summary>Milliseconds; 0 keeps the effect's own duration.</summary>
        public int duration;
        public int quantity;
        public string requestID;

        /// <summary>
        /// Bytes received after the last whole message. Static, like ControlClient.Socket, so
        /// one partial message or a second message in the same packet waits for the next call.
        /// </summary>
        private static readonly List<byte> received = new List<byte>();
        private static readonly object ReceiveLock = new object();

        public static void ResetReceiveState()
        {
            lock (ReceiveLock)
            {
                received.Clear();
            }
        }

        /// <summary>
        /// Waits at most timeoutMs for data and returns the next whole message, or null when none
        /// is complete yet. Throws when the app has closed the connection.
        /// </summary>
        public static CrowdRequest Recieve(ControlClient client, Socket socket, int timeoutMs)
        {
            lock (ReceiveLock)
            {
                if (received.IndexOf(0) < 0)
                {
                    if (!socket.Poll(timeoutMs * 1000, SelectMode.SelectRead))
                        return null;

                    byte[] buffer = new byte[4096];
                    int read = socket.Receive(buffer);
                    if (read <= 0)
                        throw new SocketException((int)SocketError.ConnectionReset);
                    for (int i = 0; i < read; i++)
                        received.Add(buffer[i]);
                }

                int end = received.IndexOf(0);
                if (end < 0)
                    return null;

                string json = Encoding.UTF8.GetString(received.GetRange(0, end).ToArray());
                received.RemoveRange(0, end + 1);
                return JsonConvert.DeserializeObject<CrowdRequest>(json);
            }
        }

        public bool IsKeepAlive() => type == TYPE_KEEPALIVE;

        public bool IsGameUpdate() => type == CrowdGameUpdate.TYPE_GAMEUPDATE;

        public bool IsEffectStop() => type == TYPE_STOP;

        public int GetReqID() => id;

        public string GetReqCode() => code;

        public string GetReqViewer() => viewer;

        public int GetEffectQuantity() => quantity;

        /// <summary>The app's requestID, which stays the same when the app resends a request.</summary>
        public string GetLogicalRequestKey() => string.IsNullOrEmpty(requestID) ? null : requestID;

        /// <summary>
        /// The requestID when there is one, so a resend under a new TCP id is the same request;
        /// otherwise a key made from the TCP id.
        /// </summary>
        public string GetRequestDedupeKey() => GetLogicalRequestKey() ?? "tcp:" + id;

        public string GetInboundDebugInfo()
        {
            return "id=" + id + " code=" + (code ?? "(none)") + " requestID=" + (requestID ?? "(none)") +
                " viewer=" + (viewer ?? "(none)") + " qty=" + quantity + " dur=" + duration;
        }
    }
}
