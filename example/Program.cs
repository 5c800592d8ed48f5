/*
 * Runs one command-line command chosen by the first argument and drives the libraries through
 * their COM interfaces. Main maps the outcome to an exit code: 0 on success, 1 on an error message
 * or a failed XLIFF import, and 2 for usage. A missing argument shows up as
 * IndexOutOfRangeException when args is indexed, which Main turns into the usage text; Upload and
 * Xliff throw that same exception on purpose for an unknown sub-choice. Callback prints the
 * upload's trace the way a host's progress window would.
 */
using System;
using System.IO;
using System.Linq;
using Autoupload;
using UTF8File;

namespace Example
{
    /// <summary>
    /// Does the host program's part: creates the libraries' classes and calls them through their
    /// COM interfaces, one command at a time.
    /// </summary>
    class Program
    {
        const string Usage = @"usage:
  utf8 <in> <out> <pc|unix|mac>
  binary <file> <int> <double> <text>
  upload <ftp|ftps|sftp> <host> <port> <user> <password> <study> <local web folder> <remote path> [active <low port> <high port>]
  encrypt <in> <out>
  xliff export <out> <study> <source language> <target language> <id>=<text>...
  xliff import <file>";

        /// <summary>
        /// Prints what the upload reports, as a host's progress window would.
        /// </summary>
        class Callback : IAutoUploadCallback
        {
            public void SendHandler(string message, int progress, bool isupload)
            {
                // The {1} placeholder appears only in the upload format, so progress is printed
                // only for file transfers.
                Console.WriteLine(isupload ? "> {0} {1}%" : "> {0}", message, progress);
            }

            public void ReceiveHandler(string message, int progress, bool isdownload)
            {
                Console.WriteLine("< " + message);
            }

            public void MessageHandler(string message)
            {
                // Write without a newline, so step messages run together on one line; Upload
                // prints the closing newline.
                Console.Write(message);
            }
        }

        static int Main(string[] args)
        {
            try
            {
                // With no arguments the empty string falls through to the usage text.
                switch (args.Length > 0 ? args[0] : "")
                {
                    case "utf8": Utf8(args[1], args[2], args[3]); break;
                    case "binary": Binary(args[1], int.Parse(args[2]), double.Parse(args[3]), args[4]); break;
                    case "upload": Upload(args); break;
                    case "encrypt": new AutoUpload().EncryptFile(args[1], args[2]); break;
                    // A false result from Xliff means Load refused the file, which gives exit code
                    // 1.
                    case "xliff": return Xliff(args) ? 0 : 1;
                    default: Console.Error.WriteLine(Usage); return 2;
                }
            }
            catch (IndexOutOfRangeException)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
            return 0;
        }

        static void Utf8(string strIn, string strOut, string strFormat)
        {
            IUtf8File oIn = new CoUtf8File();
            // The output object's linefeed format then comes from the third argument; any text
            // other than pc, unix or mac selects LF_INVALID.
            IUtf8File oOut = new CoUtf8File();
            ((ILinefeedFormat)oOut).SetLinefeedFormat(strFormat == "pc" ? LINEFEED_FORMAT.LF_PC : strFormat == "unix" ? LINEFEED_FORMAT.LF_UNIX : strFormat == "mac" ? LINEFEED_FORMAT.LF_MAC : LINEFEED_FORMAT.LF_INVALID);
            oIn.OpenForRead(strIn);
            oOut.Create(strOut, true);
            while (!oIn.AtEndOfFile())
            {
                oOut.WriteLine(oIn.ReadLine());
            }
            // LineNum is read after the loop, so it reports how far reading got through the input.
            Console.WriteLine("LineNum: " + oIn.LineNum());
            Console.WriteLine("ByteOffset: " + oOut.ByteOffset());
            oIn.Close();
            oOut.Close();
        }

        static void Binary(string strFile, int iValue, double dValue, string strText)
        {
            IBinaryFile oFile = new CoBinaryFile();
            oFile.Create(strFile);
            oFile.WriteInt(iValue);
            oFile.WriteDouble(dValue);
            oFile.WriteString(strText);
            // The two WriteString2 calls are read back below with a one-byte and a two-byte length
            // in front of the UTF-8 bytes.
            oFile.WriteString2(1, strText);
            oFile.WriteString2(2, strText);
            Console.WriteLine("ByteOffset2: " + oFile.ByteOffset2());
            oFile.Close();

            // A fresh object reopens the file, and the values are read back in the order they were
            // written; a different order would misread every field.
            oFile = new CoBinaryFile();
            oFile.OpenForRead(strFile);
            Console.WriteLine("ReadInt: " + oFile.ReadInt());
            Console.WriteLine("ReadDouble: " + oFile.ReadDouble());
            Console.WriteLine("ReadString: " + oFile.ReadString());
            Console.WriteLine("WriteString2(1): " + System.Text.Encoding.UTF8.GetString(oFile.ReadByteArray(oFile.ReadByte())));
            Console.WriteLine("WriteString2(2): " + System.Text.Encoding.UTF8.GetString(oFile.ReadByteArray(oFile.ReadShort())));
            oFile.Close();
        }

        static void Upload(string[] args)
        {
            string[] astrTypes = { "ftp", "ftps", "sftp" };
            // The index is the FTPType value passed on: 0 FTP, 1 FTPS (SSL), 2 SFTP (SSH). An
            // unknown name throws IndexOutOfRangeException so that Main prints the usage text.
            int iType = Array.IndexOf(astrTypes, args[1]);
            if (iType < 0)
            {
                throw new IndexOutOfRangeException();
            }
            // Active mode needs the literal word "active" as the tenth argument, followed by both
            // ports; otherwise the connection is passive and the port range stays empty.
            bool bActive = args.Length > 9 && args[9] == "active";
            IAutoUpload oUpload = new AutoUpload();
            // The call's order differs from the command line: host args[2], user args[4], password
            // args[5], study args[6], remote path args[8], port args[3]. The local folder is made
            // absolute with any trailing separator removed, so "site\" becomes something like
            // "C:\work\site".
            oUpload.UploadStudy7(new Callback(), args[2], args[4], args[5], args[6], Path.GetFullPath(args[7]).TrimEnd(Path.DirectorySeparatorChar), args[8], args[3],
                false, iType, !bActive, bActive ? args[10] : "", bActive ? args[11] : "");
            Console.WriteLine();
            // Printed after the upload, because the flag describes the server of the last upload.
            Console.WriteLine("ChmodFailure: " + oUpload.ChmodFailure());
        }

        static bool Xliff(string[] args)
        {
            // global:: is needed because inside Program the name Xliff would resolve to this
            // method rather than the namespace.
            global::Xliff.IXliff oXliff = new global::Xliff.Xliff();
            if (args[1] == "export")
            {
                oXliff.SetStudyName(args[3]);
                oXliff.SetSourceLanguage(args[4]);
                oXliff.SetTargetLanguage(args[5]);
                foreach (string strPair in args.Skip(6))
                {
                    // Splits at the first '=', so "title=A=B" gives id "title" and text "A=B". A
                    // pair with no '=' makes Substring throw, which Main reports with exit code 1.
                    int iEquals = strPair.IndexOf('=');
                    oXliff.AddTransUnit(strPair.Substring(0, iEquals), strPair.Substring(iEquals + 1));
                }
                oXliff.Save(args[2]);
                return true;
            }
            // Any subcommand other than export or import gets the usage text.
            if (args[1] != "import")
            {
                throw new IndexOutOfRangeException();
            }
            // A refused file prints nothing here and gives exit code 1.
            if (!oXliff.Load(args[2]))
            {
                return false;
            }
            Console.WriteLine("Source language: " + oXliff.GetSourceLanguage());
            Console.WriteLine("Target language: " + oXliff.GetTargetLanguage());
            Console.WriteLine("Study: " + oXliff.GetStudyName());
            foreach (string strId in oXliff.GetTransUnitIds())
            {
                string[] astrUnit = oXliff.GetTransUnit(strId);
                // The first element of the unit is printed before the arrow and the second after
                // it.
                Console.WriteLine("{0}: {1} => {2}", strId, astrUnit[0], astrUnit[1]);
            }
            return true;
        }
    }
}
