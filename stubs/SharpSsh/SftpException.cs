// Stand-in for SharpSSH's SftpException, which no package registry serves.
using System;

namespace Tamir.SharpSsh.jsch
{
    /// <summary>
    /// A refused SFTP request; Id holds the SFTP status code.
    /// </summary>
    public class SftpException : Exception
    {
        public const int SSH_FX_NO_SUCH_FILE = 2;
        public const int SSH_FX_FAILURE = 4;

        public SftpException(int id, string message) : base(message) { Id = id; }

        public int Id { get; private set; }
    }
}
