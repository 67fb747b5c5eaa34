/*
 * Collects counters and timings for the request queue that ControlServer fills and Pump drains,
 * and renders them as JSON text. ControlServer calls RecordExecuted after each handled request,
 * RecordPump after each pump and RecordUnanswered when a client worker gives up. Readers may call
 * State or Recent from any thread. Counters use Interlocked operations, while the longest-request
 * fields, the pump maximum and the list of recent entries are guarded by gate. Queue depth and
 * client count are read live from the server rather than stored here.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading;
using Skunkworks.Protocol;

namespace Skunkworks.Editor.LocalBridge
{
    /// <summary>
    /// Read-only observation of the singular main-thread queue. It does not execute,
    /// reserve, or authorize work: one live Unity Editor deliberately has one dispatcher.
    /// </summary>
    public sealed class DispatchStatus
    {
        /// <summary>
        /// The recent list keeps at most 16 entries, dropping the oldest first.
        /// </summary>
        const int RecentCapacity = 16;
        readonly ControlServer server;
        readonly object gate = new object();
        readonly Queue<Entry> recent = new Queue<Entry>();
        /// <summary>
        /// Abandoned and orphaned split unanswered requests by whether they were cancelled before
        /// running. Expired counts those given up at the wait limit rather than after a disconnect.
        /// </summary>
        long executed, faulted, slow, abandoned, orphaned, expired;
        long longPumps;
        double longestMs, maxPumpMs;
        string longest = "";
        int slowThresholdMs = 250;

        internal DispatchStatus(ControlServer server) { this.server = server; }

        public int QueueDepth { get { return server.QueueDepth; } }
        public int Clients { get { return server.ClientCount; } }
        public long Executed { get { return Interlocked.Read(ref executed); } }
        public long Faulted { get { return Interlocked.Read(ref faulted); } }
        public long SlowRequests { get { return Interlocked.Read(ref slow); } }
        public long Abandoned { get { return Interlocked.Read(ref abandoned); } }
        public long Orphaned { get { return Interlocked.Read(ref orphaned); } }
        public long Expired { get { return Interlocked.Read(ref expired); } }
        public long LongPumps { get { return Interlocked.Read(ref longPumps); } }
        public double LongestMs { get { lock (gate) return longestMs; } }
        public string Longest { get { lock (gate) return longest; } }
        public double MaxPumpMs { get { lock (gate) return maxPumpMs; } }
        public int MaxRequestWaitMs { get { return ControlServer.MaxRequestWaitMs; } }
        /// <summary>Applies only to newly accepted requests; tests and diagnostics may tighten it safely.</summary>
        public int SlowThresholdMs
        {
            get { return Volatile.Read(ref slowThresholdMs); }
            // A value outside 1 to 60000 throws and leaves the threshold unchanged.
            set { if (value < 1 || value > 60000) throw new ArgumentOutOfRangeException("value", "1..60000 ms"); Volatile.Write(ref slowThresholdMs, value); }
        }

        /// <summary>
        /// Builds a JSON array by hand, oldest entry first; strings go through Quote, and numbers
        /// use the invariant culture so the decimal mark is always a dot.
        /// </summary>
        public string Recent()
        {
            var c = CultureInfo.InvariantCulture;
            var text = new StringBuilder("[");
            lock (gate)
            {
                bool first = true;
                foreach (var e in recent)
                {
                    if (!first) text.Append(',');
                    first = false;
                    text.Append("{\"utc\":").Append(Quote(e.Utc))
                        .Append(",\"outcome\":").Append(Quote(e.Outcome))
                        .Append(",\"ms\":").Append(e.Milliseconds.ToString("0.###", c))
                        .Append(",\"request\":").Append(Quote(e.Request)).Append('}');
                }
            }
            return text.Append(']').ToString();
        }

        public string State()
        {
            var c = CultureInfo.InvariantCulture;
            string name; double duration, pump;
            // The three gate-guarded fields are read under one lock so they agree with each other;
            // the counters are read separately and may be a moment apart.
            lock (gate) { name = longest; duration = longestMs; pump = maxPumpMs; }
            return "{\"queue_depth\":" + QueueDepth.ToString() + ",\"clients\":" + Clients.ToString()
                + ",\"executed\":" + Executed.ToString() + ",\"faulted\":" + Faulted.ToString()
                + ",\"slow\":" + SlowRequests.ToString() + ",\"abandoned\":" + Abandoned.ToString()
                + ",\"orphaned\":" + Orphaned.ToString() + ",\"expired\":" + Expired.ToString()
                + ",\"long_pumps\":" + LongPumps.ToString() + ",\"max_pump_ms\":"
                + pump.ToString("0.###", c) + ",\"longest_ms\":" + duration.ToString("0.###", c)
                + ",\"longest\":" + Quote(name) + ",\"slow_threshold_ms\":" + SlowThresholdMs.ToString()
                + ",\"max_request_wait_ms\":" + MaxRequestWaitMs.ToString() + ",\"recent\":" + Recent() + "}";
        }

        /// <summary>
        /// Converts Stopwatch ticks to milliseconds and builds a description only for a slow
        /// request or a new longest. For example, 500000 ticks at a frequency of 10000000 is 50 ms,
        /// which returns early under the default 250 ms threshold unless it beats longestMs.
        /// </summary>
        internal void RecordExecuted(Message request, Message reply, long ticks, Func<Message, string> describe)
        {
            Interlocked.Increment(ref executed);
            bool isFault = reply != null && reply.Kind == MessageKind.Fault;
            if (isFault) Interlocked.Increment(ref faulted);
            double ms = ticks * 1000.0 / Stopwatch.Frequency;
            bool newMaximum;
            // This first check avoids calling describe for ordinary fast requests; the maximum is
            // compared again under the lock below before it is replaced.
            lock (gate) newMaximum = ms > longestMs;
            if (ms < SlowThresholdMs && !newMaximum) return;
            string name = Describe(request, describe);
            lock (gate)
            {
                if (ms > longestMs) { longestMs = ms; longest = name; }
            }
            // A new longest that is below the threshold updates the maximum but is not counted or
            // remembered as slow.
            if (ms < SlowThresholdMs) return;
            Interlocked.Increment(ref slow);
            Remember(name, ms, isFault ? "slow-fault" : "slow");
            // Only requests of 1000 ms or more are also written to the log.
            if (ms >= 1000) SystemPaths.Log("ipc", "slow request " + ms.ToString("0")
                + " ms on Unity's thread: " + name);
        }

        internal void RecordUnanswered(Message request, bool cancelled, bool clientGone)
        {
            if (cancelled) Interlocked.Increment(ref abandoned);
            else Interlocked.Increment(ref orphaned);
            if (!clientGone) Interlocked.Increment(ref expired);
            string outcome = cancelled ? "abandoned" : "orphaned";
            // Only the message kind is kept, with 0 ms, because the request never finished.
            Remember(request.Kind.ToString(), 0, outcome);
            SystemPaths.Log("ipc", request.Kind.ToString() + " request " + outcome
                + (clientGone ? " after client disconnect" : " after server wait limit"));
        }

        internal void RecordPump(double ms)
        {
            // Pumps longer than 1000/60 ms, about 16.7 ms, count as long.
            if (ms > 1000.0 / 60.0) Interlocked.Increment(ref longPumps);
            lock (gate) { if (ms > maxPumpMs) maxPumpMs = ms; }
        }

        void Remember(string request, double ms, string outcome)
        {
            lock (gate)
            {
                // The timestamp uses the round-trip "o" format in UTC.
                recent.Enqueue(new Entry { Request = request, Milliseconds = ms,
                    Outcome = outcome, Utc = DateTime.UtcNow.ToString("o") });
                while (recent.Count > RecentCapacity) recent.Dequeue();
            }
        }
        static string Describe(Message request, Func<Message, string> describe)
        {
            // If the caller's describe throws, the message kind is used instead.
            if (describe != null) try { return describe(request); } catch { }
            return request.Kind.ToString();
        }
        static string Quote(string value)
        {
            var text = new StringBuilder("\"");
            foreach (char c in value ?? "")
                if (c == '"' || c == '\\') { text.Append('\\').Append(c); }
                else if (c < ' ') text.Append("\\u").Append(((int)c).ToString("x4"));
                else text.Append(c);
            return text.Append('"').ToString();
        }

        sealed class Entry
        {
            internal string Request, Utc, Outcome;
            internal double Milliseconds;
        }
    }
}
