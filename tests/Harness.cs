using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Skunkworks.Protocol;
using UnityEngine;

/// <summary>
/// A player booted as the example boots it: Main on a GameObject, frames run on the test's thread,
/// a fresh user folder, and optionally another terminal configuration.
/// </summary>
sealed class Booted : IDisposable
{
    public readonly string User = Path.Combine(Path.GetTempPath(), "skunk-tests", Guid.NewGuid().ToString("N"));
    public readonly GameObject Host;

    public Booted(string terminalConfig = null)
    {
        Environment.SetEnvironmentVariable("SKUNK_USER", User);
        Environment.SetEnvironmentVariable("SKUNK_TERMINAL_CONFIG", terminalConfig);
        Host = new GameObject("Skunkworks", typeof(Main));
        Player.Frame();
    }

    /// <summary>Runs frames until the work, done on another thread, completes.</summary>
    public T Run<T>(Func<T> work)
    {
        var task = Task.Run(work);
        Until(() => task.IsCompleted);
        return task.GetAwaiter().GetResult();
    }

    /// <summary>Runs frames until the condition holds, or fails after the time-out.</summary>
    public void Until(Func<bool> condition, int milliseconds = 15000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Condition not met in time.");
            Player.Frame();
            Thread.Sleep(2);
        }
    }

    public string Log(string source)
    {
        var path = Path.Combine(User, "Logs", source + ".log");
        return File.Exists(path) ? File.ReadAllText(path) : "";
    }

    public Client Connect() { return new Client(SystemPaths.UnityPipe); }

    public void Dispose()
    {
        Application.Quit();
        Environment.SetEnvironmentVariable("SKUNK_TERMINAL_CONFIG", null);
    }
}

/// <summary>A pipe client that speaks the wire format.</summary>
sealed class Client : IDisposable
{
    readonly NamedPipeClientStream pipe;
    long id;

    public Client(string name, int timeout = 2000)
    {
        pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut);
        pipe.Connect(timeout);
    }

    public Message Send(MessageKind kind, params Value[] values)
    {
        Wire.Write(pipe, new Message(++id, kind, values));
        return Wire.Read(pipe);
    }

    public Message Hello() { return Send(MessageKind.Hello, Value.String(WireSchema.Protocol)); }

    public void Dispose() { pipe.Dispose(); }
}
