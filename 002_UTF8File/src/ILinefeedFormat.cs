/*
 * Defines the line-ending styles and a COM interface to get and set one, and LF_INVALID is the
 * enum's zero value with no line ending.
 */
using System;
using System.Runtime.InteropServices;

namespace UTF8File
{
    [ComVisible(true)]
    public enum LINEFEED_FORMAT
    {
        LF_INVALID,
        LF_PC,
        LF_UNIX,
        LF_MAC,
    };

    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("CBC02003-5205-11D1-A694-444553540000")]
    public interface ILinefeedFormat
    {
        [DispId(1)]
        LINEFEED_FORMAT GetLinefeedFormat();

        [DispId(2)]
        void SetLinefeedFormat(LINEFEED_FORMAT enumFormat);
    }
}
