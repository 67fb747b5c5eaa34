/*
 * Checks the lifetime of the booted player's IPC host. After boot, the log reports "IPC ready" and
 * a client gets a Result for a Find on each of seven root names. After Application.Quit the log
 * ends with "stopped", and the pipe refuses connections once the player is disposed. A second Main
 * added later removes itself and leaves the first host serving.
 */
using System;
using System.IO;
using Skunkworks.Protocol;
using UnityEngine;
using Xunit;

public class StartTests
{
    [Fact]
    public void BootedMainServesItsRootsUntilQuit()
    {
        // Captured inside the using block so that the same pipe name can still be tried after the
        // player has been disposed.
        string pipe;
        using (var player = new Booted())
        {
            Assert.Contains("IPC ready", player.Log("skunkworks"));
            pipe = SystemPaths.UnityPipe;
            var kinds = player.Run(() =>
            {
                using var client = player.Connect();
                client.Hello();
                var found = "";
                foreach (var root in new[] { "reflection", "values", "boundary", "window", "input", "dispatch", "terminal" })
                    found += client.Send(MessageKind.Find, Value.String(root)).Kind + " ";
                return found.Trim();
            });
            // Seven roots give seven space-joined kinds, and Trim drops the trailing space.
            Assert.Equal("Result Result Result Result Result Result Result", kinds);
            Application.Quit();
            Assert.EndsWith("stopped" + Environment.NewLine, player.Log("skunkworks"));
        }
        // Connecting after disposal must throw.
        Assert.ThrowsAny<Exception>(() => new Client(pipe, 300));
    }

    [Fact]
    public void SecondMainDestroysItselfAndLeavesTheFirstInCharge()
    {
        using var player = new Booted();
        var second = new GameObject("Second", typeof(Main));
        // One frame lets the second Main run its startup before the checks.
        Player.Frame();
        // Unity's overloaded == reports a destroyed object as null.
        Assert.True(second == null);
        Assert.True(player.Host != null);
        var reply = player.Run(() =>
        {
            using var client = player.Connect();
            client.Hello();
            return client.Send(MessageKind.Find, Value.String("reflection"));
        });
        Assert.Equal(MessageKind.Result, reply.Kind);
        Assert.DoesNotContain("stopped", player.Log("skunkworks"));
    }
}
