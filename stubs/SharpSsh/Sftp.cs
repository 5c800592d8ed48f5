// Stand-in for SharpSSH's Sftp class, which no package registry serves: only the members that
// Autoupload's SFTP calls, each handing on to SSH.NET.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;
using Tamir.SharpSsh.jsch;
using SftpException = Tamir.SharpSsh.jsch.SftpException;

namespace Tamir.SharpSsh
{
    public delegate void FileTransferEvent(string src, string dst, long transferredBytes, long totalBytes);

    /// <summary>
    /// One SFTP session, logged in with a password.
    /// </summary>
    public class Sftp
    {
        private readonly string m_strHost;
        private readonly string m_strUser;
        private readonly string m_strPassword;
        private SftpClient m_oClient;

        public event FileTransferEvent OnTransferProgress;

        public Sftp(string sftpHost, string user, string password)
        {
            m_strHost = sftpHost;
            m_strUser = user;
            m_strPassword = password;
        }

        /// <summary>
        /// The identification line the server sent.
        /// </summary>
        public string ServerVersion { get { return m_oClient.ConnectionInfo.ServerVersion; } }

        /// <summary>
        /// Connects and checks the password; a refused password throws JSchException "Auth fail".
        /// </summary>
        public void Connect(int port)
        {
            m_oClient = new SftpClient(m_strHost, port, m_strUser, m_strPassword);
            try
            {
                m_oClient.Connect();
            }
            catch (SshAuthenticationException)
            {
                throw new JSchException("Auth fail");
            }
        }

        public void Close()
        {
            if (m_oClient != null)
            {
                m_oClient.Dispose();
            }
        }

        public string Pwd()
        {
            return m_oClient.WorkingDirectory;
        }

        public void Cd(string path)
        {
            m_oClient.ChangeDirectory(path);
        }

        /// <summary>
        /// One "ls -l" style line per entry, "." and ".." left out.
        /// </summary>
        public List<string> Ls(string path)
        {
            return m_oClient.ListDirectory(path).Where(f => f.Name != "." && f.Name != "..").Select(f => string.Format(CultureInfo.InvariantCulture,
                "{0}{1} 1 {2} {3} {4} {5:MMM dd HH:mm} {6}", f.IsDirectory ? 'd' : f.IsSymbolicLink ? 'l' : '-', Permissions(f), f.UserId, f.GroupId, f.Length, f.LastWriteTime, f.Name)).ToList();
        }

        private static string Permissions(ISftpFile f)
        {
            bool[] abFlags = { f.OwnerCanRead, f.OwnerCanWrite, f.OwnerCanExecute, f.GroupCanRead, f.GroupCanWrite, f.GroupCanExecute, f.OthersCanRead, f.OthersCanWrite, f.OthersCanExecute };
            return new string(abFlags.Select((b, i) => b ? "rwx"[i % 3] : '-').ToArray());
        }

        public void Mkdir(string directory)
        {
            m_oClient.CreateDirectory(directory);
        }

        /// <summary>
        /// Uploads fromFilePath, replacing toFilePath, and reports the bytes sent.
        /// </summary>
        public void Put(string fromFilePath, string toFilePath)
        {
            using (FileStream oStream = File.OpenRead(fromFilePath))
            {
                long lTotal = oStream.Length;
                m_oClient.UploadFile(oStream, toFilePath, true, (ulong lSent) =>
                    {
                        if (OnTransferProgress != null)
                        {
                            OnTransferProgress(fromFilePath, toFilePath, (long)lSent, lTotal);
                        }
                    });
            }
        }

        /// <summary>
        /// Renames oldPath to newPath, replacing an existing newPath.
        /// </summary>
        public void Rename(string oldPath, string newPath)
        {
            try
            {
                m_oClient.RenameFile(oldPath, newPath, true);
            }
            catch (NotSupportedException)
            {
                if (m_oClient.Exists(newPath))
                {
                    m_oClient.DeleteFile(newPath);
                }
                m_oClient.RenameFile(oldPath, newPath);
            }
        }

        public void Rm(string path)
        {
            m_oClient.DeleteFile(path);
        }

        /// <summary>
        /// mode holds the octal digits read as a decimal number, such as 755. A path that isn't there
        /// throws SftpException with SSH_FX_NO_SUCH_FILE, a refusal with SSH_FX_FAILURE.
        /// </summary>
        public void Chmod(short mode, string path)
        {
            try
            {
                m_oClient.ChangePermissions(path, mode);
            }
            catch (SftpPathNotFoundException e)
            {
                throw new SftpException(SftpException.SSH_FX_NO_SUCH_FILE, e.Message);
            }
            catch (SshException e)
            {
                throw new SftpException(SftpException.SSH_FX_FAILURE, e.Message);
            }
        }
    }
}
