/*
 * Exercises RuntimeBoundary, which stages method calls and field sets as receipts that run only
 * when Pump is called, and which writes checkpoints that can be read back and verified. The first
 * test drives it through the pipe with the Booted and Client helpers, where the player's frames do
 * the pumping; the other tests pump by hand. Each receipt names a slot first, and its State, Tick,
 * Error and EnsureSuccess report the outcome.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Skunkworks.Protocol;
using UnityEngine;
using Xunit;

public class BoundaryTests
{
    /// <summary>
    /// Target for staged work: Raise counts calls in Level, Fail throws on every call, and Capture
    /// runs the Capturing hook before returning State, so a test can act in the middle of a
    /// checkpoint capture.
    /// </summary>
    public sealed class World
    {
        public int Level;
        public byte[] State = { 1, 2, 3 };
        public Action Capturing;
        public byte[] Capture() { Capturing?.Invoke(); return State; }
        public int Raise() { return ++Level; }
        public void Fail() { throw new InvalidOperationException("world refused"); }
    }

    [Fact]
    public void PipeClientStagesWorkAppliedOnTheNextFixedUpdate()
    {
        using var player = new Booted();
        var result = player.Run(() =>
        {
            using var client = Client.For("boundary", out var boundary);
            var dispatch = client.Expect(client.Send(MessageKind.Find, Value.String("dispatch")));
            var builder = client.Expect(client.Send(MessageKind.New, client.Expect(client.Send(MessageKind.Type, Value.String("System.Text.StringBuilder"))),
                Value.Int32(-1), Value.String("staged")));
            // StageCall and StageSet reply at once with receipt handles; the builder's ToString
            // and the threshold change happen only when the player applies staged work.
            var call = client.Expect(client.Call(boundary, "StageCall", Value.String("text"), Value.String("r1"), builder, Value.String("ToString")));
            var set = client.Expect(client.Call(boundary, "StageSet", Value.String("slow"), Value.String("r1"), dispatch, Value.String("SlowThresholdMs"), Value.Int32(777)));
            // The set receipt is polled because staging returns before the frame that runs it; by
            // then the earlier call is expected to have run as well, so EnsureSuccess gives the
            // builder's text.
            Client.Poll(() => client.Get(set, "State").AsString(), state => state == "applied");
            return client.Text(call, "EnsureSuccess") + " " + client.Get(dispatch, "SlowThresholdMs").AsInt32();
        });
        Assert.Equal("staged 777", result);
    }

    [Fact]
    public void ReceiptsSupersedeCancelForgetFailAndAreBounded()
    {
        using var boundary = new RuntimeBoundary();
        var world = new World();
        // first and second share a slot name, so second is expected to replace first, which ends
        // superseded without running.
        var first = boundary.StageCall("slot", "r1", world, "Raise");
        var second = boundary.StageCall("slot", "r2", world, "Raise");
        var cancelled = boundary.StageCall("other", "r1", world, "Raise");
        var failed = boundary.StageCall("fail", "r1", world, "Fail");
        // Cancelling before the pump keeps that Raise from running; a receipt that is still
        // pending cannot be forgotten.
        boundary.Cancel(cancelled.Id);
        Assert.Throws<InvalidOperationException>(() => boundary.Forget(second.Id));
        boundary.Pump();
        Assert.Equal("superseded", first.State);
        Assert.Equal(1, second.EnsureSuccess());
        // One Pump gives tick 1, and Level 1 shows that only second raised it.
        Assert.Equal((1L, 1), (second.Tick, world.Level));
        Assert.Equal("cancelled: Cancelled by caller.", Assert.Throws<InvalidOperationException>(() => cancelled.EnsureSuccess()).Message);
        Assert.Equal(("failed", "world refused"), (failed.State, failed.Error));
        boundary.Forget(second.Id);
        Assert.Throws<System.Collections.Generic.KeyNotFoundException>(() => boundary.GetReceipt(second.Id));
        // A long value for the int field Level is refused rather than converted.
        Assert.Throws<ArgumentException>(() => boundary.StageSet("set", "r1", world, "Level", 2L));

        // Held so far are first, cancelled and failed, second having been forgotten; these 64 sets
        // then fill the pending limit.
        for (var index = 0; index < 64; index++) boundary.StageSet("level" + index, "r1", world, "Level", index);
        Assert.Throws<InvalidOperationException>(() => boundary.StageCall("one-more", "r1", world, "Raise"));
        // Each Pump completes what is pending before one more call is staged; 3 + 64 + 189 = 256
        // receipts are held, so the next StageCall is refused with the limit message.
        for (var index = 0; index < 189; index++) { boundary.Pump(); boundary.StageCall("retained" + index, "r1", world, "Raise"); }
        Assert.Equal("Boundary limit: 64 pending / 256 retained; forget completed receipts.",
            Assert.Throws<InvalidOperationException>(() => boundary.StageCall("one-more", "r1", world, "Raise")).Message);
        // Forgetting a completed receipt frees one place, so a new call can be staged and stays
        // pending.
        boundary.Forget(first.Id);
        var pending = boundary.StageCall("fail", "r2", world, "Fail");
        // Disposing cancels work that never got a pump.
        boundary.Dispose();
        Assert.Equal("cancelled: Host stopped.", Assert.Throws<InvalidOperationException>(() => pending.EnsureSuccess()).Message);
    }

    static BoundaryReceipt Publish(RuntimeBoundary boundary, string revision, string root)
    {
        // Checkpoint only stages the capture; Pump runs it, and the helper waits up to five
        // seconds for the receipt to leave the writing state.
        var receipt = boundary.Checkpoint(revision, root);
        boundary.Pump();
        Assert.True(SpinWait.SpinUntil(() => receipt.State != "writing", 5000));
        return receipt;
    }

    [Fact]
    public async Task CheckpointsPublishReplaceAndReadBack()
    {
        var root = Directory.CreateTempSubdirectory("skunk-checkpoint").FullName;
        using var boundary = new RuntimeBoundary();
        var world = new World();
        // The source is registered as world with version 2; a second registration of the same name
        // and version is refused.
        boundary.RegisterCheckpointSource("world", 2, world, "Capture");
        Assert.Throws<InvalidOperationException>(() => boundary.RegisterCheckpointSource("world", 2, world, "Capture"));
        var first = Publish(boundary, "r1", root);
        // A published checkpoint lives under revisions in a folder named by the receipt id.
        Assert.Equal(Path.Combine(root, "revisions", first.Id), first.EnsureSuccess());
        world.State = new byte[] { 9 };
        var second = Publish(boundary, "r2", root);
        // The current file names the newest revision, while the first revision's folder is kept.
        Assert.Equal(second.Id, File.ReadAllText(Path.Combine(root, "current")));
        Assert.True(Directory.Exists(first.PublishedPath));
        BoundaryReceipt cancelled = null;
        // The hook cancels the third checkpoint while its capture runs inside Pump; the variable
        // is assigned before Pump is called, so the hook sees the receipt.
        world.Capturing = () => boundary.Cancel(cancelled.Id);
        cancelled = boundary.Checkpoint("r3", root);
        boundary.Pump();
        Assert.True(SpinWait.SpinUntil(() => cancelled.State != "writing", 5000));
        Assert.Equal("cancelled", cancelled.State);
        world.Capturing = null;

        var image = await boundary.ReadCheckpoint(root);
        // The image is the second checkpoint, taken on the boundary's second Pump, hence tick 2;
        // the cancelled third never replaced current.
        Assert.Equal(("r2", 2L), (image.Revision, image.Tick));
        Assert.Equal(new byte[] { 9 }, image.GetBytes("world", 2));
        // Bytes are asked for by source name and version, and version 1 does not match the
        // recorded 2.
        Assert.Throws<InvalidDataException>(() => image.GetBytes("world", 1));

        var part = Path.Combine(second.PublishedPath, "world.bin");
        // A part overwritten after publishing is caught by its hash when read back.
        File.WriteAllBytes(part, new byte[] { 8 });
        Assert.Contains("hash differs", (await Assert.ThrowsAsync<InvalidDataException>(() => boundary.ReadCheckpoint(root))).Message);
        var manifest = Path.Combine(second.PublishedPath, "checkpoint.xml");
        // A manifest claiming format 2 is refused.
        File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("format=\"1\"", "format=\"2\""));
        Assert.Equal("Unsupported checkpoint format.", (await Assert.ThrowsAsync<InvalidDataException>(() => boundary.ReadCheckpoint(root))).Message);
        // A pointer with a parent-folder step is refused.
        File.WriteAllText(Path.Combine(root, "current"), "../" + first.Id);
        Assert.Equal("Invalid checkpoint pointer.", (await Assert.ThrowsAsync<InvalidDataException>(() => boundary.ReadCheckpoint(root))).Message);
    }
}
