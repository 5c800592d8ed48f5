/*
 * Wraps a FluentFTP client behind IFTP so that the upload code can treat plain FTP and FTPS alike.
 * The constructor configures the client and routes its trace output through Log, which turns
 * command and reply lines into SendEvent and ReceiveEvent. Connect must come before Login, and
 * Login before Cwd(""), because Login records the folder that Cwd("") returns to. Chmod can set
 * ChmodFailure; nothing here clears it again, so it stays set for the life of the object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FluentFTP;

namespace Autoupload
{
    /// <summary>
    /// A connection over plain FTP; FluentFTP speaks the protocol.
    /// </summary>
    internal class FTP : IFTP
    {
        protected readonly FtpClient m_oClient;
        private string m_strHomePath = "";

        public event SendEventHandler SendEvent;
        public event ReceiveEventHandler ReceiveEvent;

        public FTP(string strUser, string strPassword, string strHost, string strPort, bool bPassive, string strLowerPort, string strHigherPort)
        {
            // An empty port means the FTP default of 21; text that is not a number makes int.Parse
            // throw before any client is built.
            ListeningPort = String.IsNullOrEmpty(strPort) ? 21 : int.Parse(strPort);
            m_oClient = new FtpClient(strHost, strUser, strPassword, ListeningPort);
            // Commands show the user name, and replies go without their durations.
            m_oClient.Config.LogUserName = true;
            m_oClient.Config.LogDurations = false;
            // Without this logger no command or reply reaches SendEvent or ReceiveEvent, since Log
            // is their only source apart from Put's progress.
            m_oClient.LegacyLogger = Log;
            if (!bPassive)
            {
                // Active data connections listen on a local port of the given range.
                int iLowerPort = String.IsNullOrEmpty(strLowerPort) ? CONSTANTS.MinPort : int.Parse(strLowerPort);
                int iHigherPort = String.IsNullOrEmpty(strHigherPort) ? CONSTANTS.MaxPort : int.Parse(strHigherPort);
                m_oClient.Config.DataConnectionType = FtpDataConnectionType.AutoActive;
                // Enumerable.Range takes a start and a count, so the count is high - low + 1; for
                // example 50000 and 50010 give 11 ports. A high port below low - 1 makes the count
                // negative, and Range throws.
                m_oClient.Config.ActivePorts = Enumerable.Range(iLowerPort, iHigherPort - iLowerPort + 1);
            }
        }

        public virtual FTPType Type { get { return FTPType.FTP; } }
        public string System { get { return m_oClient.SystemType; } }
        public int ListeningPort { get; private set; }
        public bool ChmodFailure { get; private set; }

        /// <summary>
        /// FluentFTP writes each command as "Command:  ..." with the password masked, and each reply
        /// as "Response: ...".
        /// </summary>
        private void Log(FtpTraceLevel eLevel, string strMessage)
        {
            // "Command:" is 8 characters and "Response:" is 9, so Substring cuts off exactly the
            // prefix and Trim drops the padding after it. Trace lines with neither prefix are
            // dropped.
            if (strMessage.StartsWith("Command:") && SendEvent != null)
            {
                SendEvent(this, new SendEventArgs(strMessage.Substring(8).Trim()));
            }
            else if (strMessage.StartsWith("Response:") && ReceiveEvent != null)
            {
                ReceiveEvent(this, new ReceiveEventArgs(strMessage.Substring(9).Trim()));
            }
        }

        /// <summary>
        /// FluentFTP logs in while it connects, so a refused password throws here.
        /// </summary>
        public void Connect()
        {
            m_oClient.Connect();
        }

        public void Login()
        {
            // Must follow Connect, since it asks the server for the current folder and keeps it as
            // the home folder for Cwd("").
            m_strHomePath = m_oClient.GetWorkingDirectory();
        }

        public void Quit()
        {
            // Disconnect errors are swallowed because Quit also runs after a failed Connect.
            try
            {
                m_oClient.Disconnect();
            }
            catch (Exception) { }
        }

        public string Pwd()
        {
            return m_oClient.GetWorkingDirectory();
        }

        public void Cwd(string strPath)
        {
            m_oClient.SetWorkingDirectory(strPath == "" ? m_strHomePath : strPath);
        }

        public List<string> Ls(string strPath)
        {
            return m_oClient.GetListing(strPath, FtpListOption.ForceList).Select(x => x.Input).ToList();
        }

        public void MakeDirectory(string strPath)
        {
            // Goes through Execute, so any non-success reply throws with the server's message,
            // including the one for a folder that already exists.
            Execute("MKD " + strPath);
        }

        public void Put(string strLocalFile, string strRemoteFile)
        {
            FtpStatus eStatus = m_oClient.UploadFile(strLocalFile, strRemoteFile, FtpRemoteExists.Overwrite, false, FtpVerify.None, (p) =>
                {
                    // Negative progress values are skipped; the rest are truncated to a whole
                    // percentage, so 42.7 is reported as 42.
                    if (SendEvent != null && p.Progress >= 0)
                    {
                        SendEvent(this, new SendEventArgs(strRemoteFile, (int)p.Progress, true));
                    }
                });
            // Only Failed throws; every other status returns normally.
            if (eStatus == FtpStatus.Failed)
            {
                throw new Exception("Could not upload " + strRemoteFile);
            }
        }

        public void Move(string strFrom, string strTo)
        {
            m_oClient.MoveFile(strFrom, strTo, FtpRemoteExists.Overwrite);
        }

        public void Delete(string strPath)
        {
            m_oClient.DeleteFile(strPath);
        }

        /// <summary>
        /// 550 means the path is not there or may not be changed; any other refusal means the server
        /// knows no SITE CHMOD.
        /// </summary>
        public void Chmod(string strMode, string strPath, bool bSetChmodFailure)
        {
            FtpReply oReply = m_oClient.Execute("SITE CHMOD " + strMode + " " + strPath);
            if (!oReply.Success)
            {
                // A 550 reply always throws. Any other refusal throws only when bSetChmodFailure
                // is false; otherwise it sets the flag, so a server that answers 500 marks
                // ChmodFailure and the upload goes on.
                if (oReply.Code == "550" || !bSetChmodFailure)
                {
                    throw new Exception(oReply.Message);
                }
                ChmodFailure = true;
            }
        }

        private void Execute(string strCommand)
        {
            // Raw commands are checked here because Execute on the client reports a refusal in the
            // reply rather than by throwing.
            FtpReply oReply = m_oClient.Execute(strCommand);
            if (!oReply.Success)
            {
                throw new Exception(oReply.Message);
            }
        }
    }
}
