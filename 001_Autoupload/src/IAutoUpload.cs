using System.Runtime.InteropServices;

namespace Autoupload
{
    /// <summary>
    /// The default COM interface of AutoUpload. The DispId values and member order form the binary
    /// contract, so existing entries must keep them and new members go at the end.
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("CBC02202-5205-11D1-A694-444553540000")]
    public interface IAutoUpload
    {
        /// <summary>
        /// ftptransfer is an FTPType value: 0 FTP, 1 FTPS, 2 SFTP. An empty port number takes the
        /// protocol's default port.
        /// </summary>
        [DispId(1)]
        void UploadStudy7(IAutoUploadCallback oCallback, string strHostname, string strUsername, string strPassword, string strStudyName,
            string strLocalWebPath, string strRemotePath, string strPortNumber,
            bool blnCommonCgi, int ftptransfer, bool blnPassive, string strLowerPort, string strHigherPort);

        [DispId(2)]
        void Cancel();

        [DispId(3)]
        void EncryptFile(string strInFile, string strOutFile);

        /// <summary>
        /// True when the server of the last upload does not change permissions.
        /// </summary>
        [DispId(4)]
        bool ChmodFailure();
    }
}
