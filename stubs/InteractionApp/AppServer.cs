// Stand-in for the interaction app (not the real one): listens on 127.0.0.1:58430, takes the
// mod's connection (again whenever it reconnects), sends the requests it is given as JSON and a
// 0 byte, and prints every message the mod sends.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace InteractionApp
{
    /// <summary>
    /// The mod's replies are only stored and printed here. Unlike the real interaction app, this
    /// one never resends a request on its own after a retry status, so a resend happens only when
    /// "again" is typed.
    /// </summary>
    public class AppServer : IDisposable
    {
        public const int Port = 58430;

        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, Port);
        private readonly List<string> received = new List<string>();
        private readonly object sync = new object();
        private Socket mod;
        private int nextId = 1;
        private Dictionary<string, object> last;

        public void Start()
        {
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            new Thread(AcceptLoop) { IsBackground = true, Name = "App-Accept" }.Start();
            Console.WriteLine("listening on 127.0.0.1:" + Port);
        }

        /// <summary>Every message the mod has sent, as JSON, in order.</summary>
        public string[] ReceivedFrom(int index)
        {
            lock (sync)
                return received.Skip(index).ToArray();
        }

        public int ReceivedCount
        {
            get { lock (sync) return received.Count; }
        }

        public bool IsConnected => mod != null;

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    Socket socket = listener.AcceptSocket();
                    mod = socket;
                    Console.WriteLine("mod connected");
                    new Thread(() => ReadLoop(socket)) { IsBackground = true, Name = "App-Read" }.Start();
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void ReadLoop(Socket socket)
        {
            var pending = new List<byte>();
            var buffer = new byte[4096];
            try
            {
                int read;
                while ((read = socket.Receive(buffer)) > 0)
                {
                    pending.AddRange(buffer.Take(read));
                    int end;
                    while ((end = pending.IndexOf(0)) >= 0)
                    {
                        string json = Encoding.UTF8.GetString(pending.GetRange(0, end).ToArray());
                        pending.RemoveRange(0, end + 1);
                        lock (sync)
                            received.Add(json);
                        Console.WriteLine("<- " + json);
                    }
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            if (mod == socket)
                mod = null;
            Console.WriteLine("mod disconnected");
        }

        /// <summary>
        /// Sends one request: "CODE [viewer] [quantity] [duration-ms]" starts an effect, "stop [CODE]"
        /// stops one, "poll" asks for the game state, "keepalive" keeps the link, and "again" sends
        /// the last request once more under a new id with the same requestID. Returns the id sent, or 0.
        /// </summary>
        public int Send(string line)
        {
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                return 0;

            Dictionary<string, object> request;
            switch (words[0].ToLowerInvariant())
            {
                case "again":
                    if (last == null)
                        return 0;
                    request = new Dictionary<string, object>(last);
                    break;
                case "stop":
                    request = NewRequest(2, words.Length > 1 ? words[1] : "");
                    break;
                case "poll":
                    request = NewRequest(253, null);
                    break;
                case "keepalive":
                    request = NewRequest(255, null);
                    break;
                default:
                    request = NewRequest(1, words[0]);
                    request["viewer"] = words.Length > 1 ? words[1] : "Viewer";
                    request["quantity"] = words.Length > 2 && int.TryParse(words[2], out int quantity) ? quantity : 1;
                    request["duration"] = words.Length > 3 && int.TryParse(words[3], out int duration) ? duration : 0;
                    break;
            }

            request["id"] = nextId++;
            last = request;
            string json = JsonConvert.SerializeObject(request);
            Socket socket = mod;
            if (socket == null)
            {
                Console.WriteLine("not sent, the mod is not connected: " + json);
                return 0;
            }
            Console.WriteLine("-> " + json);
            socket.Send(Encoding.UTF8.GetBytes(json + "\0"));
            return (int)request["id"];
        }

        private static Dictionary<string, object> NewRequest(int type, string code)
        {
            var request = new Dictionary<string, object> { ["id"] = 0, ["type"] = type, ["requestID"] = Guid.NewGuid().ToString() };
            if (code != null)
                request["code"] = code;
            return request;
        }

        public void Dispose()
        {
            listener.Stop();
            try { mod?.Close(); } catch { }
            mod = null;
        }
    }
}
