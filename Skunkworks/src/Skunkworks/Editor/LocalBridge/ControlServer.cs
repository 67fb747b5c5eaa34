/*
 * Accepts local named-pipe connections on a background thread and hands each connected client to a
 * thread-pool worker. The worker reads messages, requires a Hello handshake naming the protocol,
 * and enqueues each later request as a Work item. The owning thread drains that queue by calling
 * Pump, which runs the handler within a short time budget and completes the item's
 * TaskCompletionSource. The worker waits on that result, watching for a vanished client or the
 * wait limit, and then writes the reply. The queue, the queued counter and the client set are
 * shared across threads, with gate guarding clients and waiting; Start is called once, and Dispose
 * stops accepting, closes streams and completes leftover work.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using Skunkworks.Protocol;

namespace Skunkworks.Editor.LocalBridge
{
    internal sealed class ControlServer : IDisposable
    {
        internal readonly DispatchStatus Status;
        /// <summary>
        /// True before Start as well as after the accept thread has exited, for example after
        /// Dispose.
        /// </summary>
        internal bool ListenerStopped { get { return listener == null || !listener.IsAlive; } }
        /// <summary>
        /// Longest a client worker waits for its request to finish before giving up: 300000 ms is
        /// five minutes.
        /// </summary>
        internal const int MaxRequestWaitMs = 300000;
        const int ProbeIntervalMs = 50;
        const int MaxClients = 8;
        const string ProtocolName = WireSchema.Protocol;
        readonly string pipeName;
        readonly ConcurrentQueue<Work> queue = new ConcurrentQueue<Work>();
        readonly object gate = new object();
        readonly CancellationTokenSource shutdown = new CancellationTokenSource();
        readonly HashSet<NamedPipeServerStream> clients =
            new HashSet<NamedPipeServerStream>();
        /// <summary>
        /// The stream currently blocked waiting for a connection, kept so Dispose can close it and
        /// release the accept thread.
        /// </summary>
        NamedPipeServerStream waiting;
        Thread listener;
        /// <summary>
        /// Set to 1 only by Dispose; loops read it without the lock, and AcceptLoop also checks it
        /// under gate.
        /// </summary>
        int stopping;
        /// <summary>
        /// Incremented and decremented separately from the queue operations, so it can briefly
        /// differ from the real queue length; QueueDepth clamps it at zero.
        /// </summary>
        int queued;

        /// <summary>
        /// Peeking with a zero-size buffer only tests whether the pipe is still connected and
        /// consumes no data.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "PeekNamedPipe", SetLastError = true)]
        static extern bool PeekNamedPipe(SafePipeHandle pipe, IntPtr buffer, uint size, IntPtr read, out uint available, IntPtr left);

        internal ControlServer(string pipeName)
        {
            this.pipeName = pipeName;
            Status = new DispatchStatus(this);
        }
        internal int QueueDepth { get { return Math.Max(0, Volatile.Read(ref queued)); } }
        internal int ClientCount { get { lock (gate) return clients.Count; } }

        internal void Start()
        {
            if (listener != null) throw new InvalidOperationException("IPC already started.");
            listener = new Thread(AcceptLoop) { IsBackground = true, Name = "Skunkworks IPC" };
            listener.Start();
        }

        /// <summary>
        /// The handler sees only the request, and cleanup markers for closed clients release
        /// nothing.
        /// </summary>
        internal int Pump(Func<Message, Message> handler, int maximum)
        {
            return Pump((owner, request) => handler(request), owner => { }, maximum);
        }
        /// <summary>
        /// Runs queued work on the calling thread until maximum items are handled, about 4 ms have
        /// passed, or the queue is empty, and returns the count. A Work with a null Request is a
        /// cleanup marker from a closed client and calls releaseOwner with its owner id instead of
        /// the handler.
        /// </summary>
        internal int Pump(Func<string, Message, Message> handler, Action<string> releaseOwner,
            int maximum, Func<Message, string> describe = null)
        {
            var stopwatch = Stopwatch.StartNew();
            int handled = 0;
            // Time is checked only before each dequeue, so one long handler can overrun the
            // budget; a maximum of 0 dequeues nothing.
            while (handled < maximum && stopwatch.ElapsedMilliseconds < 4 && queue.TryDequeue(out Work work))
            {
                Interlocked.Decrement(ref queued);
                // State 0 is pending, 1 running and 2 finished or cancelled. If Serve has already
                // cancelled the item (0 to 2), it is skipped, so an expired request never runs.
                if (Interlocked.CompareExchange(ref work.State, 1, 0) != 0) continue;
                long start = Stopwatch.GetTimestamp();
                try
                {
                    if (work.Request == null) { releaseOwner(work.Owner); work.Done.TrySetResult(null); }
                    else work.Done.TrySetResult(handler(work.Owner, work.Request));
                }
                catch (Exception e)
                {
                    // A handler exception becomes a Fault reply, so the client still receives an
                    // answer with the same Id.
                    if (work.Request != null)
                        work.Done.TrySetResult(Fault(work.Request, e.Message));
                    else { SystemPaths.Log("ipc", "handle cleanup failed: " + e.Message); work.Done.TrySetResult(null); }
                }
                finally { Interlocked.Exchange(ref work.State, 2); }
                // Every path above has set the result, so reading it here does not block; cleanup
                // markers are not recorded.
                if (work.Request != null)
                    Status.RecordExecuted(work.Request, work.Done.Task.Result,
                        Stopwatch.GetTimestamp() - start, describe);
                handled++;
            }
            Status.RecordPump(stopwatch.Elapsed.TotalMilliseconds);
            return handled;
        }

        static Message Fault(Message request, string error)
        { return new Message(request.Id, MessageKind.Fault, Value.String(error)); }

        void AcceptLoop()
        {
            while (Volatile.Read(ref stopping) == 0)
            {
                NamedPipeServerStream stream = null;
                try
                {
                    // Each pass creates a fresh server instance with the same name; up to
                    // MaxClients instances may exist at once.
                    stream = new NamedPipeServerStream(pipeName, PipeDirection.InOut,
                        MaxClients, PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous);
                    lock (gate)
                    {
                        // Checking under gate means Dispose either finds this stream in waiting or
                        // the loop sees stopping and exits.
                        if (stopping != 0) { stream.Dispose(); break; }
                        waiting = stream;
                    }
                    // This blocks the accept thread; cancellation or disposal by Dispose throws
                    // into the catch below.
                    stream.WaitForConnectionAsync(shutdown.Token).GetAwaiter().GetResult();
                    lock (gate)
                    {
                        waiting = null;
                        if (stopping != 0) { stream.Dispose(); break; }
                        // Over the cap, the connection is closed right after it is accepted, with
                        // no reply.
                        if (clients.Count >= MaxClients)
                        { stream.Dispose(); continue; }
                        clients.Add(stream);
                    }
                    var connected = stream;
                    ThreadPool.QueueUserWorkItem(_ => Serve(connected));
                    // Cleared so the finally block does not dispose a stream that Serve now owns.
                    stream = null;
                }
                catch (Exception e)
                {
                    // Errors during shutdown end the loop quietly; any other error is logged, and
                    // the loop retries after 100 ms rather than spinning.
                    if (Volatile.Read(ref stopping) != 0) break;
                    SystemPaths.Log("ipc", e.Message);
                    Thread.Sleep(100);
                }
                finally { stream?.Dispose(); }
            }
        }

        /// <summary>
        /// Returns true only for a disposed stream or one of the three listed error codes from the
        /// peek. Any other error, or a missing kernel32 entry point, counts as still connected.
        /// </summary>
        static bool ClientGone(NamedPipeServerStream stream)
        {
            try
            {
                uint bytes;
                if (PeekNamedPipe(stream.SafePipeHandle,
                    IntPtr.Zero, 0, IntPtr.Zero, out bytes, IntPtr.Zero)) return false;
                switch (Marshal.GetLastWin32Error())
                {
                    case 232: case 109: case 233: return true;
                    default: return false;
                }
            }
            catch (ObjectDisposedException) { return true; }
            catch (Exception e) when (e is DllNotFoundException
                || e is EntryPointNotFoundException) { return false; }
        }

        void Serve(NamedPipeServerStream stream)
        {
            // A random id for each connection, returned in the Ready reply and passed with every
            // request so work can be tied to this client.
            string owner = Guid.NewGuid().ToString("N");
            try
            {
                bool negotiated = false;
                while (Volatile.Read(ref stopping) == 0)
                {
                    var request = Wire.Read(stream);
                    if (request.Kind == MessageKind.Hello)
                    {
                        // A second Hello, or one that is not exactly one string equal to
                        // ProtocolName, gets a Fault and ends the connection.
                        if (negotiated || request.Values.Length != 1
                            || request.Values[0].Kind != ValueKind.String
                            || request.Values[0].AsString() != ProtocolName)
                        { Wire.Write(stream, Fault(request, "Unsupported protocol handshake.")); return; }
                        negotiated = true;
                        Wire.Write(stream, new Message(request.Id, MessageKind.Ready,
                            Value.String(ProtocolName), Value.String(owner)));
                        continue;
                    }
                    if (!negotiated)
                    { Wire.Write(stream, Fault(request, "Hello handshake required.")); return; }
                    // A slot is reserved first; once 256 are counted, the request is refused with
                    // a Fault but the connection stays open.
                    if (Interlocked.Increment(ref queued) > 256)
                    {
                        Interlocked.Decrement(ref queued);
                        Wire.Write(stream, Fault(request, "IPC queue full."));
                        continue;
                    }
                    var work = new Work(request, owner);
                    queue.Enqueue(work);
                    var waiting = Stopwatch.StartNew();
                    // Polling every 50 ms lets a disconnect or shutdown be noticed while the
                    // request is still waiting in the queue.
                    while (!work.Done.Task.Wait(ProbeIntervalMs))
                    {
                        if (Volatile.Read(ref stopping) != 0) return;
                        bool gone = ClientGone(stream);
                        if (gone || waiting.ElapsedMilliseconds >= MaxRequestWaitMs)
                        {
                            // This succeeds only if Pump has not started the item, which then
                            // never runs. Otherwise the handler is running or finished, and the
                            // client is warned not to replay.
                            bool cancelled = Interlocked.CompareExchange(ref work.State, 2, 0) == 0;
                            Status.RecordUnanswered(request, cancelled, gone);
                            if (!gone)
                                Wire.Write(stream, Fault(request, cancelled
                                    ? "Request expired before execution; it will not run."
                                    : "Request still executing; do not replay mutations."));
                            return;
                        }
                    }
                    // No reply is written during shutdown, because Dispose has already closed the
                    // stream.
                    if (Volatile.Read(ref stopping) != 0) return;
                    Wire.Write(stream, work.Done.Task.Result);
                }
            }
            catch (Exception e)
            {
                // End-of-stream and IO errors are the normal way a client disconnects, so they are
                // not logged.
                if (Volatile.Read(ref stopping) == 0
                    && !(e is EndOfStreamException) && !(e is IOException))
                    SystemPaths.Log("ipc", e.Message);
            }
            finally
            {
                // Queues a cleanup marker so Pump calls releaseOwner for this owner on the owning
                // thread; this is skipped during shutdown, when Dispose drains the queue.
                if (Volatile.Read(ref stopping) == 0)
                {
                    Interlocked.Increment(ref queued);
                    queue.Enqueue(new Work(null, owner));
                }
                lock (gate) clients.Remove(stream);
                stream.Dispose();
            }
        }

        public void Dispose()
        {
            // The exchange makes every call after the first a no-op.
            if (Interlocked.Exchange(ref stopping, 1) != 0) return;
            shutdown.Cancel(); shutdown.Dispose();
            lock (gate)
            {
                try { waiting?.Dispose(); } catch { }
                foreach (var stream in clients)
                    try { stream.Dispose(); } catch { }
            }
            // Completing the leftover items here means their workers stop waiting at once:
            // requests get a Fault and markers get null.
            while (queue.TryDequeue(out Work work))
            {
                Interlocked.Decrement(ref queued);
                Interlocked.Exchange(ref work.State, 2);
                work.Done.TrySetResult(work.Request == null ? null : Fault(work.Request, "Runtime stopping."));
            }
        }

        /// <summary>
        /// One queued request or cleanup marker, whose State follows the 0/1/2 rule shared by Pump,
        /// Serve and Dispose.
        /// </summary>
        sealed class Work
        {
            internal readonly Message Request;
            internal readonly string Owner;
            internal int State;
            internal readonly TaskCompletionSource<Message>
                Done = new TaskCompletionSource<Message>();
            internal Work(Message request, string owner) { Request = request; Owner = owner; }
        }
    }
}
