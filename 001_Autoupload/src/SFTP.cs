using System;
using System.Collections.Generic;
using Tamir.SharpSsh;
using Tamir.SharpSsh.jsch;

namespace Autoupload
{
    /// <summary>
    /// A connection over SFTP through SharpSSH. Passive mode and the port range are FTP's and are
    /// not used here.
    /// </summary>
    internal class SFTP : IFTP
    {
        private readonly Sftp m_oSftp;
        private string m_strHomePath = "";

        public event SendEventHandler SendEvent;
        public event ReceiveEventHandler ReceiveEvent;

        public SFTP(string strUser, string strPassword, string strHost, string strPort, bool bPassive, string strLowerPort, string strHigherPort)
        {
            // An empty port means the SSH default of 22; non-numeric text makes int.Parse throw.
            ListeningPort = String.IsNullOrEmpty(strPort) ? 22 : int.Parse(strPort);
            m_oSftp = new Sftp(strHost, strUser, strPassword);
            m_oSftp.OnTransferProgress += (strSource, strTarget, lSent, lTotal) =>
                {
                    if (SendEvent != null)
                    {
                        // The percentage is lSent * 100 / lTotal in long arithmetic, so 512 of
                        // 2048 bytes gives 25. A total of zero (an empty file) reports 100, which
                        // also avoids dividing by zero.
                        SendEvent(this, new SendEventArgs(strTarget, (lTotal == 0) ? 100 : (int)(lSent * 100 / lTotal), true));
                    }
                };
        }

        public FTPType Type { get { return FTPType.SSH; } }
        public string System { get { return m_oSftp.ServerVersion; } }
        public int ListeningPort { get; private set; }
        public bool ChmodFailure { get; private set; }

        private void Send(string strCommand)
        {
            if (SendEvent != null)
            {
                SendEvent(this, new SendEventArgs(strCommand));
            }
        }

        public void Connect()
        {
            Send("connect " + ListeningPort);
            // ServerVersion is read only after this call, because the session exists only once
            // Connect has run.
            m_oSftp.Connect(ListeningPort);
            if (ReceiveEvent != null)
            {
                ReceiveEvent(this, new ReceiveEventArgs(m_oSftp.ServerVersion));
            }
        }

        /// <summary>
        /// The password was checked by Connect; this keeps the folder the login started in.
        /// </summary>
        public void Login()
        {
            // Keeps the starting folder for Cwd(""); it must follow Connect.
            m_strHomePath = m_oSftp.Pwd();
        }

        public void Quit()
        {
            try
            {
                m_oSftp.Close();
            }
            catch (Exception) { }
        }

        public string Pwd()
        {
            return m_oSftp.Pwd();
        }

        public void Cwd(string strPath)
        {
            Send("cd " + strPath);
            // The trace line shows the path as given, so Cwd("") logs "cd " with nothing after it
            // even though it goes to the home folder.
            m_oSftp.Cd(strPath == "" ? m_strHomePath : strPath);
        }

        public List<string> Ls(string strPath)
        {
            Send("ls " + strPath);
            // An empty path lists the working folder through ".".
            return m_oSftp.Ls(strPath == "" ? "." : strPath);
        }

        public void MakeDirectory(string strPath)
        {
            Send("mkdir " + strPath);
            m_oSftp.Mkdir(strPath);
        }

        public void Put(string strLocalFile, string strRemoteFile)
        {
            Send("put " + strRemoteFile);
            m_oSftp.Put(strLocalFile, strRemoteFile);
        }

        public void Move(string strFrom, string strTo)
        {
            Send("rename " + strFrom + " " + strTo);
            m_oSftp.Rename(strFrom, strTo);
        }

        public void Delete(string strPath)
        {
            Send("rm " + strPath);
            m_oSftp.Rm(strPath);
        }

        public void Chmod(string strMode, string strPath, bool bSetChmodFailure)
        {
            Send("chmod " + strMode + " " + strPath);
            try
            {
                // short.Parse reads the octal text as a decimal number, so "707" becomes 707; the
                // session treats those digits as octal. Text that is not a number throws
                // FormatException, which the catch below does not handle.
                m_oSftp.Chmod(short.Parse(strMode), strPath);
            }
            catch (SftpException e)
            {
                // A missing path always rethrows. Other SFTP errors rethrow only when
                // bSetChmodFailure is false; otherwise the error is kept in ChmodFailure and the
                // upload goes on.
                if (e.Id == SftpException.SSH_FX_NO_SUCH_FILE || !bSetChmodFailure)
                {
                    throw;
                }
                ChmodFailure = true;
            }
        }
    }
}
