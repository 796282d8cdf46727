using System;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;

namespace CrowdControl
{
    /// <summary>
    /// Outcome of an effect request, sent to the app with type 0 and the status as its number.
    /// </summary>
    public class CrowdResponse
    {
        public enum Status
        {
            STATUS_SUCCESS = 0,
            STATUS_FAILURE = 1,
            STATUS_UNAVAIL = 2,
            STATUS_RETRY = 3,
            STATUS_PAUSE = 6,
            STATUS_RESUME = 7,
            STATUS_STOP = 8,
            /// <summary>
            /// The mod's own mark for a timed effect that has already sent its success with the
            /// time remaining. It is no final outcome and is never sent to the app.
            /// </summary>
            STATUS_SUCCESS_ONESHOT = -1
        }

        public int id;
        public int status;
        public string message;
        public int timeRemaining;
        public int type;

        public CrowdResponse(int id, Status status, string message = "", int timeRemaining = 0)
        {
            this.id = id;
            this.status = (int) status;
            this.message = message;
            this.timeRemaining = timeRemaining;
            this.type = 0;
        }

        public void Send(Socket socket)
        {
            if (status == (int) Status.STATUS_SUCCESS_ONESHOT)
                return;

            // Server expects a null terminator after JSON
            SocketSendHelper.Send(socket, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this) + "\0"));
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
                CrowdControlLog.Write("Response send failed: id=" + id + " status=" + status + " (" + ex.Message + ")");
                return false;
            }
        }
    }
}
