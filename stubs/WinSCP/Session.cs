// Ersatz für WinSCP .NET (WinSCPnet.dll, Namespace WinSCP): nur die Teile, die die Programme aufrufen
// (Session mit Open/Close, FileExists, ListDirectory, GetFiles/PutFiles, CreateDirectory, MoveFile;
// SessionOptions, TransferOptions). Das echte WinSCP .NET steuert WinSCP.exe; hier geht FTP und FTPS
// (explizit) an FluentFTP, SFTP an SSH.NET.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FluentFTP;
using Renci.SshNet;

namespace WinSCP
{
    public enum Protocol
    {
        Sftp,
        Ftp
    }

    public enum FtpSecure
    {
        None,
        Explicit,
        ExplicitTls = Explicit
    }

    public enum TransferMode
    {
        Binary
    }

    public class TransferOptions
    {
        public TransferMode TransferMode { get; set; }
    }

    public class SessionOptions
    {
        public Protocol Protocol { get; set; }
        public string HostName { get; set; }
        /// <summary>0 = Standard-Port des Protokolls (FTP 21, SFTP 22)</summary>
        public int PortNumber { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(15);
        public FtpSecure FtpSecure { get; set; }
        /// <summary>SSH.NET nimmt ohne eigene Prüfung jeden Host-Schlüssel an, wie WinSCP mit diesem Schalter.</summary>
        public bool GiveUpSecurityAndAcceptAnySshHostKey { get; set; }
    }

    public class RemoteFileInfo
    {
        public string Name { get; set; }
        public string FullName { get; set; }
        public bool IsDirectory { get; set; }
    }

    public class RemoteDirectoryInfo
    {
        public List<RemoteFileInfo> Files { get; } = new List<RemoteFileInfo>();
    }

    public class SessionRemoteException : Exception
    {
        public SessionRemoteException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>
    /// Ergebnis einer Übertragung; Check() wirft den ersten Fehler, wie bei WinSCP.
    /// </summary>
    public class TransferOperationResult
    {
        public List<SessionRemoteException> Failures { get; } = new List<SessionRemoteException>();
        public bool IsSuccess => Failures.Count == 0;

        public void Check()
        {
            if (!IsSuccess) throw Failures[0];
        }
    }

    public sealed class Session : IDisposable
    {
        private FtpClient ftp;
        private SftpClient sftp;

        public bool Opened => ftp != null || sftp != null;

        public void Open(SessionOptions sessionOptions)
        {
            if (Opened) throw new InvalidOperationException("Session is already opened");
            int timeout = (int)sessionOptions.Timeout.TotalMilliseconds;
            try
            {
                if (sessionOptions.Protocol == Protocol.Sftp)
                {
                    sftp = new SftpClient(sessionOptions.HostName, sessionOptions.PortNumber == 0 ? 22 : sessionOptions.PortNumber, sessionOptions.UserName, sessionOptions.Password);
                    sftp.ConnectionInfo.Timeout = sessionOptions.Timeout;
                    sftp.OperationTimeout = sessionOptions.Timeout;
                    sftp.Connect();
                }
                else
                {
                    ftp = new FtpClient(sessionOptions.HostName, sessionOptions.UserName, sessionOptions.Password, sessionOptions.PortNumber == 0 ? 21 : sessionOptions.PortNumber);
                    ftp.Config.EncryptionMode = sessionOptions.FtpSecure == FtpSecure.Explicit ? FtpEncryptionMode.Explicit : FtpEncryptionMode.None;
                    ftp.Config.ConnectTimeout = timeout;
                    ftp.Config.ReadTimeout = timeout;
                    ftp.Config.DataConnectionConnectTimeout = timeout;
                    ftp.Config.DataConnectionReadTimeout = timeout;
                    ftp.Connect();
                }
            }
            catch
            {
                Close();
                throw;
            }
        }

        public void Close()
        {
            ftp?.Dispose();
            sftp?.Dispose();
            ftp = null;
            sftp = null;
        }

        public void Dispose()
        {
            Close();
        }

        /// <summary>Wie bei WinSCP: auch für Verzeichnisse.</summary>
        public bool FileExists(string path)
        {
            if (sftp != null) return sftp.Exists(path);
            return ftp.DirectoryExists(path) || ftp.FileExists(path);
        }

        public RemoteDirectoryInfo ListDirectory(string path)
        {
            var info = new RemoteDirectoryInfo();
            if (sftp != null)
                info.Files.AddRange(sftp.ListDirectory(path).Select(f => new RemoteFileInfo { Name = f.Name, FullName = f.FullName, IsDirectory = f.IsDirectory }));
            else
                info.Files.AddRange(ftp.GetListing(path).Select(f => new RemoteFileInfo { Name = f.Name, FullName = f.FullName, IsDirectory = f.Type == FtpObjectType.Directory }));
            return info;
        }

        /// <summary>Eine entfernte Datei in eine lokale Datei holen (binär).</summary>
        public TransferOperationResult GetFiles(string remotePath, string localPath, bool remove = false, TransferOptions options = null)
        {
            // Unlike WinSCP's GetFiles, which takes a file mask in remotePath and a local
            // directory ending in a backslash, this stub moves exactly one file: no mask is
            // expanded, localPath is always the target file name, and options is never read.
            return Uebertrage(remotePath, () =>
            {
                if (sftp != null)
                    using (var datei = File.Create(localPath))
                        sftp.DownloadFile(remotePath, datei);
                else if (ftp.DownloadFile(localPath, remotePath) != FtpStatus.Success)
                    throw new IOException("Download fehlgeschlagen: " + remotePath);
                if (remove) LoescheEntfernt(remotePath);
            });
        }

        /// <summary>Eine lokale Datei unter dem angegebenen entfernten Namen ablegen (binär).</summary>
        public TransferOperationResult PutFiles(string localPath, string remotePath, bool remove = false, TransferOptions options = null)
        {
            // As with GetFiles, no mask in localPath is expanded and remotePath is the target file
            // name; WinSCP's PutFiles also accepts a mask and a remote directory.
            return Uebertrage(localPath, () =>
            {
                if (sftp != null)
                    using (var datei = File.OpenRead(localPath))
                        sftp.UploadFile(datei, remotePath, true);
                else if (ftp.UploadFile(localPath, remotePath, FtpRemoteExists.Overwrite) != FtpStatus.Success)
                    throw new IOException("Upload fehlgeschlagen: " + remotePath);
                if (remove) File.Delete(localPath);
            });
        }

        public void CreateDirectory(string path)
        {
            if (sftp != null) sftp.CreateDirectory(path);
            else ftp.CreateDirectory(path);
        }

        public void MoveFile(string sourcePath, string targetPath)
        {
            if (sftp != null) sftp.RenameFile(sourcePath, targetPath);
            else ftp.Rename(sourcePath, targetPath);
        }

        private void LoescheEntfernt(string path)
        {
            if (sftp != null) sftp.DeleteFile(path);
            else ftp.DeleteFile(path);
        }

        private static TransferOperationResult Uebertrage(string datei, Action aktion)
        {
            var ergebnis = new TransferOperationResult();
            try
            {
                aktion();
            }
            catch (Exception ex)
            {
                ergebnis.Failures.Add(new SessionRemoteException(datei + ": " + ex.Message, ex));
            }
            return ergebnis;
        }
    }
}
