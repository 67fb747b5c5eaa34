/*
 * Drives the terminal root through a booted player to check the shell's full life. Input typed
 * through the terminal instance or through TerminalHost reaches /bin/sh. Snapshot and History show
 * its output, Resize reaches stty, and StopShell and Restart change the process id. Exit codes and
 * startup diagnostics appear in Status and StartupState. Config writes a private configuration
 * whose startup template reports through SKUNK_STARTUP_STATUS. Other tests load ShellLaunch
 * directly to check path expansion, environment merging and refused configurations.
 */
using System;
using System.Collections;
using System.IO;
using Skunkworks.Protocol;
using Skunkworks.System;
using Xunit;

public class TerminalTests
{
    /// <summary>A terminal configuration for /bin/sh in a folder of its own, with a startup template.</summary>
    static string Config(string template, string body = "")
    {
        // A fresh temporary folder per call keeps configurations and their env.sh files apart
        // between tests.
        var folder = Directory.CreateTempSubdirectory("skunk-config").FullName;
        File.WriteAllText(Path.Combine(folder, "startup.sh"), template);
        // The optional body is spliced in before the startup element. The startup file is an
        // absolute path inside the same folder, while the template is named relative to it.
        File.WriteAllText(Path.Combine(folder, "terminal.config"),
            "<terminal executable=\"/bin/sh\" arguments=\"-i\">" + body +
            "<startup variable=\"ENV\" statusVariable=\"SKUNK_STARTUP_STATUS\" template=\"startup.sh\" file=\"" + Path.Combine(folder, "env.sh") + "\" /></terminal>");
        // Callers hand this path to Booted.
        return Path.Combine(folder, "terminal.config");
    }

    /// <summary>
    /// Waits until Status begins with "Running" and returns that status text.
    /// </summary>
    static string Running(Client client, Value terminal)
    {
        return Client.Poll(() => client.Text(terminal, "Status"), status => status.StartsWith("Running"));
    }

    [Fact]
    public void TextAndSendReachTheShellAndSnapshotShowsItsOutput()
    {
        using var player = new Booted();
        var result = player.Run(() =>
        {
            using var client = Client.For("terminal", out var terminal);
            Running(client, terminal);
            // The quotes split the word, so the echoed command line itself never contains "hello"
            // and only the shell's output can satisfy the snapshot check below.
            client.Text(terminal, "Text", Value.String("echo hel''lo\r"));
            // Resolves the TerminalHost type so that its Send is tested as a second input path
            // beside the instance's Text.
            var host = client.Expect(client.Send(MessageKind.Type, Value.String("Skunkworks.System.TerminalHost")));
            client.Text(host, "Send", Value.String("echo wor''ld\r"));
            Client.Poll(() => client.Text(terminal, "Snapshot"), text => text.Contains("hello") && text.Contains("world"));
            // StartupState starts as Pending and is expected to settle on Ready.
            return Client.Poll(() => client.Get(terminal, "StartupState").AsString(), state => state != "Pending");
        });
        Assert.Equal("Ready", result);
    }

    [Fact]
    public void HistoryHoldsWhatScrolledOff()
    {
        using var player = new Booted();
        var history = player.Run(() =>
        {
            using var client = Client.For("terminal", out var terminal);
            Running(client, terminal);
            // Prints row0 through row79, more rows than stay on screen, so the earliest rows must
            // scroll into History.
            client.Text(terminal, "Text", Value.String("i=0; while [ $i -lt 80 ]; do echo row$i; i=$((i+1)); done\r"));
            Client.Poll(() => client.Text(terminal, "Snapshot"), text => text.Contains("row79"));
            return client.Text(terminal, "History");
        });
        // History keeps the rows that scrolled off, and row79, still visible in Snapshot, is not
        // in it.
        Assert.Contains("row0\nrow1\n", history);
        Assert.DoesNotContain("row79", history);
    }

    [Fact]
    public void ResizeReachesTheShell()
    {
        using var player = new Booted();
        player.Run(() =>
        {
            using var client = Client.For("terminal", out var terminal);
            Running(client, terminal);
            // Arguments are columns then rows, and stty size prints rows then columns, hence "24
            // 80".
            client.Text(terminal, "Resize", Value.Int32(80), Value.Int32(24));
            // The command is retyped on every round, and the inner Poll, whose predicate is always
            // true, serves only as a pause before the snapshot is read.
            Client.Poll(() => { client.Text(terminal, "Text", Value.String("stty size\r")); Client.Poll(() => "", _ => true, 200); return client.Text(terminal, "Snapshot"); },
                text => text.Contains("24 80"));
            return "";
        });
    }

    [Fact]
    public void StopShellThenRestartStartsANewShell()
    {
        using var player = new Booted();
        var states = player.Run(() =>
        {
            using var client = Client.For("terminal", out var terminal);
            Running(client, terminal);
            // The first shell's id, compared later with the restarted shell's.
            var first = client.Get(terminal, "ShellProcessId").AsInt32();
            client.Text(terminal, "StopShell");
            var stopped = Client.Poll(() => client.Text(terminal, "Status"), status => status.StartsWith("Stopped"));
            client.Text(terminal, "Restart");
            Running(client, terminal);
            var second = client.Get(terminal, "ShellProcessId").AsInt32();
            // Checks that both ids are nonzero and differ, so Restart really launched a new
            // process.
            return stopped + "|" + (first != 0 && second != 0 && first != second);
        });
        Assert.Equal("Stopped: Shell stopped|True", states);
    }

    [Fact]
    public void ShellThatExitsIsReportedWithItsCode()
    {
        using var player = new Booted();
        var status = player.Run(() =>
        {
            using var client = Client.For("terminal", out var terminal);
            Running(client, terminal);
            // The expected status carries the shell's exit code, 3.
            client.Text(terminal, "Text", Value.String("exit 3\r"));
            return Client.Poll(() => client.Text(terminal, "Status"), text => !text.StartsWith("Running"));
        });
        Assert.Equal("Exited: shell exited: 3", status);
    }

    [Fact]
    public void StartupThatFailsReportsItsDiagnostic()
    {
        // The template writes a two-line status file through a temporary name and mv, so the file
        // appears complete. The test expects state Failed, with the line after "failed" as the
        // diagnostic.
        var config = Config("printf 'failed\\nno toolchain\\n' > \"$SKUNK_STARTUP_STATUS.tmp\" && mv \"$SKUNK_STARTUP_STATUS.tmp\" \"$SKUNK_STARTUP_STATUS\"\n");
        using var player = new Booted(config);
        var startup = player.Run(() =>
        {
            using var client = Client.For("terminal", out var terminal);
            Client.Poll(() => client.Get(terminal, "StartupState").AsString(), state => state == "Failed");
            return client.Get(terminal, "StartupDiagnostic").AsString();
        });
        Assert.Equal("no toolchain\n", startup);
    }

    [Fact]
    public void MissingOrInvalidConfigurationStartsNothing()
    {
        // A configuration path that does not exist leaves the shell Stopped and sets the
        // diagnostic naming SKUNK_TERMINAL_CONFIG.
        using (var player = new Booted(Path.Combine(Path.GetTempPath(), "absent-terminal.config")))
        {
            Assert.Equal(ShellState.Stopped, TerminalHost.State);
            Assert.Equal("No terminal configuration; set SKUNK_TERMINAL_CONFIG", TerminalHost.Diagnostic);
        }
        // An environment name containing '=' makes loading fail, which is logged under "terminal",
        // and no shell process is started.
        var invalid = Config("", "<environment name=\"A=B\" value=\"x\" />");
        using (var player = new Booted(invalid))
        {
            Assert.Contains("configuration failed: Invalid environment name.", player.Log("terminal"));
            Assert.Equal(0, TerminalHost.ShellProcessId);
            Assert.Equal(ShellState.Stopped, TerminalHost.State);
        }
    }

    [Fact]
    public void ShellLaunchExpandsAndRefuses()
    {
        // Read by the %SKUNK_TEST_TOOL% expansion in the executable below.
        Environment.SetEnvironmentVariable("SKUNK_TEST_TOOL", "tool");
        var folder = Directory.CreateTempSubdirectory("skunk-launch").FullName;
        var path = Path.Combine(folder, "terminal.config");
        File.WriteAllText(path, "<terminal executable=\"bin/%SKUNK_TEST_TOOL%\" arguments=\"{user}/a\"><environment name=\"HOME\" value=\"{root}/home\" />" +
            "<path value=\"{root}/extra\" /><startup variable=\"ENV\" template=\"s.sh\" file=\"{user}/s.sh\" /></terminal>");
        // With root /root0 and user /user0, "bin/%SKUNK_TEST_TOOL%" becomes /root0/bin/tool,
        // "{user}/a" becomes /user0/a, and the template resolves against the configuration's
        // folder.
        var launch = ShellLaunch.Load(path, "/root0", "/user0");
        Assert.Equal("/root0/bin/tool", launch.Executable);
        Assert.Equal("/user0/a", launch.Arguments);
        Assert.Equal(Path.Combine(folder, "s.sh"), launch.StartupTemplate);
        Assert.Equal("/user0/s.sh", launch.StartupFile);
        // Apply prepends path entries with ';', so /root0/extra goes before the existing /usr/bin,
        // and it sets the startup variable ENV to the startup file.
        var target = new Hashtable { { "PATH", "/usr/bin" } };
        launch.Apply(target);
        Assert.Equal("/root0/home", target["HOME"]);
        Assert.Equal("/root0/extra;/usr/bin", target["PATH"]);
        Assert.Equal("/user0/s.sh", target["ENV"]);

        // The refused cases are a root element other than terminal, a blank executable,
        // environment names that differ only in case, and a relative startup file.
        foreach (var refused in new[] { "<shell executable=\"/bin/sh\" />", "<terminal executable=\" \" />",
            "<terminal executable=\"/bin/sh\"><environment name=\"A\" value=\"1\" /><environment name=\"a\" value=\"2\" /></terminal>",
            "<terminal executable=\"/bin/sh\"><startup variable=\"ENV\" template=\"s.sh\" file=\"relative.sh\" /></terminal>" })
        {
            File.WriteAllText(path, refused);
            Assert.ThrowsAny<Exception>(() => ShellLaunch.Load(path, "/root0", "/user0"));
        }
    }

    [Fact]
    public void ChildEnvironmentPutsToolchainFirstAndTermLast()
    {
        // The configuration asks for TERM=dumb and adds /opt/first, so the test checks which
        // values win.
        var config = Config("", "<environment name=\"TERM\" value=\"dumb\" /><path value=\"/opt/first\" />");
        using var player = new Booted(config);
        var environment = SystemPaths.ChildEnvironment();
        // Entries are ';'-separated, with configured paths first, then the toolchain's
        // msys64/usr/bin, and the inherited PATH last.
        var path = ((string)environment["PATH"]).Split(';');
        Assert.Equal("/opt/first", path[0]);
        Assert.Equal(Path.Combine(SystemPaths.Toolchain, "msys64", "usr", "bin"), path[1]);
        Assert.Equal(Environment.GetEnvironmentVariable("PATH"), path[path.Length - 1]);
        // The configured dumb value is overridden.
        Assert.Equal("xterm-256color", environment["TERM"]);
        Assert.Equal(SystemPaths.UnityPipe, environment["SKUNK_UNITY_PIPE"]);
    }
}
