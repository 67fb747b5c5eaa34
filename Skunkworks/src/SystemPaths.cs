/*
 * Resolves the installation root two levels above the Unity data folder and a per-account user
 * root at startup, creates the user-side folders, and loads a terminal launch configuration,
 * falling back to an empty executable if it is missing or fails to load. Initialize must run
 * first, because ChildEnvironment and Log read the values it sets. ChildEnvironment builds the
 * environment for spawned processes from the current one, these paths and the shell's own
 * additions. Log appends timestamped lines to one file per source and ignores any failure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Skunkworks.System;

/// <summary>Installation and user data layout, and the environment handed to child processes.</summary>
public static class SystemPaths
{
    /// <summary>Installation root.</summary>
    public static string Root { get; private set; }
    /// <summary>System folder under the installation root.</summary>
    public static string System { get { return Path.Combine(Root, "System"); } }
    /// <summary>Toolchain folder under the installation root.</summary>
    public static string Toolchain { get { return Path.Combine(Root, "Toolchain"); } }
    /// <summary>Database folder under the installation root.</summary>
    public static string Database { get { return Path.Combine(Root, "Database"); } }
    /// <summary>World data under the user root.</summary>
    public static string Worlds { get { return Path.Combine(UserRoot, "Worlds"); } }
    /// <summary>Alias of the installation root.</summary>
    public static string InstallRoot { get { return Root; } }
    /// <summary>Alias of the System folder.</summary>
    public static string SystemRoot { get { return System; } }
    /// <summary>Per-account writable state root.</summary>
    public static string UserRoot { get; private set; }
    /// <summary>Cache folder under the user root.</summary>
    public static string CacheRoot { get; private set; }
    /// <summary>Per-user temporary state.</summary>
    public static string TempRoot { get { return Path.GetTempPath(); } }
    /// <summary>Log folder under the user root.</summary>
    public static string Logs { get; private set; }
    /// <summary>Pipe name for this process.</summary>
    public static string UnityPipe { get; private set; }
    /// <summary>
    /// Set on every path through Initialize; ChildEnvironment calls Apply on it.
    /// </summary>
    internal static ShellLaunch Shell { get; private set; }

    /// <summary>Resolves data paths and the configured terminal.</summary>
    public static void Initialize()
    {
        // Goes up two levels from dataPath: for X/App/Game_Data the root is X.
        Root = Path.GetFullPath(Path.Combine(UnityEngine.Application.dataPath, "..", ".."));
        // The process id keeps pipe names apart when several instances run at once.
        UnityPipe = "skunkworks.unity." + Process.GetCurrentProcess().Id.ToString();
        string container = Environment.GetEnvironmentVariable("SKUNK_USER");
        // A relative SKUNK_USER is refused; an unset or empty one falls back to the local
        // application data folder.
        if (!string.IsNullOrEmpty(container) && !Path.IsPathRooted(container)) throw new ArgumentException("SKUNK_USER must be an absolute writable directory.");
        UserRoot = string.IsNullOrEmpty(container) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Skunkworks") : container;
        // When the local application data folder resolves to an empty string, Unity's persistent
        // data path is used instead.
        if (string.IsNullOrEmpty(container) && string.IsNullOrEmpty(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData))) UserRoot = UnityEngine.Application.persistentDataPath;
        UserRoot = Path.GetFullPath(UserRoot);
        CacheRoot = Path.Combine(UserRoot, "Cache");
        Logs = Path.Combine(UserRoot, "Logs");
        // CreateDirectory leaves existing folders alone, and Logs exists before the first Log call
        // below.
        foreach (string directory in new[] { UserRoot, CacheRoot, Logs, Worlds, Path.Combine(UserRoot, "Commands"), Path.Combine(UserRoot, "Terminal") }) Directory.CreateDirectory(directory);
        string configuration = Environment.GetEnvironmentVariable("SKUNK_TERMINAL_CONFIG");
        if (string.IsNullOrEmpty(configuration)) configuration = Path.Combine(UnityEngine.Application.streamingAssetsPath, "terminal.config");
        // A missing or unreadable configuration is logged rather than thrown, so Initialize still
        // completes with an empty executable.
        if (!File.Exists(configuration)) { Shell = new ShellLaunch { Executable = "" }; Log("terminal", "no terminal configuration: " + configuration); }
        else try { Shell = ShellLaunch.Load(configuration, Root, UserRoot); } catch (Exception error) { Shell = new ShellLaunch { Executable = "" }; Log("terminal", "configuration failed: " + error.Message); }
        // A startup script is provisioned only when the configuration names a startup file;
        // failures are logged.
        try { if (Shell.StartupFile.Length != 0) ShellStartup.EnsureScript(Shell.StartupTemplate, Shell.StartupFile); }
        catch (Exception error) { Log("skunkworks", "startup provisioning failed: " + error.Message); }
        Log("skunkworks", "root=" + Root + " pipe=" + UnityPipe);
    }

    /// <summary>Environment for child processes, with the toolchain first on PATH.</summary>
    public static IDictionary ChildEnvironment()
    {
        // Keys are case-insensitive, so inherited variables differing only in case collapse to one
        // entry, and the last one read wins.
        Dictionary<string, string> environment = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (DictionaryEntry entry in Environment.GetEnvironmentVariables()) environment[(string)entry.Key] = (string)entry.Value;
        environment["SKUNK_ROOT"] = Root;
        environment["SKUNK_SYSTEM"] = System;
        environment["SKUNK_TOOLCHAIN"] = Toolchain;
        environment["SKUNK_DATABASE"] = Database;
        environment["SKUNK_WORLDS"] = Worlds;
        environment["SKUNK_UNITY_PIPE"] = UnityPipe;
        environment["SKUNK_LOGS"] = Logs;
        environment["SKUNK_USER"] = UserRoot;
        environment["SKUNK_CACHE"] = CacheRoot;
        environment["SKUNK_TEMP"] = TempRoot;
        // SKUNK_DATA is kept if inherited, while the SKUNK values above are always overwritten.
        if (!environment.ContainsKey("SKUNK_DATA")) environment["SKUNK_DATA"] = Path.Combine(UserRoot, "Data");
        string toolchain = Path.Combine(Toolchain, "msys64", "usr", "bin") + ";" + Path.Combine(Toolchain, "python") + ";" + Path.Combine(Toolchain, "git", "cmd") + ";"
            + Path.Combine(Toolchain, "dotnet") + ";" + Path.Combine(Toolchain, "cmake", "bin");
        string ambient = environment.TryGetValue("PATH", out string inherited) ? inherited : "";
        // SKUNK_HOST_PATH set to 0 replaces the inherited PATH with the Windows System32 folder
        // alone.
        if (environment.TryGetValue("SKUNK_HOST_PATH", out string hostPath) && hostPath == "0") ambient = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32");
        HashSet<string> segments = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        List<string> ordered = new List<string>();
        // Keeps the first occurrence of each entry, ignoring case, and drops blanks, so toolchain
        // folders stay ahead of any duplicates in the inherited PATH; "a;;A;b" becomes "a;b".
        foreach (string segment in (toolchain + ";" + ambient).Split(';')) if (!string.IsNullOrWhiteSpace(segment) && segments.Add(segment)) ordered.Add(segment);
        environment["PATH"] = string.Join(";", ordered.ToArray());
        // Runs after the built-in values so its changes take precedence, except TERM, which is set
        // last.
        Shell.Apply(environment);
        environment["TERM"] = "xterm-256color";
        return environment;
    }

    public static void Log(string source, string message)
    {
        // The lock serializes appends within this process. Any failure is swallowed, including a
        // call made before Initialize, when Logs is null and Path.Combine throws.
        try { lock (logGate) File.AppendAllText(Path.Combine(Logs, source + ".log"), DateTimeOffset.Now.ToString("o") + " [" + source + "] " + message + Environment.NewLine); }
        catch { }
    }

    private static readonly object logGate = new object();
}
