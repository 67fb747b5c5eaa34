/*
 * Keeps one persistent Unity component that builds a set of services at load, registers each under
 * a name in a reflection broker, and drives them from Unity's frame callbacks. Awake creates the
 * broker first and then registers the value helpers, boundary, window, input, IPC server and
 * terminal. Update and FixedUpdate pump these services only while the stopped flag is zero, and
 * Stop tears them down at most once. NativeValues turns value frames into CLR arrays and records
 * with the broker's decoder, and loads numeric arrays from files checked by size and SHA-256.
 */
using System;


using System.Threading;




using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

using Skunkworks.Protocol;
using Skunkworks.Editor.LocalBridge;


/// <summary>
/// The high execution order makes Unity run this component's callbacks after those of scripts with
/// lower order values in the same frame.
/// </summary>
[DefaultExecutionOrder(32000)]
public sealed class Main : MonoBehaviour
{
    /// <summary>
    /// The live instance; a later instance finds it set and destroys its own GameObject, so only
    /// one set of services exists.
    /// </summary>
    static Main owner;
    ReflectionBroker reflection;
    ControlServer control;
    RuntimeBoundary boundary;
    Skunkworks.System.WindowControl window;
    InputEvents input;
    string reportedInputError;
    /// <summary>
    /// Starts at 1 so nothing is pumped before Awake clears it; Stop sets it back with
    /// Interlocked.Exchange, so teardown runs once whichever of OnDisable, OnDestroy or
    /// OnApplicationQuit fires first.
    /// </summary>
    int stopped = 1;

    void Awake()
    {
        // A duplicate's own OnDisable and OnDestroy still call Stop, but its flag is still 1, so
        // Stop returns without touching the owner's services.
        if (owner != null && owner != this)
        {
            Destroy(gameObject);
            return;
        }

        owner = this;
        DontDestroyOnLoad(gameObject);
        Interlocked.Exchange(ref stopped, 0);

        // Keeps Update pumping while the player window lacks focus.
        Application.runInBackground = true;

        SystemPaths.Initialize();

        reflection = new ReflectionBroker();
        reflection.RegisterRoot("reflection", reflection);
        // Record and array decoding is delegated back to the broker's DecodeValue.
        reflection.RegisterRoot("values", new NativeValues(reflection.DecodeValue));

        boundary = new RuntimeBoundary();
        reflection.RegisterRoot("boundary", boundary);

        window = new Skunkworks.System.WindowControl(!Application.isEditor);
        reflection.RegisterRoot("window", window);

        try
        {
            // Reuses an InputEvents component already on this GameObject, or adds one.
            input = GetComponent<InputEvents>()
                ?? gameObject.AddComponent<InputEvents>();
            input.StartCapture();
            reflection.RegisterRoot("input", input.Program);
            SystemPaths.Log("skunkworks", input.Program.Describe());
        }
        catch (Exception exception) { Report("input", exception); }

        // Input, IPC and terminal setup are guarded separately, so one failure is logged and the
        // others still start.
        try
        {
            control = new ControlServer(SystemPaths.UnityPipe);
            control.Start();
            // The status root is registered only after Start returns; a throw skips the
            // registration.
            reflection.RegisterRoot("dispatch", control.Status);
            SystemPaths.Log("skunkworks", "IPC ready");
        }
        catch (Exception exception) { Report("IPC", exception); }

        try
        {
            // The controller is registered before Start, so the root exists even if Start throws.
            reflection.RegisterRoot(
                "terminal",
                Skunkworks.System.TerminalHost.Controller);
            Skunkworks.System.TerminalHost.Start();
        }
        catch (Exception exception) { Report("terminal", exception); }
    }

    void Update()
    {
        if (Volatile.Read(ref stopped) != 0) return;

        // Every platform call and CLR value lifetime remains on Unity's thread.
        window?.Pump();
        input?.Program?.Pump();
        // Remembering the last reported text logs each new error once instead of every frame; if
        // the error clears and the same text returns, it is not logged again.
        var currentError = input?.Program?.LastSubscriberError;
        if (!string.IsNullOrEmpty(currentError) && currentError != reportedInputError)
        {
            reportedInputError = currentError;
            SystemPaths.Log("input", currentError);
            Debug.LogError("[input] " + currentError);
        }
        // The broker's HandleOwned, ReleaseOwner and DescribeRequest are handed to Pump as
        // callbacks, with 64 as the maximum passed for this frame.
        control?.Pump(
            reflection.HandleOwned,
            reflection.ReleaseOwner,
            maximum: 64,
            describe: reflection.DescribeRequest);
    }

    /// <summary>
    /// Writes to the SystemPaths log and the Unity console, so failures show in both.
    /// </summary>
    static void Report(string source, Exception error)
    {
        SystemPaths.Log("skunkworks", source + " failed: " + error);
        Debug.LogException(error);
    }

    void FixedUpdate()
    {
        if (Volatile.Read(ref stopped) == 0) boundary?.Pump();
    }

    void OnDisable()
    {
        Stop();
    }

    void OnDestroy()
    {
        Stop();
    }

    void OnApplicationQuit()
    {
        Stop();
    }

    void Stop()
    {
        // Only the first caller sees 0 and continues; later calls return at once.
        if (Interlocked.Exchange(ref stopped, 1) != 0) return;
        // Clearing owner lets a later instance take over in its Awake.
        if (owner == this) owner = null;
        try { Skunkworks.System.TerminalHost.Stop(); }
        catch (Exception exception) { Report("terminal stop", exception); }
        try { input?.StopCapture(); }
        catch (Exception exception) { Report("input stop", exception); }
        try { control?.Dispose(); }
        catch (Exception exception) { Report("IPC stop", exception); }
        window?.Dispose();
        window = null;
        boundary?.Dispose();
        boundary = null;
        control = null;
        input = null;
        // The flag stays 1 after this, so the pump callbacks never touch the released references.
        reflection = null;
        SystemPaths.Log("skunkworks", "stopped");
    }
}

public sealed class NativeValues
{
    readonly Func<Value, Type, object> decode;
    public NativeValues(Func<Value, Type, object> decodeValue)
    {
        decode = decodeValue;
    }

    /// <summary>
    /// Only frames unpacked as MessageKind.Value are accepted; any other kind is rejected before
    /// decoding.
    /// </summary>
    static Value[] Contents(byte[] frame)
    {
        var message = Wire.Unpack(frame);
        if (message.Kind != MessageKind.Value)
            throw new System.IO.InvalidDataException("Expected an inert value frame.");
        return message.Values;
    }

    public Array CreateArray(Type elementType, byte[] frame)
    {
        // By-ref, pointer and open generic element types are rejected before any array is built.
        if (elementType == null || elementType.IsByRef || elementType.IsPointer || elementType.ContainsGenericParameters)
            throw new ArgumentException("A concrete array element type is required.");
        var values = Contents(frame);
        var result = Array.CreateInstance(elementType, values.Length);
        for (var index = 0; index < values.Length; index++)
            result.SetValue(decode(values[index], elementType), index);
        return result;
    }

    public object CreateRecord(Type type, byte[] frame)
    {
        if (type == null || type.IsAbstract || type.IsInterface || type.IsArray || type.IsPrimitive || type.IsEnum || type.ContainsGenericParameters)
            throw new ArgumentException("A concrete CLR data record type is required.");
        var values = Contents(frame);
        // Values alternate name and value, so ["X", 1, "Y", 2] sets X to 1 and Y to 2; an odd
        // count cannot pair up.
        if (values.Length % 2 != 0)
            throw new System.IO.InvalidDataException("Record fields need names and values.");
        var names = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        var destinations = new System.Collections.Generic.List<System.Reflection.MemberInfo>();
        var converted = new System.Collections.Generic.List<object>();
        for (var index = 0; index < values.Length; index += 2)
        {
            var name = values[index].AsString();
            if (!names.Add(name)) throw new System.IO.InvalidDataException("Duplicate record field: " + name);
            // A public instance field that is not readonly is used first; otherwise a public
            // non-indexed property with a public setter is used.
            var field = type.GetField(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            var property = type.GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            if (field != null && !field.IsInitOnly)
            {
                destinations.Add(field); converted.Add(decode(values[index + 1], field.FieldType));
            }
            else if (property != null && property.GetIndexParameters().Length == 0 && property.GetSetMethod() != null)
            {
                destinations.Add(property); converted.Add(decode(values[index + 1], property.PropertyType));
            }
            else throw new System.IO.InvalidDataException("No writable public record field: " + name);
        }
        // Every name is checked and every value decoded before the instance is created, so a bad
        // field fails before construction.
        var instance = Activator.CreateInstance(type);
        for (var index = 0; index < destinations.Count; index++)
        {
            if (destinations[index] is System.Reflection.FieldInfo field) field.SetValue(instance, converted[index]);
            else ((System.Reflection.PropertyInfo)destinations[index]).SetValue(instance, converted[index], null);
        }
        return instance;
    }

    public System.Threading.Tasks.Task<Array> BeginReadArray(Type elementType, string path, int count, string sha256)
    {
        var width = Width(elementType);
        // For example, 1000 doubles give 8000 bytes; the cap is 256 MiB, and a negative count is
        // caught by the count check.
        var byteCount = checked((long)count * width);
        if (count < 0 || byteCount > 256L * 1024L * 1024L)
            throw new ArgumentOutOfRangeException("count");
        if (sha256 == null || sha256.Length != 64)
            throw new ArgumentException("An exact SHA-256 digest is required.");
        foreach (var digit in sha256)
            if (!Uri.IsHexDigit(digit)) throw new ArgumentException("Invalid SHA-256 digest.");
        // Arguments and the full path are resolved on the calling thread; the file is read and
        // hashed on the thread pool.
        var full = System.IO.Path.GetFullPath(path);
        return System.Threading.Tasks.Task.Run(() =>
        {
            // BlockCopy copies bytes in machine order, and the file holds little-endian values.
            if (!BitConverter.IsLittleEndian)
                throw new PlatformNotSupportedException("The buffer format is little endian.");
            var bytes = new byte[(int)byteCount];
            using (var stream = new System.IO.FileStream(
                full, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
            {
                // The file must hold exactly count times width bytes.
                if (stream.Length != byteCount)
                    throw new System.IO.InvalidDataException("Buffer size does not match count and element type.");
                var offset = 0;
                while (offset < bytes.Length)
                {
                    var read = stream.Read(bytes, offset, bytes.Length - offset);
                    if (read == 0) throw new System.IO.EndOfStreamException("Incomplete buffer.");
                    offset += read;
                }
                // An extra byte here means the file grew after its length was checked.
                if (stream.ReadByte() != -1)
                    throw new System.IO.InvalidDataException("Buffer changed during preparation.");
            }
            string actual;
            using (var hash = System.Security.Cryptography.SHA256.Create())
                actual = BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "");
            if (!string.Equals(actual, sha256, StringComparison.OrdinalIgnoreCase))
                throw new System.IO.InvalidDataException("Buffer SHA-256 mismatch.");
            var destination = Array.CreateInstance(elementType, count);
            // BlockCopy works on primitive arrays, which Width guarantees.
            Buffer.BlockCopy(bytes, 0, destination, 0, bytes.Length);
            return destination;
        });
    }

    /// <summary>
    /// Returns the byte size of a fixed-width numeric type; bool, char, decimal and any other type
    /// are rejected.
    /// </summary>
    static int Width(Type type)
    {
        if (type == typeof(byte) || type == typeof(sbyte)) return 1;
        if (type == typeof(short) || type == typeof(ushort)) return 2;
        if (type == typeof(int) || type == typeof(uint) || type == typeof(float)) return 4;
        if (type == typeof(long) || type == typeof(ulong) || type == typeof(double)) return 8;
        throw new ArgumentException("Binary arrays require a fixed-width numeric element type; structured layouts belong to a typed capability.");
    }
}
