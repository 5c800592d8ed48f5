using System.Security.Authentication;
using FluentFTP;

namespace Autoupload
{
    /// <summary>
    /// FTP with explicit TLS (AUTH TLS) on the control and data connections. The server's
    /// certificate is taken as it is, so a self-signed one works.
    /// </summary>
    internal class FTPS : FTP
    {
        public FTPS(string strUser, string strPassword, string strHost, string strPort, bool bPassive, string strLowerPort, string strHigherPort)
            : base(strUser, strPassword, strHost, strPort, bPassive, strLowerPort, strHigherPort)
        {
            m_oClient.Config.EncryptionMode = FtpEncryptionMode.Explicit;
            m_oClient.Config.DataConnectionEncryption = true;
            m_oClient.Config.SslProtocols = SslProtocols.Tls12;
            m_oClient.Config.ValidateAnyCertificate = true;
        }

        public override FTPType Type { get { return FTPType.SSL; } }
    }
}
