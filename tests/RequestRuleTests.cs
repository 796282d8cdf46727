using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CrowdControl;
using InteractionApp;
using Xunit;
using static Tests.Session;

namespace Tests
{
    /// <summary>The rules that request handling rests on: receiving, deferral, dedupe and absorbing.</summary>
    public class RequestRuleTests
    {
        [Fact]
        public void NotReady_ParksTheRequestWithOneRetryAndADuplicateGetsItsOwnCopysOutcome()
        {
            using (var s = new Session())
            {
                // While paused the game is not ready, so each request below is expected to be
                // answered with Retry and held rather than run.
                s.Do("set paused on");
                int from = s.App.ReceivedCount;
                int first = s.App.Send("givemoney");
                s.WaitResponse(first, from, Retry);
                int second = s.App.Send("nosuchcode");
                s.WaitResponse(second, from, Retry);
                // The test treats "again" as a duplicate of the previous request and expects it to
                // end with the same Failure as that request.
                int resent = s.App.Send("again");
                s.WaitResponse(resent, from, Retry);
                // Waiting while still paused gives any extra Retry responses time to arrive; the
                // check below then allows exactly one Retry for givemoney.
                Thread.Sleep(300);
                s.Do("set paused off");
                s.WaitResponse(first, from, Success);
                s.WaitResponse(second, from, Failure);
                s.WaitResponse(resent, from, Failure);
                Assert.Single(s.Messages(from), m => (int)m["id"] == first && (int)m["status"] == Retry);
                // This is the same balance the next test sees after one givemoney, so the parked
                // request ran once after unpausing.
                Assert.Contains("money 60000", s.State());
            }
        }

        [Fact]
        public void Completed_ResendIsAbsorbedButARetriedOneRunsAgain()
        {
            using (var s = new Session())
            {
                s.Expect(Success, "givemoney");
                // A command runs between ticks, so the outcome is recorded before the resend.
                Assert.Contains("money 60000", s.State());
                // The resend of a request that ended in Success is answered Success again but does
                // not change the balance, and the log records the absorb.
                s.Expect(Success, "again");
                Assert.Contains("money 60000", s.State());
                Assert.Contains("Monitor absorb completed request", s.Log);

                // A request that ended in Retry is not kept as completed, so its resend starts the
                // effect a second time, giving two start lines.
                s.Expect(Retry, "takexmoney V 1000");
                s.Expect(Retry, "again");
                Assert.Equal(2, s.Log.Split('\n').Count(l => l.Contains("Effect start") && l.Contains("takexmoney")));
            }
        }

        [Fact]
        public void Accept_ChecksCompletedThenPendingThenReadinessThenQueues()
        {
            var client = new ControlClient();
            // Both requests share requestID "a" and code but differ in id, and the second is still
            // treated as a duplicate.
            var a = new CrowdRequest { id = 1, code = "givemoney", type = 1, requestID = "a" };
            var aResent = new CrowdRequest { id = 2, code = "givemoney", type = 1, requestID = "a" };
            GameStateCache.UpdateFromGameTick("ready", false, false, true);
            Assert.Equal(IncomingEffectDisposition.Queued, client.AcceptIncomingEffect(a));
            Assert.Equal(IncomingEffectDisposition.DuplicateRetry, client.AcceptIncomingEffect(aResent));
            // Once an outcome is recorded the same requestID reports AlreadyCompleted, so the
            // completed check comes before the pending one.
            client.RecordRequestOutcome(a, CrowdResponse.Status.STATUS_SUCCESS);
            Assert.Equal(IncomingEffectDisposition.AlreadyCompleted, client.AcceptIncomingEffect(aResent));

            GameStateCache.UpdateFromGameTick("paused", true, false, true);
            var b = new CrowdRequest { id = 3, code = "ohko", type = 1 };
            // Under a paused tick the type 1 request is deferred, yet a type 2 request is queued,
            // and the next request taken is the deferred b.
            Assert.Equal(IncomingEffectDisposition.DeferredRetry, client.AcceptIncomingEffect(b));
            Assert.False(client.TrySendDeferredRetry(b));
            Assert.Equal(IncomingEffectDisposition.Queued, client.AcceptIncomingEffect(new CrowdRequest { id = 4, code = "ohko", type = 2 }));
            Assert.True(client.TryGetNextEffectRequest(out CrowdRequest next));
            Assert.Same(b, next);
            GameStateCache.Reset();
        }

        [Fact]
        public void Receive_JoinsASplitMessageAndKeepsTheSecondOfOnePacket()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (var app = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                app.Connect((IPEndPoint)listener.LocalEndpoint);
                using (Socket mod = listener.AcceptSocket())
                {
                    // Receive state is static, so leftover bytes from another test would otherwise
                    // be joined onto this message.
                    CrowdRequest.ResetReceiveState();
                    app.Send(Encoding.ASCII.GetBytes("{\"id\":7,\"code\":\"give"));
                    // A half message yields null after the 500 ms wait; the bytes are kept and
                    // completed by the next send.
                    Assert.Null(CrowdRequest.Recieve(null, mod, 500));
                    app.Send(Encoding.ASCII.GetBytes("money\",\"type\":1}\0{\"id\":8,\"type\":255}\0"));
                    Assert.Equal("givemoney", CrowdRequest.Recieve(null, mod, 500).GetReqCode());
                    // Both messages arrived in one send, so the second is returned from the kept
                    // buffer even with a zero wait.
                    Assert.True(CrowdRequest.Recieve(null, mod, 0).IsKeepAlive());
                    Assert.Null(CrowdRequest.Recieve(null, mod, 100));
                    app.Close();
                    // Once the app end is closed, receiving throws instead of returning null.
                    Assert.ThrowsAny<SocketException>(() => CrowdRequest.Recieve(null, mod, 500));
                }
            }
            listener.Stop();
        }

        [Fact]
        public void ClosedConnection_TearsTheClientDown()
        {
            using (var app = new AppServer())
            {
                app.Start();
                var client = new ControlClient();
                // A single network cycle is expected to connect and start the monitor.
                client.NetworkCycle();
                Assert.True(SpinWait.SpinUntil(() => client.IsConnected && client.IsMonitorRunning, 5000));
                app.Dispose();
                // Dropping the app must mark the client disconnected and set disconnectmsg, and
                // the monitor must stop within 3 seconds.
                Assert.True(SpinWait.SpinUntil(() => !client.IsConnected && client.disconnectmsg, 5000));
                Assert.True(SpinWait.SpinUntil(() => !client.IsMonitorRunning, 3000));
                client.Stop();
            }
        }

        [Fact]
        public void GameStateCache_ReportsAStaleReadyTickAsPaused()
        {
            GameStateCache.UpdateFromGameTick("ready", false, false, true);
            Assert.Equal("ready", GameStateCache.GetEffectiveState());
            // After 1600 ms without a new tick the old "ready" is reported as "paused", while
            // IsTickStale is still expected to be false.
            Thread.Sleep(1600);
            Assert.Equal("paused", GameStateCache.GetEffectiveState());
            Assert.False(GameStateCache.IsTickStale);
            GameStateCache.Reset();
            Assert.Equal("unknown", GameStateCache.GetPollResponseState());
        }
    }
}
