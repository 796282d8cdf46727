/*
 * Accepts effect requests from a loopback TCP socket on a background monitor thread and sorts each
 * one as queued, parked, duplicate or already answered. The game thread then takes requests
 * through TryGetNextEffectRequest or TryDequeueRequest. NetworkCycle starts a connect thread, and
 * on success ConnectAttempt publishes the socket, sets connect and calls StartMonitor. The monitor
 * then reads requests, answers state polls and pushes state changes until it fails or a newer
 * generation replaces it. The game thread reports finished effects with RecordRequestOutcome and
 * SendResponsesForDeferredDuplicates, so later copies with the same dedupe key get the stored
 * answer. Stop, ForceReconnect and a monitor error each reset the game state cache, the deferred
 * state and the receive state, and close the socket.
 */
namespace CrowdControl
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;

    /// <summary>
    /// Holds the TCP link to the local interaction app and every effect that is queued, parked or
    /// already answered. All request state is guarded by requestLock, and starting and stopping the
    /// monitor thread by monitorLock.
    /// </summary>
    public class ControlClient
    {
        /// <summary>
        /// Loopback address, so only a peer on the same machine can be reached.
        /// </summary>
        public static readonly string CV_HOST = "127.0.0.1";
        public static readonly int CV_PORT = 58430;
        public static int polls = 0;

        public Dictionary<string, CrowdDelegate> Delegate;

        private IPEndPoint Endpoint { get; set; }

        public Queue<CrowdRequest> Requests { get; set; }
        private readonly object requestLock = new object();
        /// <summary>
        /// Maps the TCP id of each duplicate that was answered with retry to the dedupe key it
        /// waits on. AcceptIncomingEffect fills it and SendResponsesForDeferredDuplicates drains
        /// it.
        /// </summary>
        private readonly Dictionary<int, string> deferredDuplicateIds = new Dictionary<int, string>();
        /// <summary>
        /// Dedupe keys that have already had a retry answer; TrySendDeferredRetry checks this set.
        /// </summary>
        private readonly HashSet<string> deferredRetrySentKeys = new HashSet<string>();
        /// <summary>
        /// Final outcomes by dedupe key, used to answer repeats of a finished request and capped at
        /// MaxRecordedOutcomes entries by PruneRecordedOutcomesLocked.
        /// </summary>
        private readonly Dictionary<string, RecordedRequestOutcome> recordedRequestOutcomes = new Dictionary<string, RecordedRequestOutcome>();
        /// <summary>
        /// At most one parked request that waits for the game to be ready. TryGetNextEffectRequest
        /// hands it out before anything in Requests.
        /// </summary>
        private CrowdRequest deferredUntilReady;
        /// <summary>
        /// Running totals for GetQueueDebugSnapshot. They only change under requestLock, and
        /// ClearDeferredState does not reset them.
        /// </summary>
        private int statReceived;
        private int statQueued;
        private int statDeferred;
        private int statDuplicates;
        private int statAlreadyCompleted;
        private Thread monitorThread;
        private volatile bool monitorRunning;
        /// <summary>
        /// Increased by each StartMonitor. A monitor thread keeps looping only while its captured
        /// generation still equals this value, so an older thread stops on its own.
        /// </summary>
        private volatile int monitorGeneration;
        private readonly object monitorLock = new object();
        private const int MaxRecordedOutcomes = 512;

        private bool Running { get; set; }

        /// <summary>
        /// Set by the connect thread and cleared by the monitor, Stop and ForceReconnect, so it is
        /// volatile to be seen across threads.
        /// </summary>
        private volatile bool connect;
        private bool paused;

        /// <summary>
        /// Set in this class but never cleared here.
        /// </summary>
        public bool connectmsg;
        public bool disconnectmsg;
        /// <summary>
        /// True while a ConnectAttempt runs, so NetworkCycle and ForceReconnect do not start a
        /// second one.
        /// </summary>
        private volatile bool connecting;

        public string message = "";

        public readonly struct RecordedRequestOutcome
        {
            public RecordedRequestOutcome(CrowdResponse.Status status, string message)
            {
                Status = status;
                // A null message is stored as an empty string, so Message is never null.
                Message = message ?? string.Empty;
            }

            public CrowdResponse.Status Status { get; }
            public string Message { get; }
        }

        public static bool IsFinalRequestOutcome(CrowdResponse.Status status)
        {
            // Only success, failure and unavailable count as final. Any other status, such as
            // retry, is not recorded by RecordRequestOutcome.
            return status == CrowdResponse.Status.STATUS_SUCCESS ||
                   status == CrowdResponse.Status.STATUS_FAILURE ||
                   status == CrowdResponse.Status.STATUS_UNAVAIL;
        }

        public ControlClient()
        {
            // create endpoint
            Endpoint = new IPEndPoint(IPAddress.Parse(CV_HOST), CV_PORT);

            // allocate buffers
            Requests = new Queue<CrowdRequest>();

            Running = true;
            // Socket is static, so this clears the connection slot shared by every ControlClient
            // instance.
            Socket = null;
        }

        public bool IsConnected => connect;

        public static void Log(object message) => CrowdControlLog.Write(message);

        /// <summary>
        /// Adds a viewer request to the queue. Thread-safe.
        /// </summary>
        public void EnqueueRequest(CrowdRequest req)
        {
            if (req == null) return;

            lock (requestLock)
            {
                // Unlike AcceptIncomingEffect, this skips the dedupe check, the readiness check
                // and the statistics.
                Requests.Enqueue(req);
            }
        }

        private bool ShouldDeferIncomingEffect(CrowdRequest req)
        {
            // Stop requests are never held back, so an effect can be ended while the game is not
            // ready. Any other effect is deferred unless the effective state is exactly "ready"
            // and the last tick is not stale.
            if (req != null && req.IsEffectStop()) return false;
            if (GameStateCache.GetEffectiveState() != "ready") return true;
            return GameStateCache.IsTickStale;
        }

        public IncomingEffectDisposition AcceptIncomingEffect(CrowdRequest req)
        {
            // A null request is reported as queued, but nothing is added.
            if (req == null) return IncomingEffectDisposition.Queued;

            string dedupeKey = req.GetRequestDedupeKey();

            lock (requestLock)
            {
                statReceived++;

                // Checks run in a fixed order: a recorded outcome wins over a pending copy, and
                // both win over the readiness check. So a repeat of a finished request is answered
                // even while the game is not ready.
                if (recordedRequestOutcomes.ContainsKey(dedupeKey))
                {
                    statAlreadyCompleted++;
                    return IncomingEffectDisposition.AlreadyCompleted;
                }

                // Same logical request already in flight (queued, parked, or building) — do not
                // queue again; park this socket for one response when the current copy finishes.
                if (IsRequestPendingLocked(dedupeKey))
                {
                    // The TCP id is kept with its dedupe key. SendResponsesForDeferredDuplicates
                    // later answers each of these ids with the outcome of the copy that ran.
                    deferredDuplicateIds[req.GetReqID()] = dedupeKey;
                    statDuplicates++;
                    return IncomingEffectDisposition.DuplicateRetry;
                }

                if (ShouldDeferIncomingEffect(req))
                {
                    // Only one request can be parked; later not-ready requests go to the back of
                    // Requests. Example: A and B arrive before the game is ready, so A is parked
                    // and B is queued, and TryGetNextEffectRequest returns A first and B after A
                    // is cleared.
                    if (deferredUntilReady == null)
                    {
                        deferredUntilReady = req;
                    }
                    else
                    {
                        Requests.Enqueue(req);
                    }

                    // Because the key is recorded here, a later TrySendDeferredRetry for the same
                    // key returns false.
                    deferredRetrySentKeys.Add(dedupeKey);
                    statDeferred++;
                    return IncomingEffectDisposition.DeferredRetry;
                }

                // A new request while the game is ready is appended for the game thread; the
                // monitor only logs this case.
                Requests.Enqueue(req);
                statQueued++;
                return IncomingEffectDisposition.Queued;
            }
        }

        /// <summary>Marks that we already told Crowd Control to retry this request (once per dedupe key).</summary>
        public bool TrySendDeferredRetry(CrowdRequest req)
        {
            if (req == null) return false;

            string dedupeKey = req.GetRequestDedupeKey();

            lock (requestLock)
            {
                // Returns true only on the first call for a key, until ClearDeferredRetryTracking
                // or ClearDeferredState removes the key.
                if (deferredRetrySentKeys.Contains(dedupeKey)) return false;
                deferredRetrySentKeys.Add(dedupeKey);
                return true;
            }
        }

        public void RecordRequestOutcome(CrowdRequest req, CrowdResponse.Status status, string message = "")
        {
            // Non-final statuses are ignored, so a retried request can still run and be recorded
            // later.
            if (req == null || !IsFinalRequestOutcome(status)) return;

            string dedupeKey = req.GetRequestDedupeKey();
            lock (requestLock)
            {
                // The indexer overwrites an earlier outcome for the same key instead of throwing.
                recordedRequestOutcomes[dedupeKey] =
                    new RecordedRequestOutcome(status, message);
                PruneRecordedOutcomesLocked();
            }
        }

        private void PruneRecordedOutcomesLocked()
        {
            // Caller must hold requestLock. Extra entries are removed in the dictionary's
            // enumeration order, which Dictionary does not tie to insertion order, so the removed
            // ones are not guaranteed to be the oldest. Example: a record that brings the count to
            // 513 sets remove to 1, and one key is dropped.
            if (recordedRequestOutcomes.Count <= MaxRecordedOutcomes) return;

            int remove = recordedRequestOutcomes.Count - MaxRecordedOutcomes;
            // The keys are copied first because removing from a dictionary while enumerating it
            // directly throws.
            foreach (string key in new List<string>(recordedRequestOutcomes.Keys))
            {
                recordedRequestOutcomes.Remove(key);
                remove--;
                if (remove <= 0) break;
            }
        }

        public bool TryGetRecordedOutcome(string dedupeKey, out RecordedRequestOutcome outcome)
        {
            lock (requestLock)
            {
                return recordedRequestOutcomes.TryGetValue(dedupeKey, out outcome);
            }
        }

        public void ClearDeferredRetryTracking(CrowdRequest req)
        {
            if (req == null) return;

            lock (requestLock)
            {
                deferredRetrySentKeys.Remove(req.GetRequestDedupeKey());
            }
        }

        public bool TryGetNextEffectRequest(out CrowdRequest req)
        {
            lock (requestLock)
            {
                // The parked request is returned without being cleared. Every call returns it
                // again until ClearDeferredRequest or ClearDeferredState removes it, and only then
                // does Requests drain.
                if (deferredUntilReady != null)
                {
                    req = deferredUntilReady;
                    return true;
                }

                if (Requests.Count == 0)
                {
                    req = null;
                    return false;
                }

                req = Requests.Dequeue();
                return true;
            }
        }

        public void DeferUntilReady(CrowdRequest req)
        {
            if (req == null)
            {
                return;
            }

            lock (requestLock)
            {
                // Replaces any request already parked; the replaced one is no longer held here.
                deferredUntilReady = req;
            }
        }

        public void ClearDeferredRequest(CrowdRequest req)
        {
            if (req == null)
            {
                return;
            }

            lock (requestLock)
            {
                // Matching by TCP id or by dedupe key lets a request with a different id but the
                // same key clear the parked one. A request that matches neither leaves it in
                // place.
                if (deferredUntilReady != null &&
                    (deferredUntilReady.GetReqID() == req.GetReqID() ||
                     deferredUntilReady.GetRequestDedupeKey() == req.GetRequestDedupeKey()))
                {
                    deferredUntilReady = null;
                }
            }
        }

        /// <summary>
        /// Only the ids that wait on logicalRequestId (their dedupe key) are answered. They are
        /// copied and removed inside the lock, and sending happens outside it, so slow
        /// socket writes do not block the game thread. If Socket is null the ids are lost and never
        /// answered.
        /// </summary>
        public void SendResponsesForDeferredDuplicates(
            CrowdResponse.Status status,
            string code,
            string message = "",
            string logicalRequestId = null)
        {
            List<int> ids = new List<int>();
            lock (requestLock)
            {
                foreach (KeyValuePair<int, string> duplicate in deferredDuplicateIds)
                {
                    // Only ids whose stored key equals logicalRequestId are picked; the others
                    // keep waiting.
                    if (duplicate.Value == logicalRequestId) ids.Add(duplicate.Key);
                }

                // With no matching ids the method returns before touching the socket.
                if (ids.Count == 0) return;
                foreach (int id in ids) deferredDuplicateIds.Remove(id);
            }

            if (Socket == null)
            {
                return;
            }

            foreach (int id in ids)
            {
                Log(
                    "Effect duplicate absorbed: tcpId=" + id +
                    " code=" + code +
                    " requestID=" + (logicalRequestId ?? "(unknown)") +
                    " status=" + status);
                new CrowdResponse(id, status, message).Send(Socket);
            }
        }

        public void ClearDeferredState()
        {
            lock (requestLock)
            {
                // Resets per-connection tracking, recorded outcomes included, but not Requests or
                // the statistics counters.
                deferredUntilReady = null;
                deferredDuplicateIds.Clear();
                deferredRetrySentKeys.Clear();
                recordedRequestOutcomes.Clear();
            }
        }

        private bool IsRequestPendingLocked(string dedupeKey)
        {
            // Caller must hold requestLock. Compares the parked request and every queued one by
            // dedupe key, so a request the game thread has already dequeued is no longer seen as
            // pending.
            if (deferredUntilReady != null && deferredUntilReady.GetRequestDedupeKey() == dedupeKey)
                return true;

            foreach (CrowdRequest queued in Requests)
            {
                if (queued != null && queued.GetRequestDedupeKey() == dedupeKey)
                    return true;
            }

            return false;
        }

        /// <summary>Thread-safe removal from the effect queue (used by the game thread).</summary>
        public bool TryDequeueRequest(out CrowdRequest req)
        {
            lock (requestLock)
            {
                // Ignores the parked request, unlike TryGetNextEffectRequest.
                if (Requests.Count == 0)
                {
                    req = null;
                    return false;
                }

                req = Requests.Dequeue();
                return true;
            }
        }

        public int PendingRequestCount
        {
            get
            {
                lock (requestLock)
                {
                    // Counts only Requests, not the parked request; HasPendingWork includes both.
                    return Requests.Count;
                }
            }
        }

        /// <summary>True when a parked effect or queued requests still need processing.</summary>
        public bool HasPendingWork
        {
            get
            {
                lock (requestLock)
                {
                    return Requests.Count > 0 || deferredUntilReady != null;
                }
            }
        }

        public string GetQueueDebugSnapshot()
        {
            lock (requestLock)
            {
                // "done" is the current size of recordedRequestOutcomes, capped by pruning, not a
                // running total.
                return "queued=" + Requests.Count +
                    " parked=" + (deferredUntilReady != null ? deferredUntilReady.GetReqCode() ?? "?" : "none") +
                    " dupWaiting=" + deferredDuplicateIds.Count +
                    " | totals recv=" + statReceived +
                    " queued=" + statQueued +
                    " deferred=" + statDeferred +
                    " dup=" + statDuplicates +
                    " done=" + recordedRequestOutcomes.Count +
                    " absorbed=" + statAlreadyCompleted;
            }
        }

        public void ClientCycle()
        {
            // Network monitor owns TCP polling; game tick only drains effect queue.
        }

        public bool IsMonitorRunning
        {
            get
            {
                lock (monitorLock)
                {
                    // A thread that has ended or was never created counts as not running, even if
                    // the flag is still set.
                    return monitorRunning && monitorThread != null && monitorThread.IsAlive;
                }
            }
        }

        public void EnsureMonitorStarted()
        {
            // There is nothing to monitor until ConnectAttempt has published a socket and set
            // connect.
            if (!connect || Socket == null)
            {
                return;
            }

            if (IsMonitorRunning)
            {
                return;
            }

            StartMonitor();
        }

        private void StartMonitor()
        {
            int generation;
            lock (monitorLock)
            {
                // Any earlier monitor is stopped and joined first. Increasing the generation then
                // also makes an old loop that outlived the 2000 ms join exit on its next check.
                StopMonitorLocked();
                generation = Interlocked.Increment(ref monitorGeneration);
                monitorRunning = true;
                // The lambda captures the local generation, not the field, so the thread keeps the
                // number it was started with.
                monitorThread = new Thread(() => MonitorLoop(generation))
                {
                    IsBackground = true,
                    Name = "CrowdControl-Monitor",
                };
                monitorThread.Start();
            }
        }

        private void StopMonitor()
        {
            lock (monitorLock)
            {
                StopMonitorLocked();
            }
        }

        private void StopMonitorLocked()
        {
            monitorRunning = false;
            Thread threadToJoin = monitorThread;
            // The current thread is never joined, since a thread waiting on itself would not
            // return. The wait on any other thread is capped at 2000 ms.
            if (threadToJoin != null && threadToJoin.IsAlive &&
                !ReferenceEquals(threadToJoin, Thread.CurrentThread))
            {
                try
                {
                    threadToJoin.Join(2000);
                }
                catch
                {
                }
            }

            // The field is cleared only if it still holds the thread that was joined.
            if (ReferenceEquals(monitorThread, threadToJoin))
            {
                monitorThread = null;
            }
        }

        private void MonitorLoop(int generation)
        {
            string lastEffectiveState = null;

            // Each pass rechecks all four conditions, so Stop, a lost connection or a newer
            // generation ends the loop at the next check.
            while (Running && monitorRunning && connect && generation == monitorGeneration)
            {
                try
                {
                    if (Socket == null)
                    {
                        // Only the current generation marks the disconnect, and only while still
                        // connected, so a stale loop does not raise disconnectmsg for a newer
                        // connection.
                        if (connect && generation == monitorGeneration)
                        {
                            connect = false;
                            disconnectmsg = true;
                        }
                        break;
                    }

                    string effectiveState = GameStateCache.GetEffectiveState();

                    // The first pass only records the state, so no update is sent until the state
                    // differs from the value seen at start.
                    if (lastEffectiveState == null)
                    {
                        lastEffectiveState = effectiveState;
                        if (effectiveState == "unknown")
                        {
                            Log("Monitor init: waiting for first game tick (polls deferred until cache primed)");
                        }
                        else
                        {
                            Log("Monitor init: effective=" + effectiveState +
                                " tickStale=" + GameStateCache.IsTickStale +
                                " msSinceTick=" + GameStateCache.MillisecondsSinceLastTick);
                        }
                    }
                    else if (effectiveState != lastEffectiveState)
                    {
                        // A change to "unknown" is not sent, but lastEffectiveState still updates,
                        // so the next known state goes out as a change. Example: ready, then
                        // unknown, then ready sends nothing for unknown and sends ready again.
                        if (effectiveState != "unknown")
                        {
                            new CrowdGameUpdate(effectiveState).Send(Socket, "monitor-state-change");
                        }
                        lastEffectiveState = effectiveState;
                    }

                    // Reads at most one request per pass. On null the loop sleeps 50 ms and starts
                    // over, which also rechecks the state.
                    CrowdRequest req = CrowdRequest.Recieve(this, Socket, 100);
                    if (req == null)
                    {
                        Thread.Sleep(50);
                        continue;
                    }

                    if (req.IsKeepAlive()) continue;

                    if (req.IsGameUpdate())
                    {
                        string snapshot = GameStateCache.GetPollResponseState();
                        // While the snapshot is "unknown", the poll gets no reply at all.
                        if (snapshot == "unknown")
                        {
                            continue;
                        }

                        new CrowdGameUpdate(snapshot, req.GetReqID()).Send(Socket, "monitor-poll-reply");
                        continue;
                    }

                    // AcceptIncomingEffect has already queued, parked or recorded the request. The
                    // switch only sends the answer that goes with each disposition.
                    IncomingEffectDisposition disposition = AcceptIncomingEffect(req);
                    switch (disposition)
                    {
                        case IncomingEffectDisposition.DuplicateRetry:
                            Log("Monitor defer duplicate retry: " + req.GetInboundDebugInfo());
                            // This TCP id now waits in deferredDuplicateIds and gets a second
                            // response if SendResponsesForDeferredDuplicates later runs for its
                            // key.
                            new CrowdResponse(req.GetReqID(), CrowdResponse.Status.STATUS_RETRY).Send(Socket);
                            break;
                        case IncomingEffectDisposition.DeferredRetry:
                            Log("Monitor defer (not ready): " + req.GetInboundDebugInfo() +
                                " state=" + GameStateCache.GetEffectiveState());
                            new CrowdResponse(req.GetReqID(), CrowdResponse.Status.STATUS_RETRY).Send(Socket);
                            break;
                        case IncomingEffectDisposition.AlreadyCompleted:
                            string dedupeKey = req.GetRequestDedupeKey();
                            // The outcome can be pruned between AcceptIncomingEffect and this
                            // lookup; then a failure reply is sent instead.
                            if (TryGetRecordedOutcome(dedupeKey, out RecordedRequestOutcome stored))
                            {
                                Log("Monitor absorb completed request: " + req.GetInboundDebugInfo() +
                                    " status=" + stored.Status);
                                new CrowdResponse(
                                        req.GetReqID(),
                                        stored.Status,
                                        stored.Message)
                                    .Send(Socket);
                            }
                            else
                            {
                                Log("Monitor absorb completed request (missing outcome): " +
                                    req.GetInboundDebugInfo());
                                new CrowdResponse(
                                        req.GetReqID(),
                                        CrowdResponse.Status.STATUS_FAILURE,
                                        "Request already handled")
                                    .Send(Socket);
                            }

                            break;
                        default:
                            Log("Monitor enqueue: " + req.GetInboundDebugInfo() + " type=" + req.type);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Teardown runs only in the current generation while still connected. A stale
                    // or already disconnected loop just exits.
                    if (connect && generation == monitorGeneration)
                    {
                        Log("Monitor error: " + ex.Message);
                        connect = false;
                        disconnectmsg = true;
                        Log("Disconnected from Crowd Control (monitor error)");
                        GameStateCache.Reset();
                        ClearDeferredState();
                        CrowdRequest.ResetReceiveState();
                        try { Socket?.Close(); } catch { }
                    }
                    break;
                }
            }

            // Only the current generation clears monitorRunning, and monitorThread only if it still
            // points at this thread, so a newer monitor is left running. No lock is taken here:
            // StopMonitorLocked holds monitorLock while it joins this thread.
            if (generation == monitorGeneration)
            {
                monitorRunning = false;
                Interlocked.CompareExchange(ref monitorThread, null, Thread.CurrentThread);
            }
        }

        /// <summary>
        /// Static, so it is shared by all instances and by the monitor and connect threads.
        /// </summary>
        public static Socket Socket { get; set; }

        public void timeUpdate(object state)
        {
            return;
        }

        public void NetworkCycle()
        {
            // Returns at once while connected or while an attempt is in flight, so a call during a
            // running attempt starts nothing.
            if (connect || connecting)
            {
                return;
            }

            // Never block the game thread running Tick() on connect timeouts (up to several seconds).
            connecting = true;
            new Thread(ConnectAttempt)
            {
                IsBackground = true,
                Name = "CrowdControl-Connect",
            }.Start();
        }

        private void ConnectAttempt()
        {
            try
            {
                CrowdRequest.ResetReceiveState();
                Socket candidate = new Socket(
                    Endpoint.AddressFamily,
                    SocketType.Stream,
                    ProtocolType.Tcp);

                try
                {
                    candidate.SetSocketOption(
                        SocketOptionLevel.Socket,
                        SocketOptionName.KeepAlive,
                        true);

                    // Waits up to 10000 ms for the connect. On a timeout, or if the socket did not
                    // end up connected, it is closed and connect stays false.
                    if (!candidate.BeginConnect(Endpoint, null, null).AsyncWaitHandle.WaitOne(10000, true) ||
                        !candidate.Connected)
                    {
                        try { candidate.Close(); } catch { }
                    }
                    else
                    {
                        // Socket is set before connect and before StartMonitor, so
                        // EnsureMonitorStarted and the new loop find it in place.
                        Socket = candidate;
                        connectmsg = true;
                        connect = true;
                        Log($"Connected to Crowd Control at {CV_HOST}:{CV_PORT}");
                        StartMonitor();
                    }
                }
                catch (Exception ex)
                {
                    // CC is not open yet — normal.
                    Log($"Connection failed ({CV_HOST}:{CV_PORT}): {ex.Message}");
                    try { candidate.Close(); } catch { }
                }
            }
            catch
            {
            }
            finally
            {
                // Cleared in finally, so a failed or throwing attempt still lets the next
                // NetworkCycle try again.
                connecting = false;
            }
        }

        public void Stop()
        {
            // The monitor is stopped and joined first, so it does not run its own teardown on the
            // socket closed below.
            StopMonitor();
            // disconnectmsg is raised only if a connection was up.
            if (connect)
            {
                disconnectmsg = true;
                Log("Disconnected from Crowd Control (stop)");
            }
            connect = false;
            GameStateCache.Reset();
            ClearDeferredState();
            CrowdRequest.ResetReceiveState();

            try
            {
                if (Socket != null)
                {
                Socket.Close();
                }
            }
            catch (Exception)
            {
            }

            Socket = null;
        }

        /// <summary>Tear down TCP and connect again (logs each transition).</summary>
        public void ForceReconnect()
        {
            StopMonitor();
            if (connect)
            {
                Log("Force reconnect: disconnecting");
                connect = false;
            }

            GameStateCache.Reset();
            ClearDeferredState();
            CrowdRequest.ResetReceiveState();

            try
            {
                if (Socket != null)
                {
                    Socket.Close();
                }
            }
            catch (Exception)
            {
            }

            Socket = null;

            // If a background attempt from NetworkCycle is already running, no second attempt is
            // started.
            if (connecting)
            {
                Log("Force reconnect: attempt already in flight");
                return;
            }

            connecting = true;
            // Runs on the calling thread, so this call can block for up to the 10000 ms connect
            // wait.
            ConnectAttempt();
            if (connect)
            {
                Log("Force reconnect: connected");
            }
            else
            {
                Log($"Force reconnect: Crowd Control app not available on {CV_HOST}:{CV_PORT}");
            }
        }
    }
}
