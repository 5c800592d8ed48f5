/*
 * Starts tools/servers.py with Python over a new temporary root folder, reads the ports it
 * reports, and keeps the process running until Dispose kills it. The constructor blocks until the
 * script prints "ready".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Tests
{
    /// <summary>
    /// Runs tools/servers.py on 127.0.0.1 over a fresh folder, on free ports, until disposed.
    /// </summary>
    public sealed class Servers : IDisposable
    {
        /// <summary>
        /// Passed to the script as its login; the tests use the same values.
        /// </summary>
        public const string User = "study";
        public const string Password = "secret";

        public readonly string Root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        public readonly Dictionary<string, int> Ports = new Dictionary<string, int>();
        readonly Process process;

        public Servers() : this("--ftp 0 --ftps 0 --sftp 0") { }

        internal Servers(string options)
        {
            // The script sits four folder levels above the test binaries' folder.
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "tools", "servers.py");
            process = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"{script} {Root} {User} {Password} {options}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            // Each line before "ready" reads "name port", so "ftp 2121" stores Ports["ftp"] =
            // 2121; a null line means the script ended before it was ready.
            for (string line = process.StandardOutput.ReadLine(); line != "ready"; line = process.StandardOutput.ReadLine())
            {
                if (line == null)
                    throw new Exception("tools/servers.py did not start");
                string[] words = line.Split(' ');
                Ports[words[0]] = int.Parse(words[1]);
            }
        }

        /// <summary>
        /// Waiting after Kill means the process has exited when Dispose returns.
        /// </summary>
        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }
    }
}
