using System.Collections.Generic;

namespace Autoupload
{
    /// <summary>
    /// One connection to the server over FTP, FTPS or SFTP. Remote paths use '/', and "" stands for
    /// the working folder.
    /// </summary>
    internal interface IFTP
    {
        /// <summary>
        /// Each command sent, with the password masked, and the percentage of each file sent.
        /// </summary>
        event SendEventHandler SendEvent;

        /// <summary>
        /// Each reply from the server.
        /// </summary>
        event ReceiveEventHandler ReceiveEvent;

        FTPType Type { get; }

        /// <summary>
        /// The SYST reply over FTP, the server's identification over SSH.
        /// </summary>
        string System { get; }

        /// <summary>
        /// The port connected to.
        /// </summary>
        int ListeningPort { get; }

        /// <summary>
        /// Set when the server does not change permissions at all.
        /// </summary>
        bool ChmodFailure { get; }

        /// <summary>
        /// Over SSH the password is checked here, and a refused password throws "Auth fail".
        /// </summary>
        void Connect();

        void Login();

        /// <summary>
        /// Also called after a failed Connect, so it does not throw.
        /// </summary>
        void Quit();

        string Pwd();

        /// <summary>
        /// "" goes back to the folder the login started in.
        /// </summary>
        void Cwd(string strPath);

        /// <summary>
        /// The server's long listing of the folder, one raw line per entry.
        /// </summary>
        List<string> Ls(string strPath);

        /// <summary>
        /// Throws when the folder can't be made, also when it already exists.
        /// </summary>
        void MakeDirectory(string strPath);

        /// <summary>
        /// Binary upload that replaces an existing remote file.
        /// </summary>
        void Put(string strLocalFile, string strRemoteFile);

        /// <summary>
        /// Renames strFrom to strTo, replacing an existing strTo.
        /// </summary>
        void Move(string strFrom, string strTo);

        void Delete(string strPath);

        /// <summary>
        /// strMode is octal text such as "707". A path that isn't there throws. A server that does not
        /// change permissions at all sets ChmodFailure, and throws only when bSetChmodFailure is false.
        /// </summary>
        void Chmod(string strMode, string strPath, bool bSetChmodFailure);
    }
}
