/*
 * Uploads a study's local web folder to a remote server over FTP, FTPS or SFTP, skipping files
 * whose remote checksum marker shows them unchanged. UploadStudy7 stores the settings and runs
 * UploadStudy. UploadStudy connects and logs in, maps the remote target into m_oRemoteFileSystem,
 * reads the remote admin/cksum markers, and encrypts an optional local .brasatec file into the web
 * tree. It then compares local MD5 digests with the markers to choose which files to create or
 * overwrite. UploadFiles spreads those files over up to eight connections, and
 * ConfigureStudySettings then resets folder permissions that listing and creation opened up.
 * Progress and errors go out through MessageHandler, the send and receive handlers, and Fail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Collections;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Security;
using System.Text;
using System.Windows.Forms;
using System.IO.Compression;
using System.Linq;

namespace Autoupload
{
    /// <summary>
    /// AutoUpload uploads the web files of a study to a server over FTP, FTPS or SFTP.
    /// </summary>
    [ComVisible(true), Guid("CBC02201-5205-11D1-A694-444553540000"), ClassInterface(ClassInterfaceType.None),
    ComDefaultInterface(typeof(IAutoUpload))]
    public class AutoUpload : IAutoUpload
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public AutoUpload() { }



        /// <summary>
        /// Remote directory map keyed by path. A null value means the directory is known to exist
        /// but has not been listed. A list holds the full paths of the entries found when
        /// AddListToRemoteSystem listed it. Later steps read this map to decide which folders to
        /// create and whether a file is already on the server.
        /// </summary>
        private Dictionary<String, List<String>> m_oRemoteFileSystem = new Dictionary<string, List<string>>();
        /// <summary>
        /// Folders that were set to 707 because they were not world-readable, each paired with the
        /// permissions it had before, so ConfigureStudySettings can set them back.
        /// </summary>
        private List<KeyValuePair<UnixFilePermissions, string>> m_oChmodFolders =
            new List<KeyValuePair<UnixFilePermissions, string>>();

         /// <summary>
         /// The main connection, created by UploadStudy and quit in its finally block; the helper
         /// methods issue their commands through it.
         /// </summary>
         IFTP ftp;
        /// <summary>
        /// Reports the main connection's ChmodFailure flag, so it needs an upload to have created
        /// that connection first.
        /// </summary>
        public bool ChmodFailure()
        {
            return ftp.ChmodFailure;
        }
        /// <summary>
        /// Set by Cancel, possibly from another thread, hence volatile. It is checked before
        /// connecting and before each file upload, and cleared when UploadStudy ends.
        /// </summary>
        private volatile bool m_bIsCancelled = false;
        /// <summary>
        /// Matches names such as 'mystudyqst.cgi' and captures the part before 'qst.cgi'
        /// ('mystudy'). It is built in UploadStudy7 and used by GetAdminFolderContents to spot
        /// another study's files.
        /// </summary>
        private Regex m_rIsQST;
        /// <summary>
        /// Normalised RemotePath for the current run: either empty, meaning the login directory, or
        /// starting with '/' without a trailing '/'. Every remote path built in this class is
        /// derived from it.
        /// </summary>
        private string m_strWorkingRemotePath;
        /// <summary>
        /// Receives send events from the main connection. UploadFiles detaches it during the
        /// parallel upload and replays the buffered events afterwards.
        /// </summary>
        public SendEventHandler
        SendHandler
        {

            get;
            set;
        }

        public ReceiveEventHandler
        ReceiveHandler
        {
            get;
            set;
        }
        /// <summary>
        /// Receives progress text; most steps print a label, dots while working, then 'done.'.
        /// </summary>
        public Action<String> MessageHandler
        {
            get;
            set;
        }
        public String Hostname
        {

            get;
            set;
        }


        public String Username
        {

            get;
            set;
        }


        public String Password
        { get; set;

        }

        public String StudyName
        {
            get;
            set;
        }

        /// <summary>
        /// LocalWebPath contains the path to the local web directory
        /// </summary>
        public String LocalWebPath
        {
            get;
            set;
        }

        /// <summary>
        /// RemotePath contains the remote path where the web files should be installed
        /// </summary>
        public String RemotePath
        {
            get;
            set;
        }

        /// <summary>
        /// PortNumber dictates the IP port by which the server can be connected.
        /// </summary>
        public string PortNumber
        {
            get;
            set;
        }

        public bool CommonCgi
        {
            get;
            set;
        }

        /// <summary>
        /// Selects the transport class in Initialize; UploadStudy7 sets it from an integer.
        /// </summary>
        public FTPType Ftptransfer
        {
            get;
            set;
        }

        public bool Passive
        {

            get;
            set;
        }

        public String LowerPort
        {
            get;
            set;
        }

        public String HigherPort
        {

            get;
            set;
        }

        public String AdminModuleURL 
        { get; set; }

        /// <summary>
        /// Cancel stops an upload in progress
        /// </summary>
        public void Cancel()
        { 
            // Only raises the flag. The running upload notices it at its next check and stops by
            // throwing, so files already sent stay on the server.
            m_bIsCancelled = true;
        }

        /// <summary>
        /// COM entry point: stores the arguments in the properties, routes the callback's methods
        /// through the handler properties, and runs a full upload. The integer transfer type is
        /// cast to FTPType without a check. A value outside the enum makes Initialize throw before
        /// any connection is made, and that exception reaches the caller.
        /// </summary>
        public void UploadStudy7(IAutoUploadCallback oCallback, string strHostname, string strUsername, string strPassword, string strStudyName,
            string strLocalWebPath, string strRemotePath, string strPortNumber, 
            bool blnCommonCgi, int ftptransfer, bool blnPassive,string strLowerPort, string strHigherPort)
        {
            // Built here because GetAdminFolderContents needs it, so UploadStudy depends on this
            // method having run first.
            m_rIsQST = new Regex(@"(\w+)qst\.cgi($|\W)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
            // The lambdas unwrap the event arguments so the callback gets plain message, progress
            // and direction values.
            SendHandler = (s, e) => oCallback.SendHandler(e.Message, e.Progress, e.IsUpload);
               
            ReceiveHandler = (s, e) => oCallback.ReceiveHandler(e.Message, e.Progress, e.IsDownload);
            MessageHandler = oCallback.MessageHandler;
            Hostname = strHostname;
            Username = strUsername;
            Password = strPassword;
            StudyName = strStudyName;
            LocalWebPath = strLocalWebPath;
            RemotePath = strRemotePath;
            PortNumber = strPortNumber;
            CommonCgi = blnCommonCgi;
            Ftptransfer = (FTPType)ftptransfer;
            Passive = blnPassive;
            LowerPort = strLowerPort;
            HigherPort = strHigherPort;
            UploadStudy(false);
        }
        /// <summary>
        /// Compresses a file with GZip and writes it encrypted with Rijndael (32-byte key, default
        /// 128-bit block, CBC mode) to strOutFile, replacing any existing output. A missing input
        /// or a read-only output throws before anything is written.
        /// </summary>
        public void EncryptFile(string strInFile, string strOutFile)
        {
            FileInfo oInfile = new FileInfo(strInFile);
            FileInfo oOutFile = new FileInfo(strOutFile);

            if (!oInfile.Exists)
            {
                throw new Exception(strInFile + " does not exist.");
            }
            if (oOutFile.Exists && oOutFile.IsReadOnly)
            {
                throw new Exception(strOutFile + " is read only and cannot be deleted.");
            }
            // The old output is deleted because FileInfo.OpenWrite does not truncate. Without
            // this, a shorter new result would leave stale bytes from the old file at its end.
            if (oOutFile.Exists)
            {
                oOutFile.Delete();
            }
            SHA512 mAlgo = SHA512.Create();

            // The key text is the hex form of a SHA-512 hash of a fixed passphrase (128 hex
            // characters), cut to characters 32 through 63. Those 32 ASCII characters become 32
            // key bytes.
            string strPassKey = mAlgo.ComputeHash(Encoding.UTF8.GetBytes("ENCRYPTION_PASSPHRASE_PLACEHOLDER")).Select(b => b.ToString("x2")).Aggregate((x, y) => x + y).Substring(32, 32);
            byte[] key = Encoding.UTF8.GetBytes(strPassKey);
            using (RijndaelManaged cipher = new RijndaelManaged())
            {

                ICryptoTransform encryptor;

                cipher.Mode = CipherMode.CBC;
                // The IV is set on the object and also passed to CreateEncryptor, in both places
                // as 16 zero bytes. With the fixed key, equal compressed input therefore always
                // encrypts to equal output.
                cipher.IV = new byte[16];
                encryptor = cipher.CreateEncryptor(key, new byte[16]);
                // The whole compressed file is held in memory before encryption starts.
                using (MemoryStream msCompressed = new MemoryStream())
                {
                    using (FileStream fsInfile = oInfile.OpenRead())
                    {
                        // leaveOpen is true so the memory stream survives disposal of the GZip
                        // stream. That disposal, at the end of this block, writes the final
                        // compressed data, which must happen before msCompressed is encrypted
                        // below.
                        using (GZipStream csZip = new GZipStream(msCompressed, CompressionMode.Compress, true))
                        {

                            // read is the fill level of buff. Each pass reads into the free tail
                            // and compresses only the bytes just read; once the buffer is full,
                            // the offset goes back to 0. Example, if each read returns all it asks
                            // for: a 40000-byte file is read as 32768 bytes, the offset resets,
                            // and the remaining 7232 are read at offset 0. An empty file runs the
                            // body once, reads 0 bytes and writes nothing.
                            byte[] buff = new byte[32768];
                            int read = 0;
                            do
                            {
                                if (read == buff.Length)
                                {
                                    read = 0;
                                }
                                int iread = fsInfile.Read(buff, read, buff.Length - read);
                                read += iread;
                                csZip.Write(buff, read - iread, iread);

                            }
                            while (fsInfile.Position < fsInfile.Length);
                        }

                    }

                    using (FileStream fsOutfile = oOutFile.OpenWrite())
                    {
                        using (CryptoStream cs = new CryptoStream(fsOutfile, encryptor, CryptoStreamMode.Write))
                        {
                            // GetBuffer returns the internal array, which can be longer than the
                            // data, so Length bounds the write. FlushFinalBlock writes the padded
                            // last block to the file.
                            cs.Write(msCompressed.GetBuffer(), 0, (int)msCompressed.Length);
                            cs.FlushFinalBlock();
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Runs the whole upload on a fresh main connection. Each step reports its own errors
        /// through Fail and returns false, which ends the run. Once inside the try, the finally
        /// block clears the cancel flag and quits the connection whether the run succeeded, failed
        /// or threw. With bUploadCheckFilesOnly true, only the .brasatec encryption is skipped.
        /// </summary>
        private bool UploadStudy(bool bUploadCheckFilesOnly)
        {
            // Initialize is called outside the try, so an exception from it leaves the finally
            // block unrun.
            ftp = Initialize(true);

            try
            {
                if (!ConnectToServer())
                {
                    return false;
                }
                
                // Now log in
                if (!LoginToServer())
                {
                    return false;
                }

                // Must be set before any remote lookup, since each of them builds its paths from
                // this value.
                m_strWorkingRemotePath = FixedRemotePath();

                // Check to make sure the files don'f already exist.
                List<UploadFile> vUploadFiles = new List<UploadFile>();
                // Both maps are cleared on each run, so state from an earlier upload on this
                // object does not leak into the comparison.
                m_oChmodFolders.Clear();
                m_oRemoteFileSystem.Clear();
                string strError = null;

                // Check if remote folder exists
                if (!CheckIfRemoteFolderExists())
                {
                    return false;
                }           
                

                List<string> oCksumFiles = null;
                // Sets oCksumFiles to the remote admin/cksum listing when that folder exists.
                // Otherwise it stays null, and GetLocalFilesToUpload then overwrites every file it
                // finds already on the server.
                if (!GetAdminFolderContents(ref oCksumFiles))
                {
                    return false;
                }

                // An empty working path means the login directory, so its name is asked from the
                // server.
                MessageHandler(((m_strWorkingRemotePath.Length == 0) ? ftp.Pwd() : m_strWorkingRemotePath) + " directory is available for upload." + Environment.NewLine + "Comparing local files to remote files...");
                if (!bUploadCheckFilesOnly)
                {
                    // The .brasatec source sits in LocalWebPath's parent folder and is named after
                    // the study.
                    FileInfo oBRASATECFile = new FileInfo(Path.Combine(Path.GetDirectoryName(LocalWebPath), string.Format("{0}.brasatec", StudyName)));
                    if (oBRASATECFile.Exists)
                    {
                        // Runs before GetLocalFilesToUpload because the encrypted copy is written
                        // into LocalWebPath/admin, where the scan below picks it up as an ordinary
                        // file to upload.
                        if (!EncryptBRASATEC(oBRASATECFile, LocalWebPath, StudyName, ref strError))
                        {
                            Fail(strError);
                            return false;
                        }
                    }
                }

                

                // BRASATEC file has been encrypted.  Continue

                if (!GetLocalFilesToUpload(vUploadFiles, oCksumFiles, ref strError))
                {
                    Fail(strError);
                    return false;
                }
                MessageHandler("done." + Environment.NewLine);


                // Now create the remote directory structure
                // Upload the files.
                if (!UploadFiles(vUploadFiles, ref strError))
                {
                    Fail(strError);
                    return false;
                }
                
                // See if the permissions on the study must be set with chmod.
                if (!ConfigureStudySettings())
                {
                    return false;
                }
                    
                MessageHandler(Environment.NewLine + "Finished." + Environment.NewLine);
            }
            finally
            {
                // Cleared here so a Cancel made during this run does not stop the next one.
                m_bIsCancelled = false;
                ftp.Quit();
            }
            return true;
        }

        /// <summary>
        /// Creates the needed remote folders and uploads each listed file together with an empty
        /// checksum marker in admin/cksum, using up to eight connections at once. It returns false
        /// with strError set when a task on the main connection fails. A failure on an extra
        /// connection only drops that connection and hands its file to another.
        /// </summary>
        private bool UploadFiles(List<UploadFile> oUploadFiles, ref string strError)
        {
            strError = null;
            // Now create the directory structure
            // Then upload the files.
            if (oUploadFiles.Count > 0)
            {
                // With an empty working path the folders are relative to the login directory, so
                // no leading slash is added.
                string strDataFolder = ((m_strWorkingRemotePath) == "") ? "data" : m_strWorkingRemotePath + "/data";
                string strCksumFolder = ((m_strWorkingRemotePath) == "") ? "admin/cksum" : m_strWorkingRemotePath + "/admin/cksum";
                MessageHandler("Preparing to upload to web...");
                // The study folder, admin/cksum (and with it admin), and data are ensured before
                // any file's own folder.
                if (!MakeRemoteDirectoryPath(m_strWorkingRemotePath, ref strError))
                {
                    return false;
                }
                
                
                if (!MakeRemoteDirectoryPath(strCksumFolder, ref strError))
                {
                    return false;
                }
                
                if (!MakeRemoteDirectoryPath(strDataFolder, ref strError))
                {
                    return false;
                }
                 
                // Worker connections raise send and receive events from several threads at once.
                // Events from all connections, the main one included, are therefore collected here
                // under a lock and replayed to the user handlers after a successful upload.
                List<EventArgs> oEvents = new List<EventArgs>();

                SendEventHandler oSendHandler = (s, e) => { lock (oEvents) { oEvents.Add(e); } };
                ReceiveEventHandler oReceiveHandler = (s, e) => { lock (oEvents) { oEvents.Add(e); } };
                // The main connection is switched from the user handlers to the collectors. The
                // success path and the main-connection failure path switch it back before leaving.
                ftp.SendEvent -= SendHandler;
                ftp.ReceiveEvent -= ReceiveHandler;
                ftp.SendEvent += oSendHandler;
                ftp.ReceiveEvent += oReceiveHandler;
                
                // Some of the folders may not have been made because they already existed.  Go through all files and create their directories.
                foreach (UploadFile uploadfile in oUploadFiles)
                {
                    // Needed because the map only knows folders made or listed so far. On Windows,
                    // Path.GetDirectoryName turns '/web/study/images/logo.gif' into a backslash
                    // path, so the slashes are put back to give '/web/study/images'.
                    if (!MakeRemoteDirectoryPath(Path.GetDirectoryName(uploadfile.RemoteFile).Replace('\\', '/'), ref strError))
                    {
                        return false;
                    }
                }
                MessageHandler("done." + Environment.NewLine);
                // Now upload the files.

                List<CUploadTask> oFiles = new List<CUploadTask>();
                // aoftp and oFiles are parallel lists: the task in slot i runs on the connection
                // in slot i, so every add and remove changes both under the oFiles lock. Slot 0 is
                // the main connection and starts with a finished no-op task, so it can take a file
                // at once.
                List<IFTP> aoftp = new List<IFTP>() { ftp };
                oFiles.Add(CUploadTask.StartNew(() => { }));
                
                // One connection per file, up to eight. For example, 3 files give the main
                // connection plus two extra; 20 files give seven extra.
                int poolcount = Math.Min(8, oUploadFiles.Count);
                //start up the connections
                for (int th = 1;th < poolcount;th++){
                    // Extra connections open in the background and join the pool as they log in,
                    // each with an already finished no-op task so the dispatch loop hands it a
                    // file on its next wait. They get the collecting handlers, not the user ones.
                    // A connection that fails to open is quit and left out, so fewer than
                    // poolcount connections may take part.
                    CUploadTask.StartNew(() =>
                        {
                            IFTP newconn = null;  
                            try
                            {
                                newconn = Initialize(false);
                                newconn.SendEvent += oSendHandler;
                                newconn.ReceiveEvent += oReceiveHandler;
                                newconn.Connect();                       
                                newconn.Login();
 
                                // Both lists change together under both locks so their slots stay
                                // aligned.
                                lock (aoftp)
                                {
                                    lock (oFiles)
                                    {
                                        aoftp.Add(newconn);
                                        oFiles.Add(CUploadTask.StartNew(() => { }));
                                    }
                                }
                            }
                            catch
                            {
                                if (newconn != null) newconn.Quit();
                            }

                        });
                }
               
                // Reports the planned count; the pool may end up smaller if connections fail to
                // open.
                MessageHandler("Attempting to upload using " + poolcount + " connections." + Environment.NewLine);
                Queue<UploadFile> oQFiles = new Queue<UploadFile>(oUploadFiles);
                // Dispatch loop: each pass waits for a slot whose task has finished, then either
                // handles its failure or gives it the next file.
                while (true)
                {
                    // Queue empty: wait out the remaining tasks. A failed task puts its file back
                    // in the queue, so a non-empty queue after a wait sends control back to
                    // dispatch. Otherwise each finished slot is removed, and its connection is
                    // quit unless it is the main one.
                    if (oQFiles.Count == 0)
                    {
                        bool error = false;
                        while (oFiles.Count > 0)
                        {
                            int k = CUploadTask.WaitAny(oFiles);
                            if (oQFiles.Count > 0)
                            {
                                error = true;
                                break;
                            }
                            if (aoftp[k] != ftp) aoftp[k].Quit();
                            lock (oFiles)
                            {
                                oFiles.RemoveAt(k);
                                aoftp.RemoveAt(k);
                            }

                        }
                        // Every task finished with the queue empty: restore the main connection's
                        // user handlers and leave the loop to replay the events.
                        if (!error)
                        {
                            ftp.SendEvent -= oSendHandler;
                            ftp.ReceiveEvent -= oReceiveHandler;
                            ftp.SendEvent += SendHandler;
                            ftp.ReceiveEvent += ReceiveHandler;
                            break;
                        }
                        continue;
                    }
                    // The returned index names a finished slot in both oFiles and aoftp.
                    int idx = CUploadTask.WaitAny(oFiles);
                    if (oFiles[idx].Exception != null)
                    {
                        // A failure on the main connection ends the whole upload. The inner
                        // exception's message becomes the error, the other tasks are waited for
                        // and their connections quit, and the method returns false without
                        // replaying the buffered events. UploadStudy quits the main connection
                        // later.
                        if (idx == 0)
                        {
                            strError = oFiles[0].Exception.InnerException.Message;
                            lock (oFiles)
                            {
                                oFiles.RemoveAt(0);
                                aoftp.RemoveAt(0);
                            }
                            while (oFiles.Count > 0)
                            {
                                idx = CUploadTask.WaitAny(oFiles);

                                try
                                {
                                    aoftp[idx].Quit();
                                }
                                catch(Exception) {}
                                lock (oFiles)
                                {
                                    oFiles.RemoveAt(idx);
                                    aoftp.RemoveAt(idx);
                                }

                            }
                            ftp.SendEvent -= oSendHandler;
                        ftp.ReceiveEvent -= oReceiveHandler;
                        ftp.SendEvent += SendHandler;
                        ftp.ReceiveEvent += ReceiveHandler;
                            return false;
                        }
                        else
                        {
                           // A failure on an extra connection only drops that connection. The task
                           // already put its file back in the queue, so another connection will
                           // send it.
                           try
                           {
                               aoftp[idx].Quit();
                           }
                           catch (Exception){}
                            lock (oFiles)
                            {
                                oFiles.RemoveAt(idx);
                                aoftp.RemoveAt(idx);
                            }

                        }
                    }
                    else
                    {
                        // Slot idx finished cleanly, so its connection is free for the next file.
                        UploadFile uploadfile=null;
                        lock (oQFiles)
                        {
                            uploadfile = oQFiles.Dequeue();
                        }
                        // 'create' files are new on the server; 'overwrite' files are sent under a
                        // '.NEW' name and renamed afterwards.
                        MessageHandler(((uploadfile.UploadAction == "create") ? "Uploading " : "Updating ") + uploadfile.RemoteFile + Environment.NewLine);


                        // The connection is taken here, before a later removal can shift the list.
                        IFTP newconn = aoftp[idx];
                        // The slot's task is replaced under the lock so a connection-opening task
                        // cannot add to oFiles at the same moment. The new task uploads the file,
                        // then its marker, then runs the post-upload actions on the same
                        // connection.
                        lock (oFiles) oFiles[idx] = CUploadTask.StartNew(() =>
                            {
                                FileInfo oFile = null;
                                try
                                {
                                    if (idx > aoftp.Count)
                                    {
                                         lock (oQFiles)
                                        {
                                            oQFiles.Enqueue(uploadfile);
                                        }
                                        return;
                                    }
                                    // Cancelling fails the task, which re-queues the file and
                                    // rethrows. The run therefore ends through the failure branch
                                    // once a task on the main connection sees the flag.
                                    if (m_bIsCancelled)
                                    {
                                        throw new Exception("Autoupload");
                                    }
                                    oFile = new FileInfo(Path.Combine(Path.GetTempPath(), uploadfile.FileCksum));
                                    using (oFile.OpenWrite()) { }

                                    // The file is sent before its marker, so a marker is only
                                    // written once its file's Put has returned.
                                    newconn.Put(uploadfile.File.FullName, uploadfile.RemoteFile);
                                    newconn.Put(oFile.FullName, string.Format("{0}/{1}", strCksumFolder, uploadfile.FileCksum));
                                    // Post-upload actions run only after both transfers, so the
                                    // '.NEW' rename and the permission change find the file in
                                    // place.
                                    uploadfile.RunPostUploadActions(newconn);

                                }
                                catch
                                {
                                    // Putting the file back before rethrowing is what lets the
                                    // dispatch loop hand it to another connection.
                                    lock (oQFiles)
                                    {
                                        oQFiles.Enqueue(uploadfile);
                                    }
                                    // The file goes to another connection; this one is dropped, and a
                                    // failure on the first connection ends the upload.
                                    throw;
                                }
                                finally
                                {
                                    // The local marker file is removed whether the upload worked
                                    // or not.
                                    if (oFile != null)
                                    {
                                        oFile.Delete();
                                    }
                                }

                            });

                    }
                }

                // Replays the collected events in arrival order, on this thread, with a null
                // sender.
                foreach (EventArgs e in oEvents)
                {
                    if (e is SendEventArgs)
                    {
                        SendHandler(null, (SendEventArgs)e);

                    }
                    else
                    {
                        ReceiveHandler(null, (ReceiveEventArgs)e);
                    }
                }
                

            }

            else
            {
                // An empty list needs no connection pool, and the method still returns true.
                MessageHandler("No files to upload." + Environment.NewLine);
            }
            return true;
        }

        /// <summary>
        /// Creates each missing level of strRemotePath: '/web/study/data' checks '/web', then
        /// '/web/study', then '/web/study/data', and records each level in m_oRemoteFileSystem with
        /// a null listing. A path already in the map, or an empty path, does nothing and returns
        /// true. It returns false with strError set only when a level can neither be created nor
        /// entered.
        /// </summary>
        private bool MakeRemoteDirectoryPath(string strRemotePath, ref string strError)
        {
            strError = null;

            // Create the remote directory if it doesn't exist.
            if (!m_oRemoteFileSystem.ContainsKey(strRemotePath))
            {
                string strValidRemotePath = "";
                foreach (string strRemoteSubPath in strRemotePath.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    MessageHandler(".");
                    strValidRemotePath += '/' + strRemoteSubPath;
                    if (!m_oRemoteFileSystem.ContainsKey(strValidRemotePath))
                    {
                        // Keys made while the working path is empty carry no leading slash, so the
                        // spelling without it is also checked before trying to create a folder.
                        if (strValidRemotePath.StartsWith("/"))
                        {
                            if (m_oRemoteFileSystem.ContainsKey(strValidRemotePath.Substring(1)))
                            {
                                continue;
                            }
                        }
                        if (strValidRemotePath.EndsWith("/"))
                        {
                            if (m_oRemoteFileSystem.ContainsKey(strValidRemotePath.Substring(0, strValidRemotePath.Length - 1)))
                            {
                                continue;
                            }
                        }
                        try
                        {
                            // New folders get mode 707. They are not added to m_oChmodFolders, so
                            // ConfigureStudySettings resets only admin and cgi-bin among them.
                            ftp.MakeDirectory(strValidRemotePath);
                            ftp.Chmod("707", strValidRemotePath, true);
                        }
                        catch (Exception e)
                        {
                            // If creation throws, the folder still counts as present when it can
                            // be set to 707 and entered; it is entered and then left for '/'
                            // again.
                            try
                            {
                                ftp.Chmod("707", strValidRemotePath, true);
                                ftp.Cwd(strValidRemotePath);
                                ftp.Cwd("/");
                            }
                            catch (Exception)
                            {

                                strError = e.Message + "  Could not create '" + strValidRemotePath + "'";
                                return false;
                            }
                        }
                        // Recorded with a null listing so later calls in this run skip this level.
                        this.m_oRemoteFileSystem.Add(strValidRemotePath, null);
                    }
                }
            }

            return true;
        }
        /// <summary>
        /// Walks LocalWebPath breadth-first, hashing each file with MD5 and deciding whether it is
        /// new ('create'), changed ('overwrite') or unchanged ('ignore'); all but unchanged files
        /// go into oUploadFiles. While walking, it lists each remote folder that matches a local
        /// one, so a folder's files have a remote listing to compare against when that folder is
        /// reached. It returns false only if a remote listing fails.
        /// </summary>
        private bool GetLocalFilesToUpload(List<UploadFile> oUploadFiles, List<string> oCksumFiles, ref string strError)
        {

            strError = null;
            // oSearchDirs grows while it is iterated, since each folder's subfolders are appended
            // and visited later; that is why an index loop is used instead of foreach.
            List<DirectoryInfo> oSearchDirs = new List<DirectoryInfo>() { new DirectoryInfo(LocalWebPath) };
            MD5 oMD5 = MD5.Create();
            for (int i = 0; i < oSearchDirs.Count; i++)
            {
                DirectoryInfo oDir = oSearchDirs[i];
                // With a shared cgi-bin, any folder whose full path contains 'cgi-bin' is skipped.
                // Its subfolders are never appended, so their files are skipped too.
                if (CommonCgi && oDir.FullName.Contains("cgi-bin"))
                    continue;

                foreach (FileInfo filename in oDir.GetFiles())
                {
                        MessageHandler(".");
                    //
                    //   Add the file to the upload list
                    //
                    string strDigest;
                    using (FileStream fstream = filename.OpenRead())
                    {
                        strDigest = oMD5.ComputeHash(fstream).Select(b => b.ToString("x2")).Aggregate((x, y) => x + y);
                    }
                    // The folder relative to LocalWebPath, with backslashes and no leading one:
                    // C:\web\images under C:\web gives 'images', and files at the top give ''.
                    string relativepath = "";
                    if (filename.DirectoryName.Length >= LocalWebPath.Length)
                        relativepath = filename.DirectoryName.Substring(LocalWebPath.Length).Replace(Path.DirectorySeparatorChar, '\\');
                    if (relativepath.StartsWith("\\"))
                        relativepath = relativepath.Remove(0, 1);

                    // Remote folder of the file: '/web/study' plus 'images' gives
                    // '/web/study/images'. With no relative part, it is the working path itself.
                    string strRemFileUri = Path.Combine(m_strWorkingRemotePath, relativepath).Replace('\\','/');


                    string strChsumUri = relativepath.Replace("\\", "@");
                    if (strChsumUri.Length > 0)
                        strChsumUri += "@";

                    strChsumUri = strChsumUri + filename.Name + "_";

                    UploadFile uploadfile = new UploadFile()
                        {
                            File = filename,
                            Digest = strDigest,
                            FileCksum = strChsumUri + strDigest + ".cgi",
                            RemoteFile = ((String.IsNullOrEmpty(strRemFileUri) ? "" : strRemFileUri + '/') + filename.Name).Replace('\\', '/')

                        };
                    //
                    //   Is this file part of the remote file system?
                    //
                    
                    List<string> oRemoteList;
                    // Only a listed remote folder (non-null entry) can show whether the file
                    // exists, and there any entry ending with the file name counts. A missing or
                    // unlisted folder means the file is uploaded as new.
                    if (m_oRemoteFileSystem.TryGetValue(strRemFileUri,out oRemoteList)&&oRemoteList!=null)
                        {
                            //
                            //   ... Yes, Is THIS specific file part of the remote file system?
                            //
                            
                            if (oRemoteList.Exists(x => x.EndsWith(filename.Name)))
                            {
                                //
                                //   ... Yes, Does our local file digest agree with the remote file digest?
                                //
                                var match = oCksumFiles == null ? null : oCksumFiles.FirstOrDefault(x => x.Contains(uploadfile.FileCksum));
                                // A marker containing this exact name means same path and same
                                // digest, so the file is skipped. The marker is removed from the
                                // shared list, which is the admin/cksum entry in
                                // m_oRemoteFileSystem itself, so the marker deletions done for
                                // changed files cannot remove it.
                                if (match != null)
                                {

                                    //
                                    //   ... Yes, the file is unchanged, so it does not need to be uploaded.
                                    //
                                    uploadfile.UploadAction = "ignore";
                                    oCksumFiles.Remove(match);
                                }
                                else
                                {   
                                    //
                                    //   ... No, We need to upload the new file since the ckecksum didn't match.
                                    //

                                    uploadfile.UploadAction = "overwrite";
                                    // Changed files go up as 'name.NEW' and are renamed over the
                                    // old file afterwards, so the old file stays in place until
                                    // the new one has been sent in full.
                                    uploadfile.RemoteFile += ".NEW";
                                    uploadfile.PostUploadAction += (sender, oftp) =>
                                        {
                                            // Removing the last four characters strips '.NEW' from
                                            // the remote name.
                                            oftp.Move(sender.RemoteFile, uploadfile.RemoteFile.Remove(sender.RemoteFile.Length - 4));
                                            
                                            //
                                            //   ... Delete the corresponding cksum in the remote file system.
                                            //
                                            if (oCksumFiles != null)
                                            {
                                                // Post-upload actions run on several connections'
                                                // threads, so the shared marker list is locked.
                                                // Every remaining marker whose path contains the
                                                // file name is deleted from the server, including
                                                // the old digest's marker. The new marker is not in
                                                // this list, which holds the listing taken before
                                                // the upload. FindIndex resumes at the same index
                                                // because RemoveAt shifted the next entry into it.
                                                lock (oCksumFiles)
                                                {
                                                    int iCksum = oCksumFiles.FindIndex(x => x.Contains(sender.File.Name));
                                                    while (iCksum != -1)
                                                    {

                                                        oftp.Delete(oCksumFiles[iCksum]);
                                                        oCksumFiles.RemoveAt(iCksum);
                                                        iCksum = oCksumFiles.FindIndex(iCksum,x => x.Contains(sender.File.Name));
                                                    }
                                                }
                                            }


                                        };
                                }
                            }
                            else
                            {
                                //
                                //   ... No, We need to upload the local file.
                                //
                                uploadfile.UploadAction = "create";
                            }
                        }
                    else
                        {
                            //
                            //   ... No, so we need to upload the local file to a remote path that doesn't currently exist.
                        //
                            uploadfile.UploadAction = "create";
                        }
                        if (uploadfile.UploadAction != "ignore")
                        {
                            oUploadFiles.Add(uploadfile);
                            // These two scripts get mode 755. For a changed file this handler is
                            // added after the rename handler. If the '.NEW' name is already gone
                            // when the first chmod runs, the fallback strips '.NEW' and sets the
                            // mode on the final name.
                            if (filename.Name.Equals("ciwweb.pl") || filename.Name.Equals("admin.pl"))
                            {
                                uploadfile.PostUploadAction += (sender, oftp) =>
                                    {
                                        try
                                        {
                                            oftp.Chmod("755", sender.RemoteFile, true);
                                        }
                                        catch
                                        {
                                            oftp.Chmod("755", sender.RemoteFile.Remove(sender.RemoteFile.Length - 4), true);
                                        }
                                    };
                            }
                        }
                    
                }
                // For each subfolder, walks its remote counterpart from the working path down and
                // stops at the first level not known remotely. Each known but unlisted level is
                // listed now, which adds its subfolders as keys for the next level and gives the
                // subfolder's files a listing to compare against.
                foreach (DirectoryInfo subdir in oDir.GetDirectories())
                {
                    // C:\web\images\icons under C:\web gives '/images/icons'; the split drops the
                    // empty segments.
                    string dirremote = subdir.FullName.Substring(LocalWebPath.Length).Replace('\\', '/');
                    string[] dirs = dirremote.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                    string remotepath = m_strWorkingRemotePath;
                    foreach (string dir in dirs)
                    {
                        remotepath += ((remotepath=="")?dir:'/' + dir);
                        List<string> results;
                        if(!m_oRemoteFileSystem.TryGetValue(remotepath,out results))
                        {
                            break;
                        }
                        else if (results == null&&!AddListToRemoteSystem(remotepath,ref strError))
                        {
                            return false;
                        }

                    }
                    // Appended after the remote walk, so it is visited after every folder already
                    // in the list.
                    oSearchDirs.Add(subdir);
                }
                
            }
            
            return true;
        }

        /// <summary>
        /// Encrypts the .brasatec file into LocalWebPath/admin as '&lt;study&gt;_brasatec.cgi' and
        /// turns any exception into strError and false.
        /// </summary>
        private bool EncryptBRASATEC(FileInfo oBRASATECFile, string strLocalWebPath, string strStudyName,
            ref string strError)
        {
            strError = null;
            try
            {
                this.EncryptFile(oBRASATECFile.FullName, Path.Combine(Path.Combine(strLocalWebPath, "admin"), string.Format("{0}_brasatec.cgi", strStudyName)));
                return true;
            }
            catch (Exception e)
            {
                strError = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Lists strRemotePath and yields each entry as its path (prefixed with strRemotePath
        /// unless that is blank) plus whether it is a directory. As an iterator it does nothing
        /// until enumerated, so the Ls call and any error from it happen inside the caller's
        /// foreach. Directories that are not world-readable are set to 707 and recorded with their
        /// old permissions as they are yielded.
        /// </summary>
        private IEnumerable<KeyValuePair<string, bool>> TypeListing(string strRemotePath)
        {
            List<String> lsFiles = ftp.Ls(strRemotePath);

            if (lsFiles.Count > 0)
            {
                // The flag passed to FileMatcher is whether the first listing line starts with a
                // digit; only the first line is checked.
                FileMatcher oFileMatcher = new FileMatcher(Char.IsDigit(lsFiles[0][0]));
                for (int i = 0; i < lsFiles.Count; i++)
                {

                    string strFile = oFileMatcher.ExtractFileName(lsFiles[i]);
                    strFile = (String.IsNullOrEmpty(strRemotePath.Trim())) ? strFile : strRemotePath + "/" + strFile;
                    UnixFilePermissions oPerm = GetFilePermissions(lsFiles[i]);
                    // Entries whose permissions can't be parsed (null) are left alone, and only
                    // directories are changed, never files.
                    if (oPerm != null && !oPerm.WorldRead)
                    {
                        if (oFileMatcher.IsDirectory(lsFiles[i]))
                        {
                            ftp.Chmod("707", strFile, true);
                            m_oChmodFolders.Add(new KeyValuePair<UnixFilePermissions, string>(oPerm, strFile));
                        }
                    }
                    yield return (new KeyValuePair<string, bool>(strFile, oFileMatcher.IsDirectory(lsFiles[i])));
                }
            }
        }
        
        /// <summary>
        /// Queries the remote server and builds a file system dictionary which marks which files/folders exist remotely.
        /// </summary>
        /// <param name="strRemotePath">Path to query for files/folders</param>
        /// <param name="strError">error found when searching remotely</param>
        /// <returns>true if the remote path could be listed, false otherwise.</returns>
        private bool AddListToRemoteSystem(string strRemotePath,ref string strError)
        {
            // Lists strRemotePath into m_oRemoteFileSystem. Subdirectories not yet in the map
            // become keys with null (known, unlisted), while files and already-known directories
            // go into the list stored under strRemotePath. An empty listing leaves the map
            // unchanged, so the folder stays unlisted. Any exception, including one from the
            // listing itself, becomes strError and false.
            strError = null;

            try
            {
               

                List<string> vFileList = new List<string>();

                var ExFileList = TypeListing(strRemotePath);

                bool dataFound = false;

                foreach (KeyValuePair<string, bool> Entry in ExFileList)
                {
                    dataFound = true;
                    //
                    //   We don't care about the "." or ".." directory listings.
                    //
                    if (Entry.Key == @"." || Entry.Key == @"..")
                        continue;

                    string strLSString = Entry.Key;

                    if (strLSString != null)
                    {
                        string strEntry = strLSString;
                        // TypeListing already prefixes entries, so this only adds the prefix to
                        // entries that lack it.
                        if (!strEntry.StartsWith(strRemotePath)) strEntry = ((strRemotePath == "") ? (Entry.Key) : strRemotePath + "/" + Entry.Key);
                        if (Entry.Value == true && !m_oRemoteFileSystem.ContainsKey(strEntry)) // Directories get tagged as being keys and they are initially empty.
                        {
                            m_oRemoteFileSystem.Add(strEntry, null);

                        }
                        else
                        {
                                vFileList.Add(strEntry);
                        }

                    }

                }
                // Assigning by index replaces the null placeholder, or adds the key if the folder
                // was never recorded.
                if (dataFound)
                    m_oRemoteFileSystem[strRemotePath] = vFileList;
            }
            catch (Exception e)
            {
                strError = e.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Determines if remote path exists relative to the home directory we've logged in at.
        /// </summary>
        /// <param name="strRemotePath">Remote path to test for existence</param>
        /// <param name="strError">error occurring while querying remote host</param>
        private bool DoesRemotePathExist(string strRemotePath, ref string strExistPath, ref string strError)
        {
            
            // An empty path is the login directory and counts as existing; strExistPath and
            // strError keep their incoming values in that case.
            if (strRemotePath == "")
            {
                return true;
            }
            // Walks the path one level at a time from the login directory: '/web/study' splits
            // into '', 'web' and 'study', and each pass looks for the next name among the
            // directory lines of the current listing. strExistPath ends as the deepest level
            // found, e.g. '/web' when 'study' is missing, and true is returned only when the full
            // path is matched. An exception sets strError and returns false; a plain miss leaves
            // strError null.
            strError = null;
            strExistPath = "";

            try
            {
                string[] oSubPaths = strRemotePath.Split(new char[] { '/' });

                bool bExists = true;
                List<string> oCurFiles = ftp.Ls(strExistPath);

                for (int iSubPathIdx = 0; iSubPathIdx < oSubPaths.Length - 1 && bExists != false; iSubPathIdx++)
                {
                    int iCurPathIdx = oCurFiles.FindIndex(x=>IsExistingDirectory(x,oSubPaths[iSubPathIdx+1]));

                    if (iCurPathIdx == -1)
                    {
                        // On a Windows server, a miss in the listing is checked by entering the
                        // folder. Success records the level and moves on with a fresh listing;
                        // failure stops the walk.
                        if (IsWindows(ftp))
                        {
                            try
                            {
                                ftp.Cwd(string.Join("/", oSubPaths.Take(iSubPathIdx+2).ToArray()));
                                strExistPath = string.Join("/", oSubPaths.Take(iSubPathIdx + 2).ToArray());
                                ftp.Cwd("");
                                oCurFiles = ftp.Ls(strExistPath);
                                continue;
                            }
                            catch (Exception )
                            {
                                bExists = false;
                                continue;
                            }
                        }
                        // A listing of exactly one symbolic-link line means the current level is a
                        // link. The walk enters that level, lists it from inside, and retries the
                        // same name, hence the decrement.
                        if (oCurFiles.Count == 1 && oCurFiles[0].StartsWith("l") && oCurFiles[0].IndexOf("->") != -1)
                        {
                            ftp.Cwd(string.Join("/", oSubPaths.Take(iSubPathIdx + 1).ToArray()));
                            oCurFiles = ftp.Ls("");
                            ftp.Cwd("");
                            iSubPathIdx--;
                        }
                        else
                        {
                            bExists = false;
                        }
                    }
                    else
                    {

                        strExistPath = string.Join("/", oSubPaths.Take(iSubPathIdx + 2).ToArray());
                        if (strExistPath.Equals(strRemotePath))
                        {
                            return true;
                        }                       
                        // Each level found that is not world-readable is set to 707 and recorded
                        // for ConfigureStudySettings to reset. The final level returns before this
                        // step, so only its parents are changed here.
                        UnixFilePermissions oPerm = GetFilePermissions(oCurFiles[iCurPathIdx]);
                        if (oPerm != null && !oPerm.WorldRead)
                        {
                            ftp.Chmod("707", strExistPath, true);
                            m_oChmodFolders.Add(new KeyValuePair<UnixFilePermissions, string>(oPerm, strExistPath));
                        }
                        oCurFiles = ftp.Ls(strExistPath); // this folder exists, try the next one
                    }
                }
                
            }
            catch (Exception e)
            {
                strError = e.Message;
            }

            return false;
        }

        //
        //   Prints a generic error message
        //
        private void Fail(string strError)
        {
            // Writes 'failed.' to the progress text and shows the error in a modal message box,
            // which blocks the calling thread until it is dismissed.
            MessageHandler("failed." + Environment.NewLine);
            MessageBox.Show(strError, "BRASATEC Web", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }

        /// <summary>
        /// Creates an (S)FTP object using all the internal values
        /// </summary>
        /// <returns>A new (S)FTP object</returns>
        private IFTP Initialize(bool bAddEventHandlers)
        {
            // Builds a new, unconnected transport of the configured type from the current
            // properties. Only the main connection gets the user handlers; UploadFiles attaches
            // its own collectors to the extra ones.
            IFTP ftp = null;
            switch (this.Ftptransfer)
            {
                case FTPType.FTP:
                    ftp = new FTP(Username, Password, Hostname, PortNumber, Passive, LowerPort, HigherPort);
                    break;
                case FTPType.SSL:
                    ftp = new FTPS(Username, Password, Hostname, PortNumber, Passive, LowerPort, HigherPort);
                    break;
                case FTPType.SSH:
                    ftp = new SFTP(Username, Password, Hostname, PortNumber, Passive, LowerPort, HigherPort);
                    break;
                default:
                    throw new Exception("Unknown FTP Type.");
            }
            if (bAddEventHandlers)
            {
                ftp.SendEvent += SendHandler;
                ftp.ReceiveEvent += ReceiveHandler;

            }
            return ftp;

        }

        /// <summary>
        /// Connects unless cancelled, and turns known socket, name-lookup and authentication error
        /// texts into clearer messages through Fail. A cancel throws here with the text
        /// 'Autoupload', which falls to the last branch and is shown as is.
        /// </summary>
        private bool ConnectToServer()
        {
            try
            {
                // Check for cancel event..
                if (m_bIsCancelled)
                {
                    throw new Exception("Autoupload");
                }

                MessageHandler("Initializing...");
                ftp.Connect();
                MessageHandler("done" + Environment.NewLine);
            }
            catch (Exception error)
            {
                if (error.Message.Contains("Unable to read data from the transport connection:") || error.Message.StartsWith("A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond")
                    || error.Message.Contains("The requested name is valid"))
                {
                    Fail("Unable to connect to " + Hostname + " on port " + ftp.ListeningPort + ". Make sure " + Hostname + " supports " + (ftp.Type == FTPType.FTP ? "FTP" : ftp.Type == FTPType.SSL ? "SSL" : "SSH")+
                        " and is listening on port " + ftp.ListeningPort);
                }
                else if (error.Message.Equals("Auth fail") || error.Message.Contains("socket is not established"))
                {
                    Fail("Username or password incorrect.");
                }
                else if (error.Message.Contains("No such host is known"))
                {
                    Fail("Unable to locate host name.  Either it is unavailable or DNS has not synchronized their records in which case try again in a few minutes.");
                }
                else
                {
                    Fail(error.Message);
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Logs in on the connected main connection. A 'socket is not established' error is shown
        /// as a bad username or password, and any other error as its own message.
        /// </summary>
        private bool LoginToServer()
        {
            try
            {
                MessageHandler("Logging in...");
                ftp.Login();
                MessageHandler("successful" + Environment.NewLine); // login successful
            }
            catch (Exception error)
            {
                if (error.Message.Contains("socket is not established"))
                {
                    Fail("Username or password incorrect.");
                }
                else
                {
                    Fail(error.Message);
                }
                
                return false;
            }
            return true;
        }

        /// <summary>
        /// Fills m_oRemoteFileSystem from the working path. If the path exists, each of its levels
        /// ('/web', '/web/study') is recorded and the path itself is listed. If not, only the
        /// levels that exist are recorded, and UploadFiles creates the rest later. An empty working
        /// path counts as existing, records no levels and lists the login directory. It fails only
        /// when the walk or the listing throws.
        /// </summary>
        private bool CheckIfRemoteFolderExists()
        {
            string strExistPath = "";
            string strError = "";
            MessageHandler("Verifying '" + (string.IsNullOrEmpty(m_strWorkingRemotePath) ? ftp.Pwd() : m_strWorkingRemotePath) + "' contents...");

            if (DoesRemotePathExist(m_strWorkingRemotePath, ref strExistPath, ref strError))
            {
                // Add every remote file/folder to the list for existing folders.
                string[] oExistSubPaths = strExistPath.Split(new Char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                string strValidRemotePath = "";
                foreach (string subpath in oExistSubPaths)
                {
                    strValidRemotePath = strValidRemotePath + '/' + subpath;
                    // Add would throw on a repeated key; the map was cleared just before, and each
                    // level is added once.
                    m_oRemoteFileSystem.Add(strValidRemotePath, null);
                }
                if (!AddListToRemoteSystem(m_strWorkingRemotePath, ref strError))
                {
                    Fail(strError);
                    return false;
                }
            }
            else
            {
                if (strError != null)
                {
                    Fail(strError);
                    return false;
                }
                
                // Add every remote folder that currently exists.
                string[] oExistSubPaths = strExistPath.Split(new Char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                string strValidRemotePath = "";
                foreach (string subpath in oExistSubPaths)
                {
                    strValidRemotePath = strValidRemotePath + '/' + subpath;
                    m_oRemoteFileSystem.Add(strValidRemotePath, null);
                }
            }
            

            MessageHandler("done." + Environment.NewLine);
            return true;
        }

        /// <summary>
        /// When the remote admin folder is known, lists it and fails if it holds another study's
        /// '...qst.cgi' file. When admin/cksum is also known, it lists that folder and returns its
        /// listing through oCksumFiles. The returned list is the same object stored in
        /// m_oRemoteFileSystem, so later removals also change the map. When admin is not known,
        /// nothing is listed and true is returned.
        /// </summary>
        private bool GetAdminFolderContents(ref List<string> oCksumFiles)
        {
            string strError = "";
            string remoteAdmin = (String.IsNullOrEmpty(m_strWorkingRemotePath)) ? "admin" : m_strWorkingRemotePath + "/admin";
            string remoteCksum = remoteAdmin + '/' + "cksum";
            if (m_oRemoteFileSystem.ContainsKey(remoteAdmin))
            {




                // Add every remote file/folder that currently exists.
                if (!AddListToRemoteSystem(remoteAdmin, ref strError))
                {
                    Fail(strError);
                    return false;
                }


                List<string>  strRemFiles = m_oRemoteFileSystem[remoteAdmin];
                MessageHandler("Checking for other studies in " + ((m_strWorkingRemotePath.Length==0)?ftp.Pwd():m_strWorkingRemotePath) + "...");

                if (strRemFiles != null)
                {
                    foreach (string file in strRemFiles)
                    {

                        MessageHandler(".");
                        Match oTestMatch = m_rIsQST.Match(file);
                        if (oTestMatch.Success)
                        {
                            // The comparison is case-sensitive although the pattern ignores case,
                            // so a name that differs only in case counts as another study.
                            // Example: 'otherqst.cgi' while uploading 'mystudy' fails the upload.
                            if (oTestMatch.Groups[1].Value != StudyName)
                            {
                                //
                                //   Study name mismatch error.
                                //
                                Fail("Uploading the study '" + StudyName + "' failed because the remote folder already contains an BRASATEC Web study.  Only one study is allowed in the remote folder.  The existing study in the remote folder is named '" + oTestMatch.Groups[1].Value + "'.");
                                return false;
                            }
                        }
                    }
                }

                if (m_oRemoteFileSystem.ContainsKey(remoteCksum))
                {
                    if (!AddListToRemoteSystem(remoteCksum, ref strError))
                    {
                        Fail(strError);
                        return false;
                    }
                    oCksumFiles = m_oRemoteFileSystem[remoteCksum];

                }
                MessageHandler("done." + Environment.NewLine);

            }
            return true;
        }

        /// <summary>
        /// Resets the folders opened to 707 while listing. Then, on non-Windows servers, it sets
        /// admin to 703 and, without a shared cgi-bin, cgi-bin to 101 when the recorded list did
        /// not already include them. Any failed chmod stops the step with a Fail message.
        /// </summary>
        private bool ConfigureStudySettings()
        {

            MessageHandler("Configuring study settings...");

            try
            {
                bool done101 = false;
                bool doneAdmin = false;
                // Reverse order undoes the changes from the last recorded folder back to the
                // first. Recorded folders ending in 'admin' end at 703 and those ending in
                // 'cgi-bin' at 101, whatever they had before; all others get their old mode back.
                foreach (KeyValuePair<UnixFilePermissions, string> entry in Enumerable.Reverse(m_oChmodFolders))
                {
                    if (entry.Value.EndsWith("admin"))
                    {
                        if (entry.Key.OrdString == "703")
                        {
                            ftp.Chmod(entry.Key.OrdString, entry.Value, true);
                        }
                        else
                        {
                            ftp.Chmod("703", entry.Value, true);
                        }
                        doneAdmin = true;
                    }
                    else if (entry.Value.EndsWith("cgi-bin"))
                    {
                        if (entry.Key.OrdString == "101")
                        {
                            ftp.Chmod(entry.Key.OrdString, entry.Value, true);
                        }
                        else
                        {
                            ftp.Chmod("101", entry.Value, true);
                        }
                        done101 = true;
                    }
                    else
                    {
                        ftp.Chmod(entry.Key.OrdString, entry.Value, true);
                    }
                }
                if (!IsWindows(ftp))
                {
                    if (!doneAdmin && m_oRemoteFileSystem.ContainsKey(m_strWorkingRemotePath + "/admin"))
                    {
                        ftp.Chmod("703", m_strWorkingRemotePath + "/admin", true);
                    }
                    if (!this.CommonCgi && !done101 && m_oRemoteFileSystem.ContainsKey(m_strWorkingRemotePath + "/cgi-bin"))
                    {
                        ftp.Chmod("101", m_strWorkingRemotePath + "/cgi-bin", true);
                    }
                }
            }
            catch (Exception error)
            {
                Fail(error.Message);
                return false;
            }

            MessageHandler("done." + Environment.NewLine);
            return true;
        }

        /// <summary>
        /// True when a listing line names strSeek as a whole word and is a directory line (starting
        /// with 'd' or containing '&lt;DIR&gt;' in any case). Also true for a link line (starting
        /// with 'l') with strSeek right before or right after '-&gt;'. A line ending in 'study2'
        /// does not match 'study', because the word boundary fails.
        /// </summary>
        private static bool IsExistingDirectory(string strPath, string strSeek)
        {

            return
            (
                (
                    strPath.StartsWith("d") ||
                    (
                        strPath.IndexOf("<DIR>", System.StringComparison.OrdinalIgnoreCase) != -1
                    )
                )
                &&
                Regex.IsMatch(strPath, @"\b" + Regex.Escape(strSeek) + @"\b")
            ) ||
            (
                strPath.StartsWith("l")
                &&
                (
                    Regex.IsMatch(strPath, @"-\>\s*\b" + Regex.Escape(strSeek) + @"\b") || Regex.IsMatch(strPath, @"\b" + Regex.Escape(strSeek) + @"\b\s*-\>")
                )

             );
        }
        /// <summary>
        /// Decided from the server's system string; any occurrence of 'windows', in any case,
        /// counts.
        /// </summary>
        private static bool IsWindows(IFTP ftp)
        {
            return !(ftp.System.IndexOf("windows",System.StringComparison.OrdinalIgnoreCase) == -1);
        }
        


        /// <summary>
        /// Lines starting with a letter or '-' are parsed as Unix permission strings; others, such
        /// as lines beginning with a digit, give null. The line must not be empty.
        /// </summary>
        private static UnixFilePermissions GetFilePermissions(string strFile)
        {
            if (!Char.IsLetter(strFile[0]) && strFile[0] != '-')
            {
                return null; // can't determine permissions
            }
            return new UnixFilePermissions(strFile);
        }

        /// <summary>
        /// Normalises RemotePath: backslashes become '/', a leading '/' is added and one trailing
        /// '/' removed. 'web\study\' gives '/web/study'; '' becomes '/' and then '', the login
        /// directory.
        /// </summary>
        private String FixedRemotePath()
        {
            // Process RemotePath.
            // Format the remote path so it starts with '/' and has no trailing '/'.
            string strFixedRemotePath = RemotePath.Replace('\\', '/');
            if (!strFixedRemotePath.StartsWith("/"))
            {
                strFixedRemotePath = @"/" + strFixedRemotePath;
            }
            if (strFixedRemotePath.EndsWith(@"/"))
            {
                strFixedRemotePath = strFixedRemotePath.Remove(strFixedRemotePath.Length - 1, 1);
            }
            return strFixedRemotePath;


        }


    }

}
