using System;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;

namespace CrowdControl
{
    /// <summary>
    /// Class that provides an interface to communicate to the game's state back to the server.
    /// </summary>
    public class CrowdGameUpdate
    {
        public const int TYPE_GAMEUPDATE = 253;
        /// <summary>
        /// Static, so it is shared by all instances. A state is logged only when it differs from
        /// the previous logged send.
        /// </summary>
        private static string lastLoggedOutboundState;

        /// <summary>
        /// If the request was processed, this will be that processed request's ID.
        /// If there was an error, this will be 0. Otherwise, if this was a "server initiated" event,
        /// this will be the last successful request ID.
        /// </summary>
        public int id;

        /// <summary>
        /// The state the game is now in.
        /// </summary>
        public string state;

        /// <summary>
        /// Extra text associated with this update. (I.e error message, etc.)
        /// </summary>
        public string message;

        public static void ResetOutboundLogState()
        {
            lastLoggedOutboundState = null;
        }

        /// <summary>
        /// For JSON. This indicates the type struct that is being sent or received.
        /// </summary>
        public int type = TYPE_GAMEUPDATE;

        public CrowdGameUpdate(string state, int id = 0, string message = "")
        {
            this.id = id;
            this.state = state;
            this.message = message ?? "";
        }

        /// <summary>
        /// Sends the message over the provided socket.
        /// </summary>
        public void Send(Socket socket, string source = "mod")
        {
            // With no socket nothing is logged or recorded, and the state is not noted as
            // reported.
            if (socket == null)
                return;

            if (state != lastLoggedOutboundState)
            {
                string pollState = GameStateCache.GetPollResponseState();
                string effective = GameStateCache.GetEffectiveState();
                CrowdControlLog.Write("CC GameUpdate OUT via=" + source + " sentState=" + state + " reqId=" + id
                    + " pollResponse=" + pollState
                    + " effective=" + effective
                    + " tickStale=" + (GameStateCache.IsTickStale ? "1" : "0")
                    + " msSinceTick=" + GameStateCache.MillisecondsSinceLastTick
                    + " | " + GameStateCache.GetSendDebugContext());
                lastLoggedOutboundState = state;
            }

            // Recorded before the bytes go out, so a send that then throws still counts as the
            // last reported state.
            GameStateCache.NoteReportedState(state);

            // Null fields are left out of the JSON. Since message is never null, only a null state
            // can be dropped.
            JsonSerializerSettings serializerIgnoreNull = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            };

            byte[] jsonPayload = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this, serializerIgnoreNull));

            // Server expects a null terminator after JSON
            byte[] outData = new byte[jsonPayload.Length + 1];
            Buffer.BlockCopy(jsonPayload, 0, outData, 0, jsonPayload.Length);
            outData[jsonPayload.Length] = 0;

            SocketSendHelper.Send(socket, outData);
        }

        /// <summary>
        /// Never throws. Failures are logged and reported as false.
        /// </summary>
        public bool TrySend(Socket socket, string source = "mod")
        {
            try
            {
                Send(socket, source);
                return true;
            }
            catch (Exception ex)
            {
                CrowdControlLog.Write("GameUpdate send failed: state=" + state + " (" + ex.Message + ")");
                return false;
            }
        }
    }
}
