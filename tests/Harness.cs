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

    public Booted(string terminalConfig = null, string keys = null)
    {
        Environment.SetEnvironmentVariable("SKUNK_USER", User);
        if (keys != null)
        {
            Directory.CreateDirectory(Path.Combine(User, "Terminal"));
            File.WriteAllText(Path.Combine(User, "Terminal", "keys.config"), keys);
        }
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

    /// <summary>Connects, says Hello and finds the root.</summary>
    public static Client For(string root, out Value handle)
    {
        var client = new Client(SystemPaths.UnityPipe);
        client.Hello();
        handle = client.Expect(client.Send(MessageKind.Find, Value.String(root)));
        return client;
    }

    /// <summary>Calls a method with no generic arguments and no exact signature.</summary>
    public Message Call(Value target, string method, params Value[] arguments)
    {
        var values = new Value[arguments.Length + 4];
        values[0] = target; values[1] = Value.String(method); values[2] = Value.Int32(0); values[3] = Value.Int32(-1);
        arguments.CopyTo(values, 4);
        return Send(MessageKind.Call, values);
    }

    /// <summary>The first value of a Result; a Fault throws with its text.</summary>
    public Value Expect(Message reply)
    {
        if (reply.Kind != MessageKind.Result) throw new InvalidOperationException(reply.Kind + ": " + reply.Values[0].AsString());
        return reply.Values.Length == 0 ? Value.Null() : reply.Values[0];
    }

    public string Text(Value target, string method, params Value[] arguments)
    {
        var value = Expect(Call(target, method, arguments));
        return value.Kind == ValueKind.String ? value.AsString() : Convert.ToString(value.Raw);
    }

    public Value Get(Value target, string member) { return Expect(Send(MessageKind.Get, target, Value.String(member))); }

    /// <summary>Reads until the condition holds, or fails after the time-out.</summary>
    public static string Poll(Func<string> read, Func<string, bool> until, int milliseconds = 10000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
        for (var value = read(); ; value = read())
        {
            if (until(value)) return value;
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Last read: " + value);
            Thread.Sleep(20);
        }
    }

    public void Dispose() { pipe.Dispose(); }
}
