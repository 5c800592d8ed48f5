/*
 * Declares the default COM interface of the UTF-8 text file class, covering how to create, append
 * to or open a file, read characters or lines, write text, and query position, line count and end
 * states.
 */
using System;
using System.Runtime.InteropServices;

namespace UTF8File
{
    /// <summary>
    /// IUnknown-only, so callers use vtable slots in declaration order, and DispIds 1 to 14 run in
    /// that same order.
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("CBC02002-5205-11D1-A694-444553540000")]
    public interface IUtf8File
    {
        #region Create
        [DispId(1)]
        void Create(string strFile, bool bUsePreamble);
        #endregion // Create

        #region OpenForAppend
        [DispId(2)]
        void OpenForAppend(string strFile);
        #endregion // OpenForAppend

        #region OpenForRead
        [DispId(3)]
        void OpenForRead(string strFile);
        #endregion // OpenForRead

        #region Read
        [DispId(4)]
        string Read(int iNumCharacters);
        #endregion // Read

        #region ReadLine
        [DispId(5)]
        string ReadLine();
        #endregion // ReadLine

        #region WriteBlankLines
        [DispId(6)]
        void WriteBlankLines(int iNumBlankLines);
        #endregion // WriteBlankLines

        #region WriteCharAsByte
        [DispId(7)]
        void WriteCharAsByte(byte bytChar);
        #endregion // WriteCharAsByte

        #region WriteLine
        [DispId(8)]
        void WriteLine(string strText);
        #endregion // WriteLine

        #region Write
        [DispId(9)]
        void Write(string strText);
        #endregion // Write

        #region ByteOffset
        /// <summary>
        /// Returns the writer's byte position, so it needs a file opened with Create or
        /// OpenForAppend.
        /// </summary>
        [DispId(10)]
        int ByteOffset();
        #endregion // ByteOffset

        #region AtEndOfLine
        /// <summary>
        /// AtEndOfLine, AtEndOfFile and LineNum need a file opened with OpenForRead.
        /// </summary>
        [DispId(11)]
        bool AtEndOfLine();
        #endregion // AtEndOfLine

        #region AtEndOfFile
        [DispId(12)]
        bool AtEndOfFile();
        #endregion // AtEndOfFile

        #region LineNum
        [DispId(13)]
        int LineNum();
        #endregion // LineNum

        #region Close
        [DispId(14)]
        void Close();
        #endregion // Close
    }
}
