/*
 * Wraps a StreamReader and a StreamWriter behind COM interfaces to write UTF-8 text with a chosen
 * line ending and to read text while counting lines. Create or OpenForAppend opens the writer and
 * OpenForRead opens the reader, and the other calls assume the matching stream is already open.
 * The linefeed format is shared state, read when a writer opens and by AtEndOfLine.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace UTF8File
{
    /// <summary>
    /// Summary description for CoUTF8File.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("CBC02001-5205-11D1-A694-444553540000")]
    [ComVisible(true)]
    [ComDefaultInterface(typeof(IUtf8File))]
    public class CoUtf8File : IUtf8File, ILinefeedFormat, IDisposable
    {
        /// <summary>
        /// Reset to zero by OpenForRead and advanced by Read and ReadLine.
        /// </summary>
        private int            iLineNum;
        /// <summary>
        /// Copied into NewLine only when a writer opens, so changing it later leaves an already
        /// open writer unchanged.
        /// </summary>
        private LINEFEED_FORMAT enumLinefeedFormat = LINEFEED_FORMAT.LF_PC;
        private StreamReader   reader;
        private StreamWriter   writer;
        // Add metatags in an attempt to improve performance.
        private Regex          newline = new Regex("\r\n|\n|\r", RegexOptions.Multiline | RegexOptions.Compiled);

        #region Private helper functions
        /// <summary>
        /// LF_INVALID or any undefined value throws ArgumentException.
        /// </summary>
        static private string LinefeedToString(LINEFEED_FORMAT enumLinefeed)
        {
            switch (enumLinefeed)
            {
                case LINEFEED_FORMAT.LF_PC:
                    return "\r\n";

                case LINEFEED_FORMAT.LF_UNIX:
                    return "\n";

                case LINEFEED_FORMAT.LF_MAC:
                    return "\r";

                default:
                    throw(new System.ArgumentException("The linefeed type is invalid."));
            }
        }
        #endregion Private helper members

        #region Create
        public void Create(string strFile, bool bUsePreamble)
        {
            // Passing true writes a UTF-8 byte order mark, and any existing file is overwritten.
            writer = new StreamWriter(strFile, false, new UTF8Encoding(bUsePreamble));
            // Force the linefeed type to ensure uniformity.
            writer.NewLine = LinefeedToString(enumLinefeedFormat);
        }
        #endregion // Create

        #region OpenForAppend
        public void OpenForAppend(string strFile)
        {
            // No encoding is given, so the StreamWriter default applies, which is UTF-8 without a
            // byte order mark.
            writer = new StreamWriter(strFile, true);
            // Force the linefeed type to ensure uniformity.
            writer.NewLine = LinefeedToString(enumLinefeedFormat);
        }
        #endregion // OpenForAppend

        #region OpenForRead
        public void OpenForRead(string strFile)
        {
            iLineNum = 0;
            // Passing true detects the encoding from a byte order mark, and UTF-8 is used when
            // there is none.
            reader = new StreamReader(strFile, true);
        }
        #endregion // OpenForRead

        #region Read
        public string Read(int iNumCharacters)
        {
            char[] achrChars = new char[iNumCharacters];
            // Near the end of the file, fewer characters than asked for can come back, and only
            // those are kept.
            int iNumRead = reader.Read(achrChars, 0, iNumCharacters);

            // Convert the character array to a string.
            string strCharacters = new string(achrChars, 0, iNumRead);

            // See how many linefeed this string incorporates.
            MatchCollection mc = newline.Matches(strCharacters);
            // The pattern tries \r\n first, so a CRLF pair is one match, and reading
            // "ab\r\ncd\nef" adds 2.
            this.iLineNum += mc.Count;

            return strCharacters;
        }
        #endregion // Read

        #region ReadLine
        public string ReadLine()
        {
            // The count rises on every call, even one at end of file that returns null.
            ++iLineNum;
            return reader.ReadLine();
        }
        #endregion // ReadLine

        #region WriteBlankLines
        public void WriteBlankLines(int iNumBlankLines)
        {
            for (int i=0; i < iNumBlankLines; ++i)
            {
                writer.WriteLine();
            }
        }
        #endregion // WriteBlankLines

        #region WriteCharAsByte
        public void WriteCharAsByte(byte bytChar)
        {
            // The byte becomes a code point from U+0000 to U+00FF and is then UTF-8 encoded, so
            // 0x41 stays one byte while 0xE9 becomes 'é' and is written as C3 A9.
            char chr = (char)bytChar;
            writer.Write(chr);
        }
        #endregion // WriteCharAsByte

        #region WriteLine
        public void WriteLine(string strText)
        {
            writer.WriteLine(strText);
        }
        #endregion // WriteLine

        #region Write
        public void Write(string strText)
        {
            writer.Write(strText);
        }
        #endregion // Write

        #region ByteOffset
        public int ByteOffset()
        {
            // Flushing moves buffered text into the stream so that Position counts all bytes
            // written.
            writer.Flush();
            return (int)writer.BaseStream.Position;
        }
        #endregion // ByteOffset

        #region AtEndOfLine
        public bool AtEndOfLine()
        {
            string strLinefeed = CoUtf8File.LinefeedToString(enumLinefeedFormat);
            // Only the first character of the line ending is compared, so with LF_PC a lone \r
            // matches, and Peek gives -1 at end of file.
            return (reader.Peek() == strLinefeed[0]);
        }
        #endregion // AtEndOfLine

        #region AtEndOfFile
        public bool AtEndOfFile()
        {
            return reader.EndOfStream;
        }
        #endregion // AtEndOfFile

        #region LineNum
        public int LineNum()
        {
            return iLineNum;
        }
        #endregion // LineNum

        #region Close
        public void Close()
        {
            if (writer != null)
            {
                writer.Close();
            }
            if (reader != null)
            {
                reader.Close();
            }
        }
        #endregion // Close

        #region GetLinefeedFormat
        public LINEFEED_FORMAT GetLinefeedFormat()
        {
            return enumLinefeedFormat;
        }
        #endregion // GetLinefeedFormat

        #region SetLinefeedFormat
        public void SetLinefeedFormat(LINEFEED_FORMAT enumFormat)
        {
            enumLinefeedFormat = enumFormat;
        }
        #endregion // SetLinefeedFormat

        #region IDisposable::Dispose
        public void Dispose()
        {
            this.Close();
        }
        #endregion // Dispose
    }
}
