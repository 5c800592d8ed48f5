// Stand-in for SharpSSH's JSchException, which no package registry serves.
using System;

namespace Tamir.SharpSsh.jsch
{
    /// <summary>
    /// A failed connection, such as "Auth fail" for a refused password.
    /// </summary>
    public class JSchException : Exception
    {
        public JSchException(string message) : base(message) { }
    }
}
