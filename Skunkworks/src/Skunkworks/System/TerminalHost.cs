/*
 * Keeps at most one terminal transport in a static field and exposes start, stop, restart, input
 * and resize operations on it, each returning a status string. Start builds the transport from
 * SystemPaths, starts the view on it, and only then asks it to launch the shell. Stop tears down
 * the view before the transport. While no transport exists, the read-only properties return idle
 * defaults and most commands do nothing, but Text throws. TerminalControl is an instance facade
 * that forwards to TerminalView and to these statics.
 */
using System;
using UnityEngine.InputSystem;

namespace Skunkworks.System
{
    /// <summary>Long-lived machine services, independent of visibility/focus.</summary>
    public static class TerminalHost
    {
        static TerminalTransport transport;
        /// <summary>
        /// Reported as Diagnostic while stopped; Start overwrites it when no shell executable is
        /// configured.
        /// </summary>
        static string idle = "Terminal stopped";

        /// <summary>Downstream control/observe hook, present even while the
        /// terminal is stopped:
        ///
        ///     TerminalHost.Start();
        ///     var screen = TerminalHost.Controller.Snapshot();
        /// </summary>
        public static TerminalControl Controller { get; } = new TerminalControl();

        public static ShellState State => transport?.State ?? ShellState.Stopped;
        public static int ShellProcessId => transport?.ProcessId ?? 0;
        public static string Diagnostic => transport?.Diagnostic ?? idle;
        public static string StartupState => transport?.StartupState ?? "None";
        public static string StartupDiagnostic => transport?.StartupDiagnostic ?? "";

        /// <summary>
        /// Returns the screen text of the transport's latest snapshot, or an empty string while
        /// stopped.
        /// </summary>
        public static string Snapshot() => transport?.Latest.Screen ?? "";

        public static string Start()
        {
            if (transport != null) return "terminal already started";
            var launch = SystemPaths.Shell;
            if (launch.Executable.Length == 0) return idle = "No terminal configuration; set SKUNK_TERMINAL_CONFIG";
            transport = new TerminalTransport(
                launch.Executable, SystemPaths.UserRoot, SystemPaths.ChildEnvironment(), SystemPaths.Log,
                launch.Arguments, launch.StartupVariable, launch.StatusVariable);
            // If the view fails to start, the transport is disposed and cleared before rethrowing,
            // so a later Start tries again instead of reporting that the terminal is already
            // started.
            try { TerminalView.Start(transport); }
            catch { transport.Dispose(); transport = null; throw; }
            // The shell is launched through Restart only after the view is attached.
            transport.Restart();
            return "terminal started";
        }

        public static string Restart()
        {
            if (transport == null) return Start();
            transport.Restart();
            return "shell restart requested";
        }

        /// <summary>
        /// Returns the same reply whether or not a shell was running.
        /// </summary>
        public static string StopShell()
        {
            transport?.StopShell();
            return "shell stop requested";
        }

        public static string Stop()
        {
            TerminalView.Stop();
            var old = transport;
            // The field is cleared before Dispose, so anything read during disposal already sees
            // the stopped defaults.
            transport = null;
            old?.Dispose();
            return "terminal stopped";
        }

        public static string Text(string text)
        {
            // Unlike the other commands, sending text while stopped is an error rather than a
            // no-op.
            if (transport == null) throw new InvalidOperationException("Terminal stopped");
            transport.Send(text);
            return "ok";
        }

        /// <summary>Raw terminal bytes for the open shell, for example
        /// "\x1bOP" for F1.</summary>
        public static string Send(string terminalBytes) => Text(terminalBytes);

        public static string Resize(int columns, int rows)
        {
            // Only requests a size; while stopped the request is dropped, but the reply is the
            // same.
            transport?.RequestSize(columns, rows);
            return "resize requested";
        }
        public static string History() => transport?.History() ?? "";
    }

    /// <summary>Downstream facade over the singleton terminal.</summary>
    public sealed class TerminalControl
    {
        public bool Visible => TerminalView.Visible;
        public bool InputOwned => TerminalView.InputOwned;
        public int Columns => TerminalView.Columns;
        public int Rows => TerminalView.Rows;
        public int PointSize => TerminalView.PointSize;
        public float CellWidth => TerminalView.CellWidth;
        public float CellHeight => TerminalView.CellHeight;
        public ShellState State => TerminalHost.State;
        public int ShellProcessId => TerminalHost.ShellProcessId;
        public string Diagnostic => TerminalHost.Diagnostic;
        public string StartupState => TerminalHost.StartupState;
        public string StartupDiagnostic => TerminalHost.StartupDiagnostic;

        public string Show() => TerminalView.Show();
        public string Hide() => TerminalView.Hide();
        public string Focus() => TerminalView.Focus();
        public string Blur() => TerminalView.Blur();
        public string SetBounds(float x, float y, float width, float height) => TerminalView.SetBounds(x, y, width, height);
        public string RegisterGameplayMap(InputActionMap map) => TerminalView.RegisterGameplayMap(map);
        public string UnregisterGameplayMap(InputActionMap map) => TerminalView.UnregisterGameplayMap(map);
        public string SetScale(float scale) => TerminalView.SetScale(scale);
        public string SetFontFile(string path) => TerminalView.SetFontFile(path);
        public string SetFallbackFontFiles(string[] paths) => TerminalView.SetFallbackFontFiles(paths);
        public string ResetFont() => TerminalView.ResetFont();
        public string Snapshot() => TerminalHost.Snapshot();
        public string Restart() => TerminalHost.Restart();
        public string StopShell() => TerminalHost.StopShell();
        public string Text(string text) => TerminalHost.Text(text);
        public string Resize(int columns, int rows) => TerminalHost.Resize(columns, rows);
        public string History() => TerminalHost.History();
        /// <summary>
        /// Gives State alone, or State followed by the Diagnostic. While stopped, Diagnostic is the
        /// idle text, giving "Stopped: Terminal stopped" unless Start changed it.
        /// </summary>
        public string Status() => State + (Diagnostic.Length == 0 ? "" : ": " + Diagnostic);
    }
}
