/*
 * Checks the input program behind InputEvents.Current, which turns InputSystem events into JSON
 * samples carrying a kind, control, text, modifiers, time and a rising sequence number, read back
 * after a given sequence. Most tests queue events, run one player frame and compare the new
 * samples in the short form Samples builds; one test sends the same state events over the pipe.
 * Others cover focus and device resets, queue overflow, observers, draining, and the rule that
 * only Unity's main thread may use the program.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Skunkworks.Protocol;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public class InputTests
{
    /// <summary>The samples after the sequence, as "Kind control text modifiers" lines.</summary>
    static string[] Samples(string lines)
    {
        // Empty fields are dropped, so a sample with no control or text shrinks to its kind and
        // modifiers, as in Focus 0; the modifiers number is always present.
        return lines.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line =>
        {
            var sample = JsonDocument.Parse(line).RootElement;
            return string.Join(" ", new[] { sample.GetProperty("kind").GetString(), sample.GetProperty("control").GetString(),
                sample.GetProperty("text").GetString(), sample.GetProperty("modifiers").GetInt32().ToString() }.Where(part => part.Length != 0));
        }).ToArray();
    }

    static string[] After(Action queue)
    {
        // The sequence is noted before queueing, and one frame is expected to turn every queued
        // event into samples, so reading from that point returns only this batch.
        var program = InputEvents.Current.Program;
        var last = program.Sequence;
        queue();
        Player.Frame();
        return Samples(program.Read(last, 1000));
    }

    [Fact]
    public void PipeClientReadsKeysWithTheirModifiers()
    {
        using var player = new Booted();
        var samples = player.Run(() =>
        {
            using var client = Client.For("input", out var input);
            var system = client.Expect(client.Send(MessageKind.Type, Value.String("UnityEngine.InputSystem.InputSystem")));
            var keyboard = client.Get(client.Expect(client.Send(MessageKind.Type, Value.String("UnityEngine.InputSystem.Keyboard"))), "current");
            // Shift and a go down, a is sent again with no change, then both go up; the unchanged
            // state is expected to add nothing, giving four samples.
            foreach (var state in new[] { "leftShift=1;a=1", "a=1", "leftShift=0;a=0" })
                client.Text(system, "QueueStateEvent", keyboard, Value.String(state));
            // Polled because the events are applied on a player frame rather than when queued; the
            // reply has four lines once both KeyUp samples exist.
            return Client.Poll(() => client.Text(input, "Read", Value.Int64(1), Value.Int32(10)), lines => lines.Contains("\"KeyUp\",\"time\"") && lines.Split('\n').Length == 4);
        });
        Assert.Equal(new[] { "KeyDown left_shift 1", "KeyDown a 1", "KeyUp left_shift 0", "KeyUp a 0" }, Samples(samples));
    }

    [Fact]
    public void KeysAreNamedAndCarryEveryModifier()
    {
        using var player = new Booted();
        var keyboard = Keyboard.current;
        var samples = After(() =>
        {
            InputSystem.QueueStateEvent(keyboard, "leftCtrl=1;rightAlt=1;leftMeta=1");
            InputSystem.QueueStateEvent(keyboard, "digit7=1;upArrow=1;numpadEnter=1;pageUp=1;backquote=1;leftBracket=1");
            InputSystem.QueueStateEvent(keyboard, "leftCtrl=0;rightAlt=0;leftMeta=0;digit7=0;upArrow=0;numpadEnter=0;pageUp=0;backquote=0;leftBracket=0");
        });
        // Every key down reports 30 for the three held modifiers, even the modifier keys pressed
        // together in the first event, so the value reflects each event's whole new state;
        // likewise the first key up already shows 0. digit7 is named 7, upArrow up, numpadEnter
        // keypad_enter and backquote grave.
        Assert.Equal(new[] { "KeyDown left_ctrl 30", "KeyDown right_alt 30", "KeyDown left_meta 30", "KeyDown 7 30", "KeyDown up 30",
            "KeyDown keypad_enter 30", "KeyDown page_up 30", "KeyDown grave 30", "KeyDown left_bracket 30" }, samples.Take(9));
        Assert.Equal("KeyUp left_ctrl 0", samples[9]);
    }

    [Fact]
    public void TextJoinsSurrogatePairsAndCompositionIsRecorded()
    {
        using var player = new Booted();
        var keyboard = Keyboard.current;
        var samples = After(() =>
        {
            // The queued UTF-16 units are a surrogate pair, a lone low surrogate, and a lone high
            // surrogate before x: the pair joins into one emoji and each lone half becomes U+FFFD,
            // the last sharing a sample with x.
            foreach (var character in "\ud83d\ude00\udc00\ud83dx") InputSystem.QueueTextEvent(keyboard, character);
            InputSystem.QueueIMECompositionEvent(keyboard, "にほ");
        });
        Assert.Equal(new[] { "Text \U0001F600 0", "Text \uFFFD 0", "Text \uFFFDx 0", "Composition にほ 0" }, samples);
    }

    [Fact]
    public void PointerScrollButtonsAndOtherAxes()
    {
        using var player = new Booted();
        var mouse = Mouse.current;
        var stick = InputSystem.AddDevice("Joystick");
        var samples = After(() =>
        {
            // Position and delta make one PointerMove, whose JSON keeps x, y, dx and dy, as
            // checked below.
            InputSystem.QueueStateEvent(mouse, "position=10,20;delta=1,2;scroll=0,3");
            // The left button at 0.4 is expected to give no press, while the right button goes
            // down and then up.
            InputSystem.QueueStateEvent(mouse, "leftButton=0.4;rightButton=1");
            InputSystem.QueueStateEvent(mouse, "rightButton=0");
            InputSystem.QueueStateEvent(stick, "x=0.25");
        });
        var program = InputEvents.Current.Program;
        // The joystick added before the batch is reported in this frame's samples, ahead of the
        // pointer events, and its axis comes as a Signal named by control path.
        Assert.Equal(new[] { "Device Joystick Added 0", "PointerMove 0", "Scroll 0", "PointerDown right 0", "PointerUp right 0", "Signal /Joystick/x 0" }, samples);
        Assert.Contains("\"kind\":\"PointerDown\",\"time\"", program.Read(0, 100));
        Assert.Contains("\"x\":10,\"y\":20,\"dx\":1,\"dy\":2}", program.Read(0, 100));
        // Reading one sample from one before the current sequence gives the last sample, which
        // carries the axis value.
        Assert.Contains("\"x\":0.25,", program.Read(program.Sequence - 1, 1));
        InputSystem.RemoveDevice(stick);
        Player.Frame();
    }

    [Fact]
    public void FocusAndDeviceChangesResetHeldKeys()
    {
        using var player = new Booted();
        var keyboard = Keyboard.current;
        var program = InputEvents.Current.Program;
        After(() => InputSystem.QueueStateEvent(keyboard, "b=1"));
        Assert.True(program.IsHeld(keyboard.deviceId, "b"));
        // Losing focus resets held keys, and the release and text queued afterwards are expected
        // to give no samples while focus is away.
        var samples = After(() => { Player.Focus(false); InputSystem.QueueStateEvent(keyboard, "b=0"); InputSystem.QueueTextEvent(keyboard, 'q'); });
        Assert.Equal(new[] { "Reset focus lost 0", "Focus 0" }, samples);
        Assert.False(program.IsHeld(keyboard.deviceId, "b"));
        // Regaining focus resets again before the Focus sample.
        Assert.Equal(new[] { "Reset focus gained 0", "Focus 0" }, After(() => Player.Focus(true)));

        var added = (Keyboard)InputSystem.AddDevice("Keyboard");
        // Text from the added keyboard is recorded, and a soft reset of the first keyboard gives a
        // Reset naming its device id before the Device sample.
        samples = After(() => { InputSystem.QueueTextEvent(added, 'k'); InputSystem.QueueDeviceChange(keyboard, InputDeviceChange.SoftReset); });
        Assert.Equal(new[] { "Device Keyboard Added 0", "Text k 0", "Reset device " + keyboard.deviceId + " SoftReset 0", "Device Keyboard SoftReset 0" }, samples);
        // Text queued for a keyboard already removed is dropped.
        samples = After(() => { InputSystem.RemoveDevice(added); InputSystem.QueueTextEvent(added, 'z'); });
        Assert.Equal(new[] { "Reset device " + added.deviceId + " Removed 0", "Device Keyboard Removed 0" }, samples);
    }

    [Fact]
    public void OverflowDrainObserversAndTheOwningThread()
    {
        using var player = new Booted();
        var keyboard = Keyboard.current;
        var program = InputEvents.Current.Program;
        var seen = 0;
        // counter sees every sample; faulty throws on each one yet stays subscribed, as
        // SubscriberCount 2 shows.
        program.Observe("counter", sample => seen++);
        program.Observe("faulty", sample => throw new InvalidOperationException("observer failed"));
        var samples = After(() =>
        {
            // Of 4200 alternating press and release events, 4096 are expected to be dropped: 4200
            // − 4096 = 104 key samples follow one overflow Reset, 105 in all, and the counter saw
            // each of them.
            for (var index = 0; index < 4200; index++) InputSystem.QueueStateEvent(keyboard, index % 2 == 0 ? "c=1" : "c=0");
        });
        Assert.Equal(4096, program.Dropped);
        // Starting 105 before the current sequence returns exactly this frame's samples.
        samples = Samples(program.Read(program.Sequence - 105, 1000));
        Assert.Equal("Reset queue overflow 0", samples[0]);
        Assert.Equal(104, samples.Count(sample => sample.StartsWith("Key")));
        Assert.Equal(105, seen);
        Assert.Equal(2, program.SubscriberCount);
        Player.Frame();
        // After the extra frame, faulty's 105 failures are expected to appear in input.log as a
        // single line.
        Assert.Single(File.ReadAllLines(Path.Combine(player.User, "Logs", "input.log")), line => line.Contains("[input] faulty: "));
        Assert.StartsWith("faulty: System.InvalidOperationException: observer failed", program.LastSubscriberError);

        // Drain hands out samples in order: three lines first, and the next call continues at the
        // sequence number after the third.
        var first = program.Drain(3).Split('\n');
        var second = program.Drain(1);
        Assert.Equal(3, first.Length);
        Assert.Contains("\"sequence\":" + (JsonDocument.Parse(first[2]).RootElement.GetProperty("sequence").GetInt64() + 1) + ",", second);
        Exception error = null;
        // Reading from another thread throws, even for a single sample from sequence 0.
        var other = new Thread(() => { try { program.Read(0, 1); } catch (Exception exception) { error = exception; } });
        other.Start();
        other.Join();
        Assert.Equal("InputProgram is owned by Unity's main thread.", error?.Message);
    }
}
