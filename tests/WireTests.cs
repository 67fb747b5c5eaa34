/*
 * Checks the binary framing of protocol messages through Wire. One message holding every value
 * kind must round-trip through Write and Read with nothing left over. Hand-built frames with a bad
 * kind, count, length or trailing data must be refused by Unpack. The assembly attribute turns off
 * parallel test runs for every test class in the assembly.
 */
using System;
using System.IO;
using Skunkworks.Protocol;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class WireTests
{
    [Fact]
    public void MessageWithEveryValueKindRoundTrips()
    {
        // One value of each kind, with edge inputs such as a negative int, a 64-bit value above 32
        // bits and a non-ASCII string.
        var message = new Message(42, MessageKind.Call, Value.Null(), Value.Boolean(true), Value.Int32(-7), Value.Int64(1L << 40),
            Value.Single(1.5f), Value.Double(-2.25), Value.String("héllo"), Value.Object(9), Value.TypeRef(3),
            Value.Bytes(new byte[] { 1, 2, 3 }), Value.BatchRef(2));
        var stream = new MemoryStream();
        Wire.Write(stream, message);
        // Rewinds so that Read starts at the frame Write produced.
        stream.Position = 0;
        var read = Wire.Read(stream);

        Assert.Equal(42, read.Id);
        Assert.Equal(MessageKind.Call, read.Kind);
        Assert.Equal(message.Values.Length, read.Values.Length);
        for (int index = 0; index < message.Values.Length; index++)
        {
            Assert.Equal(message.Values[index].Kind, read.Values[index].Kind);
            Assert.Equal(message.Values[index].Raw, read.Values[index].Raw);
        }
        // Read must consume exactly the bytes written.
        Assert.Equal(stream.Length, stream.Position);
    }

    /// <summary>
    /// Builds a raw frame in BinaryWriter's little-endian form: one kind byte, an eight-byte id of
    /// 1, a four-byte value count, then the given value bytes unchanged.
    /// </summary>
    static byte[] Frame(byte kind, int count, params byte[] values)
    {
        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        writer.Write(kind);
        writer.Write(1L);
        writer.Write(count);
        writer.Write(values);
        return stream.ToArray();
    }

    [Fact]
    public void MalformedFramesAreRefused()
    {
        // Kind 19 is not accepted.
        Assert.Throws<InvalidDataException>(() => Wire.Unpack(Frame(19, 0)));
        Assert.Throws<InvalidDataException>(() => Wire.Unpack(Frame((byte)MessageKind.Get, -1)));
        // Negative counts and a count of 4097 are both refused.
        Assert.Throws<InvalidDataException>(() => Wire.Unpack(Frame((byte)MessageKind.Get, 4097)));
        // A string whose four length bytes are all 0xff is refused.
        Assert.Throws<InvalidDataException>(() => Wire.Unpack(Frame((byte)MessageKind.Get, 1, (byte)ValueKind.String, 0xff, 0xff, 0xff, 0xff)));
        // A Null value followed by an extra byte leaves trailing data, which is refused.
        Assert.Throws<InvalidDataException>(() => Wire.Unpack(Frame((byte)MessageKind.Get, 1, (byte)ValueKind.Null, 0)));
        // A Bytes length of 5 with only one byte present runs off the end of the data.
        Assert.Throws<EndOfStreamException>(() => Wire.Unpack(Frame((byte)MessageKind.Get, 1, (byte)ValueKind.Bytes, 5, 0, 0, 0, 1)));
        // A stream that starts with the four bytes of 1024 * 1024 + 1 is refused by Read.
        Assert.Throws<InvalidDataException>(() => Wire.Read(new MemoryStream(BitConverter.GetBytes(1024 * 1024 + 1))));
    }
}
