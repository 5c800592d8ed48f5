/*
 * Tests AutoUpload.UploadStudy7 end to end against the FTP, FTPS and SFTP servers run by the
 * shared Servers fixture, then checks what landed in the servers' folder on disk. Each test
 * instance makes a fresh temporary study folder whose web subfolder holds four files. Upload runs
 * the upload inside Windows.Answer, so every window it opens is closed and its text recorded, and
 * returns a Callback with the progress messages. The assertions read remote files straight from
 * Servers.Root, compare contents and MD5 marker names, and read permission bits with stat. The
 * fixture is shared by every test in the class, so each test uploads to its own remote folder
 * name.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Autoupload;
using Xunit;

namespace Tests
{
    /// <summary>
    /// IClassFixture gives every test in the class the same Servers instance, so its processes and
    /// ports are set up once.
    /// </summary>
    public class AutoUploadTests : IClassFixture<Servers>
    {
        /// <summary>
        /// The host's side of an upload: what it was told, and the message boxes it saw.
        /// </summary>
        class Callback : IAutoUploadCallback
        {
            /// <summary>
            /// MessageHandler appends under a lock on this builder, so messages from more than one
            /// thread cannot interleave inside one append.
            /// </summary>
            public readonly StringBuilder Messages = new StringBuilder();
            public string[] Boxes;
            /// <summary>
            /// Defaults to a no-op so MessageHandler can always call it; CancelStopsOneUpload
            /// replaces it to cancel partway through an upload.
            /// </summary>
            public Action<string> Seen = m => { };

            /// <summary>
            /// Progress reports are ignored; the tests judge only the messages and the windows.
            /// </summary>
            public void SendHandler(string message, int progress, bool isupload) { }
            public void ReceiveHandler(string message, int progress, bool isdownload) { }
            public void MessageHandler(string message) { lock (Messages) Messages.Append(message); Seen(message); }
        }

        readonly Servers servers;
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own random
        /// temporary study folder.
        /// </summary>
        readonly string study = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        readonly string web;

        /// <summary>
        /// After an upload the web folder holds one file more than these four, as the count of five
        /// in UploadsStudyWithMarkersAndPermissions shows.
        /// </summary>
        public AutoUploadTests(Servers servers)
        {
            this.servers = servers;
            web = Path.Combine(study, "web");
            Write("index.html", "<html/>");
            Write("admin/demoqst.cgi", "qst");
            Write("cgi-bin/ciwweb.pl", "#!/usr/bin/perl");
            Write("graphics/icons/logo.png", "png");
        }

        /// <summary>
        /// Creates missing parent folders first, so nested paths such as graphics/icons/logo.png
        /// can be written.
        /// </summary>
        void Write(string relative, string text)
        {
            string path = Path.Combine(web, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        /// <summary>
        /// Path.Combine drops Root when a later part is rooted, so callers pass remote names
        /// without the leading slash ("again", not "/again") even though Upload gets "/again".
        /// </summary>
        string Remote(string remote, string relative = "") => Path.Combine(servers.Root, remote, relative);

        /// <summary>
        /// stat -c %a prints the permission bits in octal, such as 755; Trim removes the trailing
        /// newline.
        /// </summary>
        static string Mode(string path)
        {
            Process stat = Process.Start(new ProcessStartInfo("stat", $"-c %a \"{path}\"") { UseShellExecute = false, RedirectStandardOutput = true });
            return stat.StandardOutput.ReadToEnd().Trim();
        }

        /// <summary>
        /// Lowercase hex of the file's MD5, the same form used in the marker file names under
        /// admin/cksum.
        /// </summary>
        static string Md5(string path)
        {
            using (MD5 md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(File.ReadAllBytes(path)).Select(b => b.ToString("x2")));
        }

        /// <summary>
        /// With port 0 the port comes from the chosen fixture's Ports, keyed by kinds[(int)type],
        /// so the kinds array must follow the order of FTPType's values. When passive is false the
        /// last two arguments are "50000" and "50100"; when it is true they are empty strings.
        /// </summary>
        Callback Upload(string remote, FTPType type = FTPType.FTP, AutoUpload upload = null, string password = Servers.Password, int port = 0,
            bool commonCgi = false, bool passive = true, Servers on = null, Action<string> seen = null)
        {
            var callback = new Callback();
            // A null seen keeps the no-op default.
            callback.Seen = seen ?? callback.Seen;
            string[] kinds = { "ftp", "ftps", "sftp" };
            // Each window the upload opens is closed and its text recorded, so Boxes is empty when
            // the upload raises no message box.
            callback.Boxes = Windows.Answer(() => (upload ?? new AutoUpload()).UploadStudy7(callback, "127.0.0.1", Servers.User, password, "demo", web, remote,
                (port == 0 ? (on ?? servers).Ports[kinds[(int)type]] : port).ToString(), commonCgi, (int)type, passive, passive ? "" : "50000", passive ? "" : "50100")).ToArray();
            return callback;
        }

        /// <summary>
        /// Only the SSL case runs with passive off, so active mode is tested over FTPS alone.
        /// </summary>
        [Theory]
        [InlineData(FTPType.FTP, true)]
        [InlineData(FTPType.SSL, false)]
        [InlineData(FTPType.SSH, true)]
        public void UploadsStudyWithMarkersAndPermissions(FTPType type, bool passive)
        {
            // Written to the study folder next to web, not inside it, so it is not part of the
            // local file count.
            File.WriteAllText(Path.Combine(study, "demo.brasatec"), "questionnaire");
            string remote = "up" + type;
            var upload = new AutoUpload();

            // The same AutoUpload instance is passed in so ChmodFailure and EncryptFile can be
            // called on it afterwards.
            Callback callback = Upload("/" + remote, type, upload, passive: passive);

            Assert.Empty(callback.Boxes);
            Assert.EndsWith("Finished." + Environment.NewLine, callback.Messages.ToString());
            Assert.False(upload.ChmodFailure());
            // Cutting web.Length + 1 characters removes the folder and its separator, which leaves
            // relative paths such as cgi-bin/ciwweb.pl.
            string[] local = Directory.GetFiles(web, "*", SearchOption.AllDirectories).Select(f => f.Substring(web.Length + 1)).ToArray();
            Assert.Equal(5, local.Length);
            foreach (string file in local)
                Assert.Equal(File.ReadAllBytes(Path.Combine(web, file)), File.ReadAllBytes(Remote(remote, file)));
            Assert.Equal(local.Select(f => f.Replace('/', '@') + "_" + Md5(Path.Combine(web, f)) + ".cgi").OrderBy(f => f),
                Directory.GetFiles(Remote(remote, "admin/cksum")).Select(Path.GetFileName).OrderBy(f => f));
            Assert.True(Directory.Exists(Remote(remote, "data")));
            Assert.Equal("703", Mode(Remote(remote, "admin")));
            Assert.Equal("101", Mode(Remote(remote, "cgi-bin")));
            Assert.Equal("755", Mode(Remote(remote, "cgi-bin/ciwweb.pl")));
            // The byte comparison holds only if EncryptFile gives the same bytes each time for the
            // same input.
            string encrypted = Path.Combine(study, "encrypted");
            upload.EncryptFile(Path.Combine(study, "demo.brasatec"), encrypted);
            Assert.Equal(File.ReadAllBytes(encrypted), File.ReadAllBytes(Remote(remote, "admin/demo_brasatec.cgi")));
        }

        [Fact]
        public void UploadAgainSendsOnlyTheChangedFile()
        {
            // The first upload sends everything and leaves a marker that carries the current MD5
            // of ciwweb.pl.
            Upload("/again");
            string marker = "cgi-bin@ciwweb.pl_" + Md5(Path.Combine(web, "cgi-bin/ciwweb.pl")) + ".cgi";
            Assert.True(File.Exists(Remote("again", "admin/cksum/" + marker)));

            // With nothing changed, the second upload finds no file to send.
            Assert.Contains("No files to upload.", Upload("/again").Messages.ToString());

            // New content gives a new MD5, so the old marker no longer matches and only this file
            // counts as changed.
            Write("cgi-bin/ciwweb.pl", "#!/usr/bin/perl -w");
            string messages = Upload("/again").Messages.ToString();

            // The changed file goes up under a .NEW name, then takes the place of the original:
            // the content is replaced, the .NEW file is gone and mode 755 is kept.
            Assert.Contains("Updating /again/cgi-bin/ciwweb.pl.NEW", messages);
            Assert.DoesNotContain("index.html", messages);
            Assert.Equal("#!/usr/bin/perl -w", File.ReadAllText(Remote("again", "cgi-bin/ciwweb.pl")));
            Assert.False(File.Exists(Remote("again", "cgi-bin/ciwweb.pl.NEW")));
            Assert.Equal("755", Mode(Remote("again", "cgi-bin/ciwweb.pl")));
            // The stale marker is removed and one with the new hash takes its place.
            Assert.False(File.Exists(Remote("again", "admin/cksum/" + marker)));
            Assert.True(File.Exists(Remote("again", "admin/cksum/cgi-bin@ciwweb.pl_" + Md5(Path.Combine(web, "cgi-bin/ciwweb.pl")) + ".cgi")));
        }

        [Fact]
        public void RefusesFolderHoldingAnotherStudy()
        {
            // A remote admin/otherqst.cgi marks the folder as holding a study named "other", so
            // the upload for "demo" shows one window and sends nothing.
            Directory.CreateDirectory(Remote("other", "admin"));
            File.WriteAllText(Remote("other", "admin/otherqst.cgi"), "qst");

            Callback callback = Upload("/other");

            Assert.Contains("The existing study in the remote folder is named 'other'.", Assert.Single(callback.Boxes));
            Assert.False(File.Exists(Remote("other", "index.html")));
        }

        [Fact]
        public void CommonCgiKeepsCgiBinLocal()
        {
            // With commonCgi set, the study is sent but no cgi-bin folder is created remotely.
            Upload("/common", commonCgi: true);

            Assert.True(File.Exists(Remote("common", "index.html")));
            Assert.False(Directory.Exists(Remote("common", "cgi-bin")));
        }

        /// <summary>
        /// Wrong passwords over SFTP and FTP, and port 1 given explicitly instead of the fixture's
        /// port; each shows exactly one window that holds the reason.
        /// </summary>
        [Theory]
        [InlineData(FTPType.SSH, "wrong", 0, "Username or password incorrect.")]
        [InlineData(FTPType.FTP, "wrong", 0, "Authentication failed.")]
        [InlineData(FTPType.SSH, Servers.Password, 1, "Connection refused")]
        public void ConnectionFailureShowsReason(FTPType type, string password, int port, string reason)
        {
            Callback callback = Upload("/refused", type, password: password, port: port);

            Assert.Contains(reason, Assert.Single(callback.Boxes));
            Assert.EndsWith("failed." + Environment.NewLine, callback.Messages.ToString());
            // A failed connection never creates the remote folder.
            Assert.False(Directory.Exists(Remote("refused")));
        }

        [Fact]
        public void CancelStopsOneUpload()
        {
            // A cancel made before the upload starts stops it before the "Initializing" message,
            // with one window and no remote folder.
            var upload = new AutoUpload();
            upload.Cancel();

            Callback callback = Upload("/cancelled", upload: upload);

            Assert.Single(callback.Boxes);
            Assert.DoesNotContain("Initializing", callback.Messages.ToString());
            Assert.False(Directory.Exists(Remote("cancelled")));

            // A cancel while the files go up stops them, and the next upload runs in full.
            callback = Upload("/cancelled", upload: upload, seen: m => { if (m.StartsWith("Attempting")) upload.Cancel(); });

            // The only window recorded reads "Autoupload", and index.html never arrives; the
            // upload that follows on the same instance runs to "Finished.", so a cancel does not
            // carry over.
            Assert.Equal("Autoupload", Assert.Single(callback.Boxes));
            Assert.False(File.Exists(Remote("cancelled", "index.html")));
            Assert.EndsWith("Finished." + Environment.NewLine, Upload("/cancelled", upload: upload).Messages.ToString());
            Assert.True(File.Exists(Remote("cancelled", "index.html")));
        }

        [Fact]
        public async Task FileThatCannotBeSentEndsTheUpload()
        {
            // A remote directory named index.html means that file cannot be written there.
            Directory.CreateDirectory(Remote("blocked", "index.html"));

            // The upload runs on a worker task so that a hang fails the test after one minute
            // instead of blocking the run.
            Task<Callback> upload = Task.Run(() => Upload("/blocked"));

            // WhenAny returns whichever task ends first; Same asserts that the upload finished
            // before the delay.
            Assert.Same(upload, await Task.WhenAny(upload, Task.Delay(TimeSpan.FromMinutes(1))));
            Callback callback = await upload;
            Assert.Single(callback.Boxes);
            Assert.EndsWith("failed." + Environment.NewLine, callback.Messages.ToString());
        }

        [Fact]
        public void ServerWithoutChmodStillGetsTheStudy()
        {
            // A second server process with FTP only and the --nochmod option, killed when the
            // using block ends.
            using (var nochmod = new Servers("--ftp 0 --nochmod"))
            {
                var upload = new AutoUpload();

                Callback callback = Upload("/plain", upload: upload, on: nochmod);

                Assert.Empty(callback.Boxes);
                // ChmodFailure reports true, yet no window appears and the study still lands.
                Assert.True(upload.ChmodFailure());
                Assert.True(File.Exists(Path.Combine(nochmod.Root, "plain/cgi-bin/ciwweb.pl")));
            }
        }

        [Fact]
        public void EncryptFileWritesGzipUnderAes()
        {
            // The output is first filled with 100000 characters, so any old bytes left past the
            // new data would spoil the decryption check below.
            string input = Path.Combine(study, "demo.brasatec"), output = Path.Combine(study, "out.cgi");
            File.WriteAllText(input, string.Concat(Enumerable.Repeat("questionnaire ", 5000)));
            File.WriteAllText(output, new string('x', 100000));

            new AutoUpload().EncryptFile(input, output);

            // The key is characters 32 to 63 of the SHA-512 hex digest of the passphrase; those 32
            // characters as UTF-8 make a 32-byte AES key. The file is decrypted with CBC and then
            // gunzipped.
            string key;
            using (SHA512 sha = SHA512.Create())
                key = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes("ENCRYPTION_PASSPHRASE_PLACEHOLDER")).Select(b => b.ToString("x2"))).Substring(32, 32);
            using (var aes = new RijndaelManaged { Mode = CipherMode.CBC })
            using (var plain = new CryptoStream(File.OpenRead(output), aes.CreateDecryptor(Encoding.UTF8.GetBytes(key), new byte[16]), CryptoStreamMode.Read))
            using (var text = new StreamReader(new GZipStream(plain, CompressionMode.Decompress)))
                Assert.Equal(File.ReadAllText(input), text.ReadToEnd());
        }

        [Fact]
        public void EncryptFileRefusesMissingInputAndReadOnlyOutput()
        {
            string input = Path.Combine(study, "demo.brasatec"), output = Path.Combine(study, "out.cgi");
            var upload = new AutoUpload();

            // Assert.Throws needs the exact type, so EncryptFile must throw a plain Exception,
            // with this message, when the input is missing.
            Assert.Equal(input + " does not exist.", Assert.Throws<Exception>(() => upload.EncryptFile(input, output)).Message);

            File.WriteAllText(input, "questionnaire");
            File.WriteAllText(output, "old");
            // A read-only output file is refused with a message naming the output path.
            new FileInfo(output).IsReadOnly = true;
            Assert.Equal(output + " is read only and cannot be deleted.", Assert.Throws<Exception>(() => upload.EncryptFile(input, output)).Message);
        }
    }
}
