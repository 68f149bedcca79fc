/*
 * Runs a pyftpdlib FTP server as a child process for the tests. The constructor creates the root
 * folder, starts python3 and blocks until the port accepts TCP connections. Dispose stops the
 * process and deletes the folder together with everything uploaded to it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace Tests.GenerischerConnectorFuerShops
{
    /// <summary>
    /// Ein lokaler FTP-Server (Debian: python3-pyftpdlib) auf 127.0.0.1:57001, passive Ports 57050-57099,
    /// Benutzer y42 / geheim, Wurzel = ein frisches temporäres Verzeichnis.
    /// </summary>
    public class FtpServer : IDisposable
    {
        public const int Port = 57001;
        public const string Benutzer = "y42";
        public const string Kennwort = "geheim";
        public string Wurzel { get; } = Path.Combine(Path.GetTempPath(), "y42ftp_" + Guid.NewGuid().ToString("N"));
        private readonly Process server;

        public FtpServer()
        {
            Directory.CreateDirectory(Wurzel);
            server = Process.Start(new ProcessStartInfo(File.Exists("/usr/bin/python3") ? "/usr/bin/python3" : "python3",
                $"-m pyftpdlib -i 127.0.0.1 -p {Port} -u {Benutzer} -P {Kennwort} -d \"{Wurzel}\" -w -r 57050-57099")
                { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true });
            // Reading both redirected streams keeps the child from stalling on a full pipe.
            server.BeginErrorReadLine();
            server.BeginOutputReadLine();
            // Up to 100 attempts 100 ms apart, about 10 seconds in all. If the process exits, the
            // wait ends early, and both outcomes reach the throw below.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", Port)) return;
                }
                catch (SocketException)
                {
                    if (server.HasExited) break;
                    Thread.Sleep(100);
                }
            }
            throw new Exception("pyftpdlib startet nicht");
        }

        public void Dispose()
        {
            if (!server.HasExited) server.Kill();
            server.WaitForExit();
            Directory.Delete(Wurzel, true);
        }
    }
}
