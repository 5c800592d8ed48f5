/*
 * Declares a COM interface for reading and writing binary values such as single bytes, doubles,
 * ints, shorts, strings and byte arrays, with Create or OpenForRead to begin and Close to end.
 */
using System;
using System.Runtime.InteropServices;

namespace UTF8File
{
    /// <summary>
    /// Clients of an IUnknown-only interface bind through vtable slots that follow declaration
    /// order, so members must not be reordered or inserted before existing ones.
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("CBC02006-5205-11D1-A694-444553540000")]
    public interface IBinaryFile
    {
        [DispId(1)]
        void Create(string strFile);

        [DispId(2)]
        void OpenForRead(string strFile);

        [DispId(3)]
        byte ReadByte();

        [DispId(4)]
        double ReadDouble();

        [DispId(5)]
        int ReadInt();

        [DispId(6)]
        short ReadShort();

        [DispId(7)]
        string ReadString();

        [DispId(8)]
        byte[] ReadByteArray(int iNumBytes);

        [DispId(9)]
        void WriteByte(byte bytValue);

        [DispId(10)]
        void WriteDouble(double dValue);

        [DispId(11)]
        void WriteInt(int iValue);

        [DispId(12)]
        void WriteShort(short nValue);

        [DispId(13)]
        void WriteString(string strValue);

        [DispId(14)]
        void WriteByteArray(ref byte[] abytValues);

        [DispId(15)]
        void Close();

        [DispId(16)]
        void WriteString2(int iPrefixWidth, string strValue);

        [DispId(17)]
        double ByteOffset2();
    }
}
