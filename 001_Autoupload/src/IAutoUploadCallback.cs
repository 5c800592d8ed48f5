using System.Runtime.InteropServices;

namespace Autoupload
{
    /// <summary>
    /// Implemented by the host program, which hands it to UploadStudy7 to follow the upload.
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("CBC02203-5205-11D1-A694-444553540000")]
    public interface IAutoUploadCallback
    {
        /// <summary>
        /// A command sent to the server, or the percentage of a file sent when isupload is true.
        /// </summary>
        [DispId(1)]
        void SendHandler(string message, int progress, bool isupload);

        /// <summary>
        /// A reply from the server.
        /// </summary>
        [DispId(2)]
        void ReceiveHandler(string message, int progress, bool isdownload);

        /// <summary>
        /// A step of the upload, or "failed." before a message box tells why.
        /// </summary>
        [DispId(3)]
        void MessageHandler(string message);
    }
}
