using System.Runtime.InteropServices;

namespace Autoupload
{
    /// <summary>
    /// The transfer protocol; the host passes the value as an int to UploadStudy7.
    /// </summary>
    [ComVisible(true)]
    public enum FTPType
    {
        FTP,
        SSL,
        SSH,
    };
}
