/*
 * Tests CoUtf8File, a line-oriented UTF-8 reader and writer, and CoBinaryFile, a reader and writer
 * of typed values, by comparing exact file bytes and reading values back. Each test class works on
 * a new temporary file and deletes it in Dispose.
 */
using System;
using System.IO;
using System.Text;
using UTF8File;
using Xunit;

namespace Tests
{
    public class Utf8FileTests : IDisposable
    {
        /// <summary>
        /// GetTempFileName creates an empty file, a new one for each test instance.
        /// </summary>
        readonly string file = Path.GetTempFileName();

        public void Dispose() => File.Delete(file);

        static byte[] Bytes(string text) => Encoding.UTF8.GetBytes(text);

        /// <summary>
        /// The UTF-8 byte order mark.
        /// </summary>
        static readonly byte[] Preamble = { 0xEF, 0xBB, 0xBF };

        /// <summary>
        /// Each line-ending format, with the preamble switched on or off to cover both.
        /// </summary>
        [Theory]
        [InlineData(LINEFEED_FORMAT.LF_PC, "\r\n", true)]
        [InlineData(LINEFEED_FORMAT.LF_UNIX, "\n", false)]
        [InlineData(LINEFEED_FORMAT.LF_MAC, "\r", true)]
        public void WritesLinesWithChosenEndingAndPreamble(LINEFEED_FORMAT format, string ending, bool preamble)
        {
            var utf8 = new CoUtf8File();
            utf8.SetLinefeedFormat(format);
            utf8.Create(file, preamble);
            utf8.WriteLine("Grüße");
            utf8.Write("x");
            utf8.WriteBlankLines(1);
            // Taken before Close, it equals every byte written, preamble included.
            int offset = utf8.ByteOffset();
            utf8.Close();

            // WriteBlankLines(1) after Write("x") produces one ending, not two, so it ends the
            // partial line instead of adding an empty line after it.
            byte[] expected = Bytes("Grüße" + ending + "x" + ending);
            if (preamble)
                expected = Concat(Preamble, expected);
            Assert.Equal(expected, File.ReadAllBytes(file));
            Assert.Equal(expected.Length, offset);
        }

        static byte[] Concat(byte[] a, byte[] b)
        {
            var all = new byte[a.Length + b.Length];
            a.CopyTo(all, 0);
            b.CopyTo(all, a.Length);
            return all;
        }

        [Fact]
        public void ReadsLinesBack()
        {
            // Mixes CRLF and LF endings, with no ending after the last line.
            File.WriteAllBytes(file, Concat(Preamble, Bytes("eins\r\nzwei café\ndrei")));
            var utf8 = new CoUtf8File();
            utf8.OpenForRead(file);

            Assert.Equal("eins", utf8.ReadLine());
            Assert.Equal("zwei café", utf8.ReadLine());
            Assert.False(utf8.AtEndOfFile());
            Assert.Equal("drei", utf8.ReadLine());
            Assert.True(utf8.AtEndOfFile());
            // LineNum counts the lines read; the null read at the end still increments it, to 4.
            Assert.Equal(3, utf8.LineNum());
            Assert.Null(utf8.ReadLine());
            Assert.Equal(4, utf8.LineNum());
            utf8.Close();
        }

        [Fact]
        public void InvalidFormatThrowsAtCreate()
        {
            var utf8 = new CoUtf8File();
            // An invalid format is stored without complaint; only Create rejects it with
            // ArgumentException.
            utf8.SetLinefeedFormat(LINEFEED_FORMAT.LF_INVALID);

            Assert.Equal(LINEFEED_FORMAT.LF_INVALID, utf8.GetLinefeedFormat());
            Assert.Throws<ArgumentException>(() => utf8.Create(file, true));
            utf8.Close();
        }

        [Fact]
        public void AppendsWithoutPreambleAndWritesHighCharsAsTwoBytes()
        {
            File.WriteAllBytes(file, Bytes("a\n"));
            var utf8 = new CoUtf8File();
            utf8.SetLinefeedFormat(LINEFEED_FORMAT.LF_UNIX);
            // Appending writes no preamble in front of the new bytes.
            utf8.OpenForAppend(file);
            // 0xE9 is written as the character U+00E9, which takes the two UTF-8 bytes C3 A9.
            utf8.WriteCharAsByte(0xE9);
            utf8.WriteCharAsByte((byte)'b');
            utf8.WriteLine("");
            utf8.Close();

            Assert.Equal(new byte[] { (byte)'a', 10, 0xC3, 0xA9, (byte)'b', 10 }, File.ReadAllBytes(file));
        }

        [Fact]
        public void ReadCountsLineBreaksAndAtEndOfLineSeesFirstCharOfEnding()
        {
            // Read(n) returns n characters, line endings included, and AtEndOfLine is true when
            // the next character is '\r'. LineNum is 1 after the first CRLF; the last CRLF is
            // split across two Read calls, and the count ends at 4.
            File.WriteAllText(file, "a\r\nb\nc\r\nd");
            var utf8 = new CoUtf8File();
            utf8.OpenForRead(file);

            Assert.Equal("a", utf8.Read(1));
            Assert.True(utf8.AtEndOfLine());
            Assert.Equal("\r\nb", utf8.Read(3));
            Assert.False(utf8.AtEndOfLine());
            Assert.Equal(1, utf8.LineNum());
            Assert.Equal("\nc\r", utf8.Read(3));
            Assert.Equal("\nd", utf8.Read(10));
            Assert.Equal(4, utf8.LineNum());
            // Reading past the end returns an empty string, not null.
            Assert.Equal("", utf8.Read(10));

            // Reopening resets LineNum to 0, and under LF_UNIX a '\r' no longer counts as the end
            // of a line.
            utf8.SetLinefeedFormat(LINEFEED_FORMAT.LF_UNIX);
            utf8.OpenForRead(file);
            Assert.Equal(0, utf8.LineNum());
            utf8.Read(1);
            Assert.False(utf8.AtEndOfLine());
            utf8.Close();
        }
    }

    public class BinaryFileTests : IDisposable
    {
        readonly string file = Path.GetTempFileName();

        public void Dispose() => File.Delete(file);

        [Fact]
        public void WritesAndReadsValuesBack()
        {
            var binary = new CoBinaryFile();
            binary.Create(file);
            binary.WriteInt(-42);
            binary.WriteDouble(3.25);
            binary.WriteShort(7);
            binary.WriteByte(200);
            binary.WriteString("plain");
            byte[] raw = { 1, 2, 3 };
            binary.WriteByteArray(ref raw);
            binary.WriteString2(1, "héllo");
            // int 4, double 8, short 2, byte 1, WriteString 4 + 5 for "plain", the raw 3 bytes,
            // then WriteString2 with a 1-byte prefix and 6 UTF-8 bytes, because é takes two.
            Assert.Equal(4 + 8 + 2 + 1 + 4 + 5 + 3 + 1 + 6, binary.ByteOffset2());
            binary.Close();

            binary = new CoBinaryFile();
            binary.OpenForRead(file);
            Assert.Equal(-42, binary.ReadInt());
            Assert.Equal(3.25, binary.ReadDouble());
            Assert.Equal(7, binary.ReadShort());
            Assert.Equal(200, binary.ReadByte());
            Assert.Equal("plain", binary.ReadString());
            Assert.Equal(raw, binary.ReadByteArray(3));
            // The one-byte prefix that WriteString2 wrote holds the UTF-8 byte count, 6.
            Assert.Equal(6, binary.ReadByte());
            Assert.Equal("héllo", Encoding.UTF8.GetString(binary.ReadByteArray(6)));
            binary.Close();
        }

        [Fact]
        public void WriteString2PrefixWidthsAndLimits()
        {
            var binary = new CoBinaryFile();
            binary.Create(file);
            // The limit counts UTF-8 bytes, not characters: 255 bytes fit a 1-byte prefix, but 128
            // 'é' make 256 bytes and are refused. 65536 bytes do not fit 2 bytes, and a prefix
            // width of 4 is refused.
            binary.WriteString2(1, new string('a', 255));
            binary.WriteString2(2, new string('b', 256));
            Assert.Equal(1 + 255 + 2 + 256, binary.ByteOffset2());

            Assert.Throws<ArgumentException>(() => binary.WriteString2(1, new string('é', 128)));
            Assert.Throws<ArgumentException>(() => binary.WriteString2(2, new string('c', 65536)));
            Assert.Throws<ArgumentException>(() => binary.WriteString2(4, "d"));
            // Refused writes leave the offset where it was.
            Assert.Equal(1 + 255 + 2 + 256, binary.ByteOffset2());
            binary.Close();

            byte[] bytes = File.ReadAllBytes(file);
            Assert.Equal(255, bytes[0]);
            // The 2-byte prefix starts at byte 256, right after 1 + 255 bytes.
            Assert.Equal(256, BitConverter.ToUInt16(bytes, 256));
        }
    }
}
