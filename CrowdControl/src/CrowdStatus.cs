/*
 * Sends one status record for an effect code to the server as JSON followed by a zero byte,
 * through the shared SocketSendHelper. TrySend wraps Send so that any failure is logged and
 * reported as false instead of thrown.
 */
using System;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;

namespace CrowdControl
{
    public class CrowdStatus
    {
        /// <summary>
        /// Each value is sent as a plain integer in the status field.
        /// </summary>
        public enum Status
        {
            STATUS_SHOW = 128,
            STATUS_HIDE = 129,
            STATUS_AVAILABLE = 130,
            STATUS_UNAVAILABLE = 131
        }

        public int id;
        public string message;
        public string code;
        public int status;
        public int type;

        public CrowdStatus(int id, string code, Status status, string message = "")
        {
            this.id = id;
            this.code = code;
            this.message = message;
            this.status = (int) status;
            // Fixed at 1 for every status record.
            this.type = 1;
        }

        public void Send(Socket socket)
        {
            // Every field is serialized, including a null code or message, unlike the
            // null-skipping settings used for game updates.
            string jsonString = JsonConvert.SerializeObject(this);
            byte[] jsonPayload = Encoding.UTF8.GetBytes(jsonString);

            // Server expects a null terminator after JSON
            byte[] outData = new byte[jsonPayload.Length + 1];
            Buffer.BlockCopy(jsonPayload, 0, outData, 0, jsonPayload.Length);
            outData[jsonPayload.Length] = 0;

            SocketSendHelper.Send(socket, outData);
        }

        public bool TrySend(Socket socket)
        {
            try
            {
                Send(socket);
                return true;
            }
            catch (Exception ex)
            {
                CrowdControlLog.Write("Status send failed: code=" + code + " status=" + status + " (" + ex.Message + ")");
                return false;
            }
        }
    }
}
