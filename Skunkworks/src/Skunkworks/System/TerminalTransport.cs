/*
 * Runs one shell process under a background supervisor thread and mirrors its output into an ANSI
 * screen model that callers read as immutable snapshots. Public methods only record intent under
 * `gate` (bump `revision`, set `wanted` or the requested size) and signal `wake`. The worker loop
 * in Run compares the revision it last applied with the current one, closes and restarts the shell
 * as needed, then polls startup progress, exit, I/O errors and resizes. Output arrives through the
 * Receive callback, which feeds the screen under `screenGate`, republishes the snapshot and writes
 * back any replies the screen queues. Dispose only asks the worker to stop; the worker's finally
 * block closes the shell and disposes `wake`.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace Skunkworks.System {
    internal sealed class TerminalTransport : IDisposable {
        /// <summary>
        /// `gate` guards process control and status fields; `screenGate` guards `screen` and
        /// `latest`, so snapshot readers never wait behind process start or shutdown.
        /// </summary>
        private readonly object gate = new object();
        private readonly object screenGate = new object();
        private readonly Thread worker;
        private readonly AutoResetEvent wake = new AutoResetEvent(false);
        private readonly AnsiScreen screen = new AnsiScreen(120, 40);
        private readonly string executable;
        private readonly string directory;
        private readonly string arguments;
        private readonly string startupVariable;
        private readonly string statusVariable;
        private readonly IDictionary environment;
        private ShellStartup startup;
        private string startupState = "None";
        private string startupDiagnostic = "";
        /// <summary>
        /// Incremented each time a poll reports "Failed", so a caller can spot a new startup
        /// failure by comparing this counter with the value it saw before.
        /// </summary>
        private int startupFailureRevision;
        private readonly Action<string, string> log;
        private ShellProcess shell;
        private ShellState state;
        private bool stopping;
        private bool wanted;
        private bool finished;
        /// <summary>
        /// Counts every Restart, StopShell and Dispose request; the worker treats any change as
        /// work to do, however many requests piled up.
        /// </summary>
        private int revision;
        /// <summary>
        /// Read and written only on the worker thread, as are `appliedColumns`, `appliedRows` and
        /// `startup`, so they need no lock.
        /// </summary>
        private int appliedRevision;
        private int processId;
        private Snapshot latest = new Snapshot(string.Empty, 0, 0);
        private string diagnostic = string.Empty;
        private int requestedColumns = 120;
        private int requestedRows = 40;
        private int appliedColumns = 120;
        private int appliedRows = 40;
        public string StartupState { get { lock (gate) return startupState; } }
        public string StartupDiagnostic { get { lock (gate) return startupDiagnostic; } }
        public int StartupFailureRevision { get { lock (gate) return startupFailureRevision; } }
        public ShellState State { get { lock (gate) return state; } }
        public int ProcessId { get { lock (gate) return processId; } }
        public string Diagnostic { get { lock (gate) return diagnostic; } }
        public Snapshot Latest { get { lock (screenGate) return latest; } }

        public TerminalTransport(string executable, string directory, IDictionary environment, Action<string, string> log,
            string arguments = "", string startupVariable = "", string statusVariable = "") {
            this.executable = executable; this.directory = directory; this.arguments = arguments;
            this.startupVariable = startupVariable; this.statusVariable = statusVariable;
            this.environment = new Hashtable(environment); this.log = log;
            // Renders the blank screen so `Latest` carries full dimensions and cells before any
            // output. No shell starts here: `revision` and `appliedRevision` both begin at 0, so
            // the worker idles until Restart.
            Feed("");
            // A background thread does not keep the host process alive on exit.
            worker = new Thread(Run) { IsBackground = true, Name = "Skunkworks shell supervisor" };
            worker.Start();
        }

        // NUL-separated environment block, sorted case-insensitively and
        // terminated by an empty item.
        internal static string EnvironmentBlock(IDictionary source) {
            // Case-insensitive keys leave only one entry per name; when names differ only in case,
            // which value survives depends on the source's enumeration order. Null values become
            // empty strings. Example: {PATH=a} yields "PATH=a\0\0", and an empty source yields
            // "\0\0".
            SortedDictionary<string, string> values = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (DictionaryEntry entry in source) {
                string key = entry.Key.ToString();
                string value = entry.Value == null ? "" : entry.Value.ToString();
                if (key.IndexOf('\0') >= 0 || value.IndexOf('\0') >= 0) throw new ArgumentException("Environment contains NUL");
                values[key] = value;
            }
            StringBuilder builder = new StringBuilder();
            foreach (KeyValuePair<string, string> pair in values)
                builder.Append(pair.Key).Append('=').Append(pair.Value).Append('\0');
            if (values.Count == 0) builder.Append('\0');
            return builder.Append('\0').ToString();
        }

        /// <summary>
        /// Throws once stopped. Otherwise the worker closes any current shell and starts a new one;
        /// the state reads Starting when no process id is known, else Restarting.
        /// </summary>
        public void Restart() {
            lock (gate) {
                if (stopping || finished) throw new InvalidOperationException("Terminal has stopped");
                wanted = true; revision++; state = processId == 0 ? ShellState.Starting : ShellState.Restarting;
                diagnostic = "Starting shell...";
                wake.Set();
            }
        }
        /// <summary>
        /// Ignored once stopped; the worker closes the shell and reports Stopped on its next pass.
        /// </summary>
        public void StopShell() {
            lock (gate) {
                if (stopping || finished) return;
                wanted = false; revision++; wake.Set();
            }
        }
        /// <summary>
        /// Holding `gate` while writing means CloseShell cannot detach and dispose this shell until
        /// the write returns.
        /// </summary>
        public void Send(string text) {
            lock (gate) {
                if (stopping || state != ShellState.Running || shell == null)
                    throw new InvalidOperationException("Shell is not running; use Restart shell");
                shell.Send(text);
            }
        }
        /// <summary>
        /// Validation runs before the stop check, so a bad size throws even after Dispose. The
        /// worker applies the size to the process and the screen on its next pass.
        /// </summary>
        public void RequestSize(int columns, int rows) {
            AnsiScreen.ValidateSize(columns, rows);
            lock (gate) {
                if (stopping || finished) return;
                requestedColumns = columns; requestedRows = rows;
                wake.Set();
            }
        }
        public string History() { lock (screenGate) return screen.History(); }

        /// <summary>
        /// Repeated calls do nothing, and this does not wait for the worker to finish.
        /// </summary>
        public void Dispose() {
            lock (gate) {
                if (stopping || finished) return;
                stopping = true; wanted = false; revision++; wake.Set();
            }
        }

        private void Run() {
            try {
                while (true) {
                    try {
                        int target; bool keep; int columns, rows;
                        // Copy the request under the lock, then work outside it, so a slow process
                        // start never blocks callers.
                        lock (gate) {
                            if (stopping) break;
                            target = revision; keep = wanted; columns = requestedColumns; rows = requestedRows;
                        }
                        if (target != appliedRevision) {
                            CloseShell(); appliedRevision = target;
                            if (!keep) {
                                Notice("[shell stopped; use Restart shell]");
                                SetState(ShellState.Stopped, "Shell stopped");
                            }
                            else {
                                try {
                                    Notice("[starting shell]");
                                    startup = new ShellStartup(environment, directory, startupVariable, statusVariable);
                                    lock (gate) { startupState = startup.State; startupDiagnostic = ""; }
                                    ShellProcess next = new ShellProcess(executable, directory,
                                        EnvironmentBlock(startup.Environment), columns, rows, Receive, arguments);
                                    bool applied;
                                    lock (gate) {
                                        // If another request arrived while the process was
                                        // starting, the new process is discarded; the next pass
                                        // acts on the newer revision.
                                        applied = target == revision && !stopping;
                                        if (applied) { shell = next; processId = next.ProcessId; state = ShellState.Running; diagnostic = ""; }
                                    }
                                    if (!applied) next.Dispose();
                                    else { appliedColumns = columns; appliedRows = rows; SafeLog("shell started pid=" + next.ProcessId); }
                                }
                                catch (Exception problem) {
                                    Notice("[shell failed] " + problem.Message + "\r\nUse Restart shell or Ctrl+Shift+F5.");
                                    // Passing `target` lets SetState drop this failure if a newer
                                    // request has already changed `revision`.
                                    SetState(ShellState.Failed, problem.Message, target);
                                }
                            }
                        }
                        ShellProcess current; lock (gate) current = shell;
                        if (current != null) {
                            // When Poll returns true, the new startup state and diagnostic are
                            // published under `gate` and reported.
                            if (startup != null && startup.Poll()) {
                                lock (gate) {
                                    startupState = startup.State;
                                    startupDiagnostic = startup.Diagnostic;
                                    if (startupState == "Failed") startupFailureRevision++;
                                }
                                if (startup.State == "Failed")
                                    Notice("[startup program failed] " + startup.Diagnostic);
                                else
                                    SafeLog("startup program ready");
                            }
                            int exit;
                            // An exit, an I/O error and a resize are mutually exclusive per pass;
                            // a resize waits until the shell is known to be alive.
                            if (current.TryExit(out exit)) {
                                CloseShell();
                                Notice("[shell exited: " + exit + "]\r\nUse Restart shell or Ctrl+Shift+F5.");
                                SetState(ShellState.Exited, "shell exited: " + exit, target);
                            }
                            else if (current.Error.Length != 0) {
                                string problem = current.Error; CloseShell();
                                Notice("[terminal I/O failed] " + problem);
                                SetState(ShellState.Failed, problem, target);
                            }
                            else if (columns != appliedColumns || rows != appliedRows) {
                                current.Resize(columns, rows); appliedColumns = columns; appliedRows = rows;
                            }
                        }
                        // The screen follows the requested size even when no shell is running.
                        lock (screenGate) {
                            if (screen.Columns != columns || screen.Rows != rows) { screen.Resize(columns, rows); Capture(); }
                        }
                        // Returns early when signalled, otherwise after 25 ms, which bounds how
                        // often exit and startup are polled.
                        wake.WaitOne(25);
                    }
                    catch (Exception problem) {
                        CloseShell();
                        Notice("[terminal failed] " + problem.Message);
                        SetState(ShellState.Failed, problem.Message);
                        wake.WaitOne(25);
                    }
                }
            }
            catch (Exception problem) {
                Notice("[terminal failed] " + problem.Message);
                SetState(ShellState.Failed, problem.Message); return;
            }
            finally {
                CloseShell();
                // `wake` is disposed under `gate` together with setting `finished`. Every caller
                // that signals it first checks `finished` under the same lock, so none can signal
                // a disposed event.
                lock (gate) { finished = true; if (stopping) state = ShellState.Stopped; wake.Dispose(); }
            }
        }

        /// <summary>
        /// An `expected` of -1 applies unconditionally. Otherwise a stale result is dropped: a
        /// failure for revision 3 reported after Restart moved to 4 leaves the state at Restarting.
        /// </summary>
        private void SetState(ShellState value, string message, int expected = -1) {
            lock (gate) {
                if (expected >= 0 && expected != revision) return;
                state = value; diagnostic = message; processId = 0;
            }
            SafeLog(value + ": " + message);
        }
        private void CloseShell() {
            ShellProcess current;
            // The shell is detached under the lock so Send and Receive see null at once; disposal
            // happens outside the lock and its errors are only logged.
            lock (gate) { current = shell; shell = null; processId = 0; }
            try { if (current != null) current.Dispose(); } catch (Exception problem) { SafeLog("Cleanup: " + problem.Message); }
            if (startup != null) { startup.Dispose(); startup = null; }
        }
        /// <summary>
        /// Called with shell output; `count` limits how much of `text` is consumed.
        /// </summary>
        private void Receive(char[] text, int count) {
            string[] replies;
            lock (screenGate) { screen.Feed(text, count); Capture(); replies = screen.DrainReplies(); }
            // Replies are written after leaving `screenGate`, so the screen lock is never held
            // during a write to the process; they are skipped if the shell has already been
            // detached.
            ShellProcess current; lock (gate) current = shell;
            foreach (string reply in replies) {
                try { if (current != null) current.Send(reply); } catch (Exception problem) { SafeLog(problem.Message); }
            }
        }
        private void Feed(string text) { lock (screenGate) { screen.Feed(text.ToCharArray(), text.Length); Capture(); } }
        /// <summary>
        /// Writes the message into the screen through Recover, republishes the snapshot and also
        /// logs it.
        /// </summary>
        private void Notice(string message) { lock (screenGate) { screen.Recover(message); Capture(); } SafeLog(message); }
        /// <summary>
        /// Must run under `screenGate`. Cells are stored row-major at row * Columns + col; on a
        /// 120x40 screen that makes 4800 cells, and cell (5, 2) sits at index 245.
        /// </summary>
        private void Capture() {
            TerminalCell[] cells = new TerminalCell[screen.Columns * screen.Rows];
            for (int row = 0; row < screen.Rows; row++)
                for (int col = 0; col < screen.Columns; col++) cells[row * screen.Columns + col] = screen.Cell(col, row);
            latest = new Snapshot(screen.Render(), screen.CursorX, screen.CursorY, "",
                screen.CursorVisible, screen.ApplicationCursor, screen.BracketedPaste, "", null, screen.Columns, screen.Rows, cells, screen.Alternate);
        }
        /// <summary>
        /// Logger exceptions are swallowed so a failing log callback cannot end the supervisor
        /// loop.
        /// </summary>
        private void SafeLog(string message) { try { if (log != null) log("terminal", message); } catch { } }

        /// <summary>
        /// Immutable; null arrays are replaced with empty ones. Capture always passes an empty
        /// Error and RichText and no background runs.
        /// </summary>
        internal sealed class Snapshot {
            public readonly string Screen; public readonly string Error;
            public readonly string RichText; public readonly BackgroundRun[] Backgrounds;
            public readonly int X, Y, Columns, Rows; internal readonly TerminalCell[] Cells;
            public readonly bool CursorVisible, ApplicationCursor, BracketedPaste;
            public readonly bool Alternate;
            public Snapshot(string screen, int x, int y, string error = "", bool visible = true,
                    bool applicationCursor = false, bool bracketedPaste = false, string richText = "",
                    BackgroundRun[] backgrounds = null, int columns = 0, int rows = 0, TerminalCell[] cells = null,
                    bool alternate = false) {
                Screen = screen; X = x; Y = y; Error = error; CursorVisible = visible;
                ApplicationCursor = applicationCursor; BracketedPaste = bracketedPaste;
                RichText = richText; Backgrounds = backgrounds ?? new BackgroundRun[0];
                Columns = columns; Rows = rows; Cells = cells ?? new TerminalCell[0];
                Alternate = alternate;
            }
        }
    }
}
