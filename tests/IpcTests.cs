/*
 * Exercises the bridge's named-pipe protocol end to end against a booted player. It covers the
 * handshake, the reflection requests (find, type, component, get, set, call, new, release, batch),
 * handle ownership and limits per connection, the values root's builders, and the dispatch root's
 * report. It also covers how the server treats clients that leave and a full queue. Most tests
 * open their client inside player.Run, which hands the delegate's result back out, and get a root
 * handle from Client.For. The helpers at the top wrap Send and Expect and pull the fault text out
 * of a reply.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using Skunkworks.Editor.LocalBridge;
using Skunkworks.Protocol;
using Xunit;

public class IpcTests
{
    /// <summary>
    /// Returns the reply unchecked, so a test can assert on a Fault as readily as on a result.
    /// </summary>
    static Message Raw(Client client, MessageKind kind, params Value[] values) { return client.Send(kind, values); }

    /// <summary>
    /// Resolves a type by name into a Value that later requests take as a target, a generic
    /// argument or a parameter type.
    /// </summary>
    static Value Type(Client client, string name) { return client.Expect(client.Send(MessageKind.Type, Value.String(name))); }

    /// <summary>
    /// Polls the remote task's IsCompleted, whose Boolean.ToString is "True" once done, then
    /// returns the Status name, e.g. "RanToCompletion" or "Faulted".
    /// </summary>
    static string Settled(Client client, Value task)
    {
        Client.Poll(() => client.Get(task, "IsCompleted").AsBoolean().ToString(), completed => completed == "True");
        return client.Get(task, "Status").AsString();
    }

    /// <summary>
    /// Fails the test unless the reply is a Fault, and gives back its first value, the message
    /// text.
    /// </summary>
    static string Fault(Message reply)
    {
        Assert.Equal(MessageKind.Fault, reply.Kind);
        return reply.Values[0].AsString();
    }

    [Fact]
    public void HandshakeAndItsRefusals()
    {
        using var player = new Booted();
        using (var client = new Client(SystemPaths.UnityPipe))
        {
            // A first Hello is answered with Ready, carrying the protocol name and a 32-digit
            // lowercase hex value. A second Hello on the same connection is refused, and the
            // connection is then closed, so a third Hello throws IOException.
            var ready = client.Hello();
            Assert.Equal(MessageKind.Ready, ready.Kind);
            Assert.Equal(WireSchema.Protocol, ready.Values[0].AsString());
            Assert.Matches("^[0-9a-f]{32}$", ready.Values[1].AsString());
            Assert.Equal("Unsupported protocol handshake.", Fault(client.Hello()));
            Assert.ThrowsAny<IOException>(() => client.Hello());
        }
        using (var client = new Client(SystemPaths.UnityPipe))
        {
            // Any request before Hello is refused and the connection dropped.
            Assert.Equal("Hello handshake required.", Fault(client.Send(MessageKind.Find, Value.String("reflection"))));
            Assert.ThrowsAny<IOException>(() => client.Hello());
        }
        using (var client = new Client(SystemPaths.UnityPipe))
        {
            // A Hello naming another protocol version is refused like a repeated one.
            Assert.Equal("Unsupported protocol handshake.", Fault(client.Send(MessageKind.Hello, Value.String("skunkworks.wire/0"))));
        }
    }

    [Fact]
    public void ReflectionRequestsReachObjectsTypesAndMembers()
    {
        using var player = new Booted();
        player.Run(() =>
        {
            using var client = Client.For("dispatch", out var dispatch);
            // Find by name yields the host object, and Component with that object and the Main
            // type yields its component.
            var host = client.Expect(Raw(client, MessageKind.Find, Value.String("Skunkworks")));
            var main = Type(client, "Main");
            var component = client.Expect(Raw(client, MessageKind.Component, host, main));
            Assert.True(client.Get(component, "enabled").AsBoolean());
            // Array, by-ref and pointer type names resolve and round-trip unchanged through
            // FullName.
            foreach (var name in new[] { "System.Int32[]", "System.Int32&", "System.Int32*", "UnityEngine.GameObject[]", "UnityEngine.GameObject&" })
                Assert.Equal(name, client.Get(Type(client, name), "FullName").AsString());

            // Set reaches both an instance member of a root and a static property of a type such
            // as GUIUtility.systemCopyBuffer.
            client.Expect(Raw(client, MessageKind.Set, dispatch, Value.String("SlowThresholdMs"), Value.Int32(900)));
            Assert.Equal(900, client.Get(dispatch, "SlowThresholdMs").AsInt32());
            var clipboard = Type(client, "UnityEngine.GUIUtility");
            client.Expect(Raw(client, MessageKind.Set, clipboard, Value.String("systemCopyBuffer"), Value.String("copied")));
            Assert.Equal("copied", client.Get(clipboard, "systemCopyBuffer").AsString());
            Assert.Equal(1280, client.Get(Type(client, "UnityEngine.Screen"), "width").AsInt32());

            // A Call lists the target, the method name, a count of generic arguments followed by
            // those types, then a count of parameter types followed by those types, then the
            // arguments. Here one generic argument (Main) is given and -1 leaves the overload to
            // the arguments.
            var generic = Raw(client, MessageKind.Call, host, Value.String("GetComponent"), Value.Int32(1), main, Value.Int32(-1));
            Assert.Equal(ValueKind.Object, client.Expect(generic).Kind);
            // The reply lists the return value, then each by-ref parameter's index and final
            // value. Interlocked.Increment on 5 gives 6, then index 0 with 6, and TryParse gives
            // true, then index 1 with 42.
            var exact = Raw(client, MessageKind.Call, Type(client, "System.Threading.Interlocked"), Value.String("Increment"), Value.Int32(0),
                Value.Int32(1), Type(client, "System.Int32&"), Value.Int32(5));
            Assert.Equal(new object[] { 6, 0, 6 }, exact.Values.Select(value => value.Raw));
            var parsed = client.Call(Type(client, "System.Int32"), "TryParse", Value.String("42"), Value.Int32(0));
            Assert.Equal(new object[] { true, 1, 42 }, parsed.Values.Select(value => value.Raw));

            // New uses the same signature layout as Call. The explicit single String parameter
            // type on Append picks that overload out of its many.
            var builder = client.Expect(Raw(client, MessageKind.New, Type(client, "System.Text.StringBuilder"), Value.Int32(-1), Value.String("ab")));
            client.Expect(Raw(client, MessageKind.Call, builder, Value.String("Append"), Value.Int32(0), Value.Int32(1), Type(client, "System.String"), Value.String("c")));
            Assert.Equal("abc", client.Text(builder, "ToString"));
            // After Release the handle is unknown, so any later use faults with
            // KeyNotFoundException.
            client.Expect(Raw(client, MessageKind.Release, builder));
            Assert.StartsWith("KeyNotFoundException: Unknown object reference", Fault(client.Call(builder, "ToString")));

            // Each Batch value is a packed message. BatchRef(0) stands for the result of the first
            // inner message, and the reply holds one value per inner message.
            var batch = Raw(client, MessageKind.Batch,
                Value.Bytes(Wire.Pack(new Message(1, MessageKind.Find, Value.String("reflection")))),
                Value.Bytes(Wire.Pack(new Message(2, MessageKind.Call, Value.BatchRef(0), Value.String("Statistics"), Value.Int32(0), Value.Int32(-1)))));
            Assert.StartsWith("objects=", batch.Values[1].AsString());
            // A failing inner message faults the whole batch, prefixed with its index.
            Assert.Equal("Batch[0]: InvalidOperationException: Object not found: nothing",
                Fault(Raw(client, MessageKind.Batch, Value.Bytes(Wire.Pack(new Message(1, MessageKind.Find, Value.String("nothing")))))));
            return 0;
        });
    }

    [Fact]
    public void HandlesBelongToTheirConnectionAndAreBounded()
    {
        using var player = new Booted();
        player.Run(() =>
        {
            using var first = Client.For("reflection", out var reflection);
            var counts = first.Text(reflection, "Statistics");
            using (var second = Client.For("reflection", out _))
            {
                // A handle handed out on one connection is refused on any other.
                Assert.Equal("InvalidOperationException: Reflection handle belongs to a different IPC connection.", Fault(second.Call(reflection, "Statistics")));
            }
            // Statistics return to the counts read before the second connection opened, showing
            // that its handles go away once it closes.
            Client.Poll(() => first.Text(reflection, "Statistics"), text => text == counts);
            // With the limit lowered to 16, each Find adds a handle, so the refusal comes before
            // the 20th attempt.
            first.Text(reflection, "SetHandleLimit", Value.Int32(16));
            string fault = null;
            for (var index = 0; index < 20 && fault == null; index++)
            {
                var reply = first.Send(MessageKind.Find, Value.String("reflection"));
                if (reply.Kind == MessageKind.Fault) fault = reply.Values[0].AsString();
            }
            Assert.Equal("InvalidOperationException: Reflection handle limit reached; release unused handles.", fault);
            return 0;
        });
    }

    [Fact]
    public void ValuesRootBuildsArraysRecordsAndCheckedBuffers()
    {
        using var player = new Booted();
        var path = Path.Combine(player.User, "buffer.bin");
        // Twelve bytes are three little-endian Int32 values, 1, 2 and 3, and the SHA-256 hex below
        // is what BeginReadArray checks them against.
        var bytes = new byte[] { 1, 0, 0, 0, 2, 0, 0, 0, 3, 0, 0, 0 };
        File.WriteAllBytes(path, bytes);
        var sha = Convert.ToHexString(SHA256.HashData(bytes));
        player.Run(() =>
        {
            using var client = Client.For("values", out var values);
            // CreateArray turns the values of a packed Value frame into elements of the given
            // type, so two singles give length 2.
            var array = client.Expect(client.Call(values, "CreateArray", Type(client, "System.Single"),
                Value.Bytes(Wire.Pack(new Message(0, MessageKind.Value, Value.Single(1.5f), Value.Single(2.5f))))));
            Assert.Equal(2, client.Get(array, "Length").AsInt32());
            // CreateRecord takes name and value pairs and sets those fields on a new struct.
            var record = client.Expect(client.Call(values, "CreateRecord", Type(client, "UnityEngine.Vector2"),
                Value.Bytes(Wire.Pack(new Message(0, MessageKind.Value, Value.String("y"), Value.Single(2f))))));
            Assert.Equal(2f, client.Get(record, "y").AsSingle());
            // Only frames of kind Value are accepted, so a Result frame is refused.
            Assert.StartsWith("InvalidDataException: Expected an inert value frame.", Fault(client.Call(values, "CreateArray", Type(client, "System.Single"),
                Value.Bytes(Wire.Pack(new Message(0, MessageKind.Result))))));

            // BeginReadArray takes the element type, the path, an element count and a hash, and
            // returns a task handle. Count 3 matches the twelve bytes, while count 2 or a hash
            // that differs from the file's leaves the task Faulted.
            var read = client.Expect(client.Call(values, "BeginReadArray", Type(client, "System.Int32"), Value.String(path), Value.Int32(3), Value.String(sha)));
            Assert.Equal("RanToCompletion", Settled(client, read));
            Assert.Equal(3, client.Get(client.Get(read, "Result"), "Length").AsInt32());
            var wrong = client.Expect(client.Call(values, "BeginReadArray", Type(client, "System.Int32"), Value.String(path), Value.Int32(2), Value.String(sha)));
            Assert.Equal("Faulted", Settled(client, wrong));
            var forged = client.Expect(client.Call(values, "BeginReadArray", Type(client, "System.Int32"), Value.String(path), Value.Int32(3), Value.String(new string('0', 64))));
            Assert.Equal("Faulted", Settled(client, forged));
            return 0;
        });
    }

    [Fact]
    public void ReflectionAndDispatchRootsReport()
    {
        using var player = new Booted();
        var state = player.Run(() =>
        {
            using var client = Client.For("dispatch", out var dispatch);
            var reflection = client.Expect(client.Send(MessageKind.Find, Value.String("reflection")));
            // Describe takes a target, a member filter, an offset and a count. Since the page ends
            // with a newline, Split yields one more piece than it has lines.
            var page = client.Text(reflection, "Describe", dispatch, Value.String(""), Value.Int32(0), Value.Int32(2));
            Assert.StartsWith("Skunkworks.Editor.LocalBridge.DispatchStatus\nassembly: Skunkworks\nmembers: ", page);
            Assert.EndsWith("More: unity help TARGET \"MEMBER\" OFFSET COUNT\n", page);
            Assert.Equal(7, page.Split('\n').Length);
            // A 1 ms threshold makes the 5 ms Sleep count as slow, and calling a member that does
            // not exist adds one fault to the state.
            client.Expect(client.Send(MessageKind.Set, dispatch, Value.String("SlowThresholdMs"), Value.Int32(1)));
            client.Call(Type(client, "System.Threading.Thread"), "Sleep", Value.Int32(5));
            client.Call(dispatch, "Missing");
            return client.Text(dispatch, "State");
        });
        Assert.Matches("\"faulted\":1,\"slow\":[1-9]", state);
        Assert.Contains("\"outcome\":\"slow\",\"ms\":", state);
        Assert.Contains("\"request\":\"Call System.Threading.Thread Sleep\"", state);
        Assert.Contains("\"slow_threshold_ms\":1,", state);
    }

    [Fact]
    public void RequestWhoseClientLeftBeforeItRanIsAbandoned()
    {
        using var player = new Booted();
        using (var client = new Client(SystemPaths.UnityPipe))
        {
            client.Hello();
            // The client's private pipe is reached by reflection so that a raw request can be
            // written without waiting for its reply. Disposing then closes the connection before
            // the request ran.
            var pipe = (Stream)typeof(Client).GetField("pipe", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(client);
            Wire.Write(pipe, new Message(7, MessageKind.Find, Value.String("reflection")));
        }
        // Gives the server time to read the frame and see the disconnect before the next frames
        // serve the queue.
        Thread.Sleep(300);
        var state = player.Run(() =>
        {
            using var client = Client.For("dispatch", out var dispatch);
            return client.Text(dispatch, "State");
        });
        Assert.Contains("\"abandoned\":1,", state);
        Assert.Contains("\"outcome\":\"abandoned\",\"ms\":0,\"request\":\"Find\"", state);
    }

    [Fact]
    public void ErrorsComeBackAsFaultsOnTheRequest()
    {
        using var player = new Booted();
        player.Run(() =>
        {
            using var client = Client.For("reflection", out var reflection);
            // The reply's Id matches the request it answers, and the unknown object number is
            // echoed in the fault.
            var reply = client.Send(MessageKind.Get, Value.Object(987654), Value.String("x"));
            Assert.Equal(3, reply.Id);
            Assert.Equal("KeyNotFoundException: Unknown object reference: 987654", Fault(reply));
            Assert.StartsWith("MissingMemberException: ", Fault(client.Send(MessageKind.Get, reflection, Value.String("Nothing"))));
            // Math.Max with two Int32 values and no explicit signature is refused as ambiguous,
            // because several overloads accept those arguments.
            Assert.Equal("AmbiguousMatchException: Ambiguous call: Max", Fault(client.Call(Type(client, "System.Math"), "Max", Value.Int32(1), Value.Int32(2))));
            return 0;
        });
        // With no frame run, each disconnect leaves its marker waiting in the queue.
        var server = (ControlServer)typeof(Main).GetField("control", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(player.Host.GetComponent<Main>());
        // Each connection opened and closed at once adds one marker. The loop waits up to a second
        // for the depth to rise and stops at 256.
        while (server.QueueDepth < 256)
        {
            var before = server.QueueDepth;
            using (var client = new Client(SystemPaths.UnityPipe)) { }
            SpinWait.SpinUntil(() => server.QueueDepth > before, 1000);
        }
        // All those connections must be gone before the last client, so that it alone is queued
        // against the full queue.
        Assert.True(SpinWait.SpinUntil(() => server.ClientCount == 0, 2000));
        using var last = new Client(SystemPaths.UnityPipe);
        last.Hello();
        // A request arriving at depth 256 is refused, and the depth does not grow past it.
        Assert.Equal("IPC queue full.", Fault(last.Send(MessageKind.Find, Value.String("reflection"))));
        Assert.Equal(256, server.QueueDepth);
    }
}
