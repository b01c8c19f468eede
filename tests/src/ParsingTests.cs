/*
 * Checks how content hashes, packed definition versions and guest context messages are parsed from
 * raw bytes. Hashes and versions are tested on their own. For the guest tests, HashMessage builds
 * each message byte by byte, Context copies it into unmanaged memory, and
 * GuestContextHandler.ParseContext reads the message type from those bytes.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using CacheServer;
using EPSecLib;
using Xunit;

namespace VSICTests
{
    public class ParsingTests
    {
        [Fact]
        public void HashFromTextAndFromBytesAreEqual()
        {
            // The 64 hex digits give 32 bytes, two digits per byte in order, so the leading "00ff"
            // puts 0xFF at index 1; ToString gives the digits back in upper case.
            var text = new Hash("00ff" + new string('a', 60));
            Assert.Equal(0xFF, text.Bytes[1]);
            var bytes = Hash.ParseHash(text.Bytes, 0, 32);
            Assert.Equal(text, bytes);
            Assert.Equal(text.GetHashCode(), bytes.GetHashCode());
            Assert.Equal("00FF" + new string('A', 60), bytes.ToString());
        }

        [Fact]
        public void BadHashesAreRejected()
        {
            Assert.Throws<HashParseException>(() => new Hash(new string('a', 63)));
            Assert.Throws<HashParseException>(() => new Hash(new string('g', 64)));
            // ParseHash returns null instead of throwing when fewer than 32 bytes are asked for,
            // or when the offset leaves fewer than 32 bytes in the array.
            Assert.Null(Hash.ParseHash(new byte[32], 0, 31));
            Assert.Null(Hash.ParseHash(new byte[32], 1, 32));
        }

        [Fact]
        public void PackedDefinitionVersionPacksDateAndRevision()
        {
            var packed = new PackedDefinitionVersion(2012, 3, 14, 5);
            // The packed number is the year digits, then two digits for the month, two for the day
            // and three for the revision, so revision 5 ends in 005.
            Assert.Equal(20120314005L, (long)(DefinitionVersion)packed);
            Assert.Throws<DefinitionParseException>(() => new PackedDefinitionVersion(2012, 2, 30, 1));
            Assert.Throws<DefinitionParseException>(() => new PackedDefinitionVersion(2012, 13, 1, 1));
            Assert.Throws<DefinitionParseException>(() => new PackedDefinitionVersion(1899, 1, 1, 1));
            Assert.Throws<DefinitionParseException>(() => (DefinitionVersion)(-1L));
        }

        static EPSecFileEventContext Context(byte[] message)
        {
            // The message is copied into newly allocated unmanaged memory, and the context carries
            // that pointer and the byte length.
            var context = new EPSecFileEventContext { length = (uint)message.Length, ptr = Marshal.AllocHGlobal(message.Length) };
            Marshal.Copy(message, 0, context.ptr, message.Length);
            return context;
        }

        internal static byte[] HashMessage(GuestProtocol.ContextMessageType type, byte fill, int year, byte month, byte day, uint revision)
        {
            // The 44-byte layout is a leading 1, then the message type as a four-byte int in
            // machine byte order at 1 to 4, 32 hash bytes at 5 to 36 and the revision at 37 to 40,
            // then month, day and year minus 1900 in the last three bytes.
            var message = new byte[44];
            message[0] = 1;
            BitConverter.GetBytes((int)type).CopyTo(message, 1);
            for (int i = 5; i < 37; i++) message[i] = fill;
            BitConverter.GetBytes(revision).CopyTo(message, 37);
            message[41] = month;
            message[42] = day;
            message[43] = (byte)(year - 1900);
            return message;
        }

        [Fact]
        public void GuestContextsAreParsedByType()
        {
            var parser = new GuestContextHandler();
            var request = (GuestProtocol.HashRequest)parser.ParseContext(Context(HashMessage(GuestProtocol.ContextMessageType.SUBMIT, 0xab, 2020, 5, 6, 7)));
            Assert.Equal(GuestProtocol.ContextMessageType.SUBMIT, request.TypeInfo.Type);
            Assert.Equal(string.Concat(Enumerable.Repeat("AB", 32)), Hash.ParseHash(request.Hash, 0, 32).ToString());
            Assert.Equal(20200506007L, (long)(DefinitionVersion)request.DefVersion);

            // A heartbeat is 21 bytes with type 4, and its client id starts at byte 5.
            var heartbeat = new byte[21];
            heartbeat[0] = 1;
            heartbeat[1] = 4;
            heartbeat[5] = 0x12;
            var parsed = (GuestProtocol.Heartbeat)parser.ParseContext(Context(heartbeat));
            Assert.Equal(0x12, parsed.SEPClientID[0]);

            var none = new byte[5];
            none[0] = 1;
            none[1] = (byte)GuestProtocol.ContextMessageType.NONE;
            Assert.Null(parser.ParseContext(Context(none)));
            Assert.Null(parser.ParseContext(new EPSecFileEventContext()));
            // Any leading byte other than 1 makes the parser throw rather than return null.
            none[0] = 2;
            Assert.Throws<InvalidOperationException>(() => parser.ParseContext(Context(none)));
        }
    }
}
