/*
 * Encodes and decodes length-prefixed binary frames that each carry one message of typed values. A
 * frame is a 4-byte little-endian length followed by a body holding a kind byte, an 8-byte id, a
 * 4-byte value count and then each value as a kind byte plus its payload. Write and Read handle
 * the length prefix on a stream, while Pack and Unpack build and parse the body alone. Both
 * directions enforce the same WireSchema limits on frame size and value count.
 */
using System;
using System.IO;
using System.Text;

namespace Skunkworks.Protocol {

/// <summary>
/// Immutable tagged value whose Kind says which CLR type is boxed in raw. The constructor is
/// private, so the static factories are the only way to pair a kind with a payload.
/// </summary>
public sealed class Value {
    private readonly object raw;
    public ValueKind Kind { get; private set; }
    public object Raw { get { return raw; } }

    private Value(ValueKind kind, object raw) {
        Kind = kind;
        this.raw = raw;
    }

    public static Value Null() { return new Value(ValueKind.Null, null); }
    public static Value Boolean(bool value) { return new Value(ValueKind.Boolean, value); }
    public static Value Int32(int value) { return new Value(ValueKind.Int32, value); }
    public static Value Int64(long value) { return new Value(ValueKind.Int64, value); }
    public static Value Single(float value) { return new Value(ValueKind.Single, value); }
    public static Value Double(double value) { return new Value(ValueKind.Double, value); }
    /// <summary>
    /// Null strings are rejected, so a String value always holds text; absence is sent with the
    /// Null kind instead.
    /// </summary>
    public static Value String(string value) {
        if (value == null) { throw new ArgumentNullException("value"); }
        return new Value(ValueKind.String, value);
    }
    /// <summary>
    /// Object and TypeRef both carry a long but get different kinds, so calling AsObject on a value
    /// made by TypeRef throws.
    /// </summary>
    public static Value Object(long reference) { return new Value(ValueKind.Object, reference); }
    public static Value TypeRef(long reference) { return new Value(ValueKind.Type, reference); }
    public static Value Bytes(byte[] value) {
        if (value == null) { throw new ArgumentNullException("value"); }
        return new Value(ValueKind.Bytes, value);
    }
    /// <summary>
    /// Negative indexes are rejected here, and this also applies to batch indexes decoded from the
    /// wire.
    /// </summary>
    public static Value BatchRef(int index) {
        if (index < 0) { throw new ArgumentOutOfRangeException("index"); }
        return new Value(ValueKind.Batch, index);
    }

    /// <summary>
    /// Each accessor checks the kind before unboxing, so a mismatch raises InvalidDataException
    /// naming both kinds instead of an InvalidCastException.
    /// </summary>
    public bool AsBoolean() { Require(ValueKind.Boolean); return (bool)raw; }
    public int AsInt32() { Require(ValueKind.Int32); return (int)raw; }
    public long AsInt64() { Require(ValueKind.Int64); return (long)raw; }
    public float AsSingle() { Require(ValueKind.Single); return (float)raw; }
    public double AsDouble() { Require(ValueKind.Double); return (double)raw; }
    public string AsString() { Require(ValueKind.String); return (string)raw; }
    public long AsObject() { Require(ValueKind.Object); return (long)raw; }
    public long AsType() { Require(ValueKind.Type); return (long)raw; }
    public byte[] AsBytes() { Require(ValueKind.Bytes); return (byte[])raw; }
    public int AsBatch() { Require(ValueKind.Batch); return (int)raw; }
    private void Require(ValueKind expected) {
        if (Kind != expected) {
            throw new InvalidDataException("Expected " + expected + ", got " + Kind + ".");
        }
    }
}

public sealed class Message {
    public long Id { get; private set; }
    public MessageKind Kind { get; private set; }
    public Value[] Values { get; private set; }
    /// <summary>
    /// A null values argument becomes an empty array, so Pack can read Values.Length without a null
    /// check.
    /// </summary>
    public Message(long id, MessageKind kind, params Value[] values) {
        Id = id; Kind = kind; Values = values ?? Array.Empty<Value>();
    }
}

public static class Wire {
    private const int MaxFrame = WireSchema.MaxFrame;
    private const int MaxValues = WireSchema.MaxValues;

    /// <summary>
    /// The whole body is packed first so its length is known for the prefix. The writer is opened
    /// with leaveOpen true, so disposing it leaves the caller's stream open. For example, a Call
    /// with one Int32 value has a body of 1 + 8 + 4 + 1 + 4 = 18 bytes, which makes a 22-byte
    /// frame.
    /// </summary>
    public static void Write(Stream stream, Message message) {
        byte[] packed = Pack(message);
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, true)) {
            writer.Write(packed.Length);
            writer.Write(packed);
            writer.Flush();
        }
    }
    public static Message Read(Stream stream) {
        using (var reader = new BinaryReader(stream, Encoding.UTF8, true)) {
            // The length is checked before ReadBytes allocates, so a corrupt or negative prefix
            // cannot request more than MaxFrame bytes.
            int length = reader.ReadInt32();
            if (length < 0 || length > MaxFrame) {
                throw new InvalidDataException("Invalid wire frame length.");
            }
            byte[] body = reader.ReadBytes(length);
            // ReadBytes returns fewer bytes when the stream ends early, and that short read is
            // reported as EndOfStreamException.
            if (body.Length != length) { throw new EndOfStreamException(); }
            return Unpack(body);
        }
    }
    /// <summary>
    /// The kind and value count are checked before writing, but the size limit can only be checked
    /// after the whole body has been serialized into memory.
    /// </summary>
    public static byte[] Pack(Message message) {
        if (message == null || message.Values.Length > MaxValues ||
            !Enum.IsDefined(typeof(MessageKind), message.Kind)) {
            throw new InvalidDataException("Invalid message kind or value count.");
        }
        using (var stream = new MemoryStream()) {
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true)) {
                // This field order of kind, id, count and values must match the reads in Unpack
                // exactly.
                writer.Write((byte)message.Kind);
                writer.Write(message.Id);
                writer.Write(message.Values.Length);
                for (int index = 0; index < message.Values.Length; index += 1) {
                    WriteValue(writer, message.Values[index]);
                }
                writer.Flush();
                if (stream.Length > MaxFrame) {
                    throw new InvalidDataException("Wire frame too large.");
                }
                return stream.ToArray();
            }
        }
    }
    public static Message Unpack(byte[] body) {
        if (body == null) { throw new ArgumentNullException("body"); }
        // This repeats the size check from Read so that callers handing over a body directly get
        // the same limit.
        if (body.Length > MaxFrame) { throw new InvalidDataException("Wire frame too large."); }
        using (var stream = new MemoryStream(body, false))
        using (var reader = new BinaryReader(stream, Encoding.UTF8, true)) {
            // Casting a byte to the enum always succeeds, so IsDefined is what rejects values such
            // as 3 that have no MessageKind member.
            var kind = (MessageKind)reader.ReadByte();
            if (!Enum.IsDefined(typeof(MessageKind), kind)) {
                throw new InvalidDataException("Unknown message kind.");
            }
            long id = reader.ReadInt64();
            int count = reader.ReadInt32();
            if (count < 0 || count > MaxValues) {
                throw new InvalidDataException("Invalid wire value count.");
            }
            var values = new Value[count];
            for (int index = 0; index < count; index += 1) {
                values[index] = ReadValue(reader);
            }
            // Requiring the body to be consumed exactly means a frame with extra bytes after its
            // last value is rejected rather than silently accepted.
            if (stream.Position != stream.Length) {
                throw new InvalidDataException("Trailing bytes in wire frame.");
            }
            return new Message(id, kind, values);
        }
    }
    /// <summary>
    /// Each value is written as its kind byte followed by a fixed-size payload, except for String
    /// and Bytes, which are prefixed with a 4-byte length. Null writes the tag alone.
    /// </summary>
    private static void WriteValue(BinaryWriter writer, Value value) {
        writer.Write((byte)value.Kind);
        switch (value.Kind) {
            case ValueKind.Null: break;
            case ValueKind.Boolean: writer.Write(value.AsBoolean()); break;
            case ValueKind.Int32: writer.Write(value.AsInt32()); break;
            case ValueKind.Int64: writer.Write(value.AsInt64()); break;
            case ValueKind.Single: writer.Write(value.AsSingle()); break;
            case ValueKind.Double: writer.Write(value.AsDouble()); break;
            case ValueKind.String: WriteString(writer, value.AsString()); break;
            case ValueKind.Object: writer.Write(value.AsObject()); break;
            case ValueKind.Type: writer.Write(value.AsType()); break;
            case ValueKind.Bytes:
                byte[] bytes = value.AsBytes();
                writer.Write(bytes.Length); writer.Write(bytes); break;
            case ValueKind.Batch: writer.Write(value.AsBatch()); break;
            default: throw new InvalidDataException("Unknown wire value kind.");
        }
    }
    /// <summary>
    /// Reads a kind byte and then decodes its payload in the same layout that WriteValue uses. A
    /// byte that matches no kind falls to the default case and throws.
    /// </summary>
    private static Value ReadValue(BinaryReader reader) {
        var kind = (ValueKind)reader.ReadByte();
        switch (kind) {
            case ValueKind.Null: return Value.Null();
            case ValueKind.Boolean: return Value.Boolean(reader.ReadBoolean());
            case ValueKind.Int32: return Value.Int32(reader.ReadInt32());
            case ValueKind.Int64: return Value.Int64(reader.ReadInt64());
            case ValueKind.Single: return Value.Single(reader.ReadSingle());
            case ValueKind.Double: return Value.Double(reader.ReadDouble());
            case ValueKind.String: return Value.String(ReadString(reader));
            case ValueKind.Object: return Value.Object(reader.ReadInt64());
            case ValueKind.Type: return Value.TypeRef(reader.ReadInt64());
            case ValueKind.Bytes:
                int length = reader.ReadInt32();
                // The length is bounded before allocation. Because the body is already capped at
                // MaxFrame, an oversized but in-range length ends in the short-read
                // EndOfStreamException below.
                if (length < 0 || length > MaxFrame) {
                    throw new InvalidDataException("Invalid byte array length.");
                }
                byte[] bytes = reader.ReadBytes(length);
                if (bytes.Length != length) { throw new EndOfStreamException(); }
                return Value.Bytes(bytes);
            // A negative index read from the wire surfaces as ArgumentOutOfRangeException from
            // BatchRef, not as InvalidDataException.
            case ValueKind.Batch: return Value.BatchRef(reader.ReadInt32());
            default: throw new InvalidDataException("Unknown wire value kind.");
        }
    }
    /// <summary>
    /// The length prefix counts UTF-8 bytes, not characters, so "abc" is written as the length 3
    /// followed by 3 bytes.
    /// </summary>
    private static void WriteString(BinaryWriter writer, string value) {
        byte[] bytes = Encoding.UTF8.GetBytes(value);
        if (bytes.Length > MaxFrame) { throw new InvalidDataException("String too large."); }
        writer.Write(bytes.Length); writer.Write(bytes);
    }
    /// <summary>
    /// Decoding mirrors WriteString and applies the same MaxFrame bound and the same short-read
    /// check as byte arrays.
    /// </summary>
    private static string ReadString(BinaryReader reader) {
        int length = reader.ReadInt32();
        if (length < 0 || length > MaxFrame) {
            throw new InvalidDataException("Invalid string length.");
        }
        byte[] bytes = reader.ReadBytes(length);
        if (bytes.Length != length) { throw new EndOfStreamException(); }
        return Encoding.UTF8.GetString(bytes);
    }
}
}
