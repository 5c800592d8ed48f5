/*
 * Wraps one BinaryWriter and one BinaryReader in a COM-visible class so COM callers can write and
 * read typed values in a file. Create or OpenForRead must run before the matching write or read
 * calls, because those calls use the field that each one sets. Close ends whichever of the two
 * exists. Strings are stored in two formats: ASCII bytes after a four-byte length, which
 * ReadString reads back, or UTF-8 bytes after a one- or two-byte length.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;

namespace UTF8File
{
    [
        ClassInterface( ClassInterfaceType.None ),
        Guid("CBC02005-5205-11D1-A694-444553540000"),
        ComVisible(true),
        ComDefaultInterface(typeof(UTF8File.IBinaryFile))
    ]
    public class CoBinaryFile : IBinaryFile    
    {
        /// <summary>
        /// Set by OpenForRead and used by every Read method.
        /// </summary>
        private BinaryReader    reader;
        /// <summary>
        /// Set by Create and used by every Write method and by ByteOffset2.
        /// </summary>
        private BinaryWriter    writer;

        #region implementation of IBinaryFile
        public void WriteString2( int iPrefixWidth, string strValue )
        {
            byte[]  valArray    = System.Text.Encoding.UTF8.GetBytes( strValue );
            // The prefix width sets the size of the length field. For example, a 300-byte UTF-8
            // string is written as ushort 300 with width 2 but throws with width 1, because 300 >
            // 255. Any other width throws before anything is written.
            switch( iPrefixWidth )
            {
            case 1:
                if( valArray.Length > 255 )
                    throw new ArgumentException();
                writer.Write( (byte)valArray.Length );
                break;
            case 2:
                if( valArray.Length > 65535 )
                    throw new ArgumentException();
                writer.Write( (ushort)valArray.Length );
                break;
            default:    
                throw new ArgumentException();
            }
            writer.Write( valArray );
        }
        public double ByteOffset2()
        {
            // Flushes the underlying stream, then returns its current position as a double for the
            // COM caller.
            writer.BaseStream.Flush();
            return writer.BaseStream.Position;
        }
        #endregion

        #region implementation of IBinaryFile


        public void Create( string strFile )
        {
            writer  = new BinaryWriter( File.Open( strFile, FileMode.Create ) );
        }
        public void OpenForRead( string strFile )
        {
            reader  = new BinaryReader( File.Open( strFile, FileMode.Open ) );
        }

        public byte ReadByte()
        {
            return reader.ReadByte();
        }

        public double ReadDouble()
        {
            return reader.ReadDouble();
        }

        public int ReadInt()
        {
            return reader.ReadInt32();
        }

        public short ReadShort()
        {
            return reader.ReadInt16();
        }

        public string ReadString()
        {
            // Expects the four-byte length that WriteString writes, then decodes that many bytes
            // as ASCII.
            int         len  = ReadInt();
            byte[]      val  = ReadByteArray( len );
            return Encoding.ASCII.GetString( val );
        }

        public byte[] ReadByteArray( int iNumBytes )
        {
            return reader.ReadBytes( iNumBytes );
        }

        public void WriteByte( byte bytValue )
        {
            writer.Write( bytValue );
        }
        public void WriteDouble( double dValue )
        {
            writer.Write( dValue );
        }
        public void WriteInt( int iValue )
        {
            writer.Write( iValue );
        }
        public void WriteShort( short nValue )
        {
            writer.Write( nValue );
        }
        public void WriteString( string strValue )
        {
            byte[] valArray	= Encoding.ASCII.GetBytes( strValue );
            WriteInt( valArray.Length );
            WriteByteArray( ref valArray );
        }
        public void WriteByteArray( ref byte[] abytValues )
        {
            writer.Write( abytValues );
        }
        public void Close()
        {
            // Either field may be null if only one of Create or OpenForRead was called.
            if( writer != null )
                writer.Close();
            if( reader != null )
                reader.Close();
        }
        #endregion
    }
}
