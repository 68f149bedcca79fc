/*
 * Wraps .NET's FtpWebRequest so that each public call runs one FTP operation against the host and
 * account given to the constructor. Every operation first checks the protocol type and throws
 * "Nicht implementiert!" for anything other than FTPClientTyp.FTP. For FTP, it builds the URL
 * through BeginFTP, sets the FTP verb, and reads or writes the response or request stream. It then
 * closes the streams and clears the request through EndFTP. The request, response and stream live
 * in instance fields shared by all methods, so one instance should run one operation at a time.
 * Login and TesteVerbindung check the credentials by listing the root directory.
 */
using System;
using System.IO;
using System.Net;

namespace brideTor
{
    public class FTPClient
    {
        /// <summary>
        /// The constructor always overwrites this default; every public operation compares it
        /// against FTPClientTyp.FTP.
        /// </summary>
        private readonly int typ = FTPClientTyp.FTP;

        //Deklaration der lokalen Parameter.\\
        private readonly string host;
        /// <summary>
        /// The user name and the password below are sent as a NetworkCredential with each new
        /// request.
        /// </summary>
        private readonly string user;
        private readonly string pwd;
        //Lokale Variablen. \\
        private FtpWebRequest ftpRequest;
        private FtpWebResponse ftpResponse;
        private Stream ftpStream;
        /// <summary>
        /// Download and Upload move at most this many bytes per Read and Write; a 5000-byte file is
        /// usually copied as 2048, 2048 and 904 bytes, and the following Read returns 0 to end the
        /// loop.
        /// </summary>
        private readonly int bufferSize = 2048;


        //Konstruktor.\\
        public FTPClient(string host, string user, string pwd, int typ)
        {
            // The constructor only stores the values; no server is contacted until an operation is
            // called.
            this.host = host;
            this.user = user;
            this.pwd = pwd;
            this.typ = typ;
        }

        //Methoden zu Erstellung der Verbindung. \\

        /// <summary>
        /// Methode um die Login-Daten von einem FTP-Server zu überprüfen
        /// </summary>
        /// <returns>Gibt zurück, ob der Login erfolgreich war oder nicht (true/false)</returns>
        public bool Login()
        {
            bool erg;
            // Only the FTP type is handled; any other value reaches the throw below instead of
            // returning false.
            if (this.typ == FTPClientTyp.FTP)
            {
                try
                {
                    this.DirectoryListSimple("");
                    erg = true;
                }
                catch
                {

                    erg = false;
                }

            }
            else
            {
                throw new Exception("Nicht implementiert!");
            }
            return erg;
        }
        /// <summary>
        /// Testet die Anmeldedaten zum FTP-Server.
        /// </summary>
        /// <returns>Gibt zurück, ob die Verbindung hergestellt werden konnte.</returns>
        public bool TesteVerbindung()
        {
            // Has the same result as Login, including the exception for a type other than FTP.
            return Login();
        }
        //Methoden für FTP.\\
        #region FTP Methods
        /// <summary>
        /// Method to create an FTP Web Request
        /// </summary>
        /// <param name="url">url to create ftp connection</param>
        void BeginFTP(string url)
        {
            // WebRequest.Create returns an FtpWebRequest for the ftp scheme, which is why the cast
            // works; the path is concatenated as given.
            ftpRequest = (FtpWebRequest)WebRequest.Create("ftp://" + url);
            ftpRequest.Credentials = new NetworkCredential(user, pwd);
            // Binary mode transfers bytes unchanged instead of converting line endings as ASCII
            // mode would.
            ftpRequest.UseBinary = true;
            // In passive mode the client opens the data connection to a port the server names.
            ftpRequest.UsePassive = true;
            // Lets later requests to the same server reuse the open control connection.
            ftpRequest.KeepAlive = true;
        }

        /// <summary>
        /// Method destroys instance of FTP connection
        /// </summary>
        private void EndFTP()
        {
            // Only drops the reference; callers close the response and stream before calling this.
            ftpRequest = null;
        }
        /// <summary>
        /// File Download Method
        /// </summary>
        /// <param name="remoteFile">file location in server</param>
        /// <param name="localFile">local path in our PC after download</param>
        public void Download(string remoteFile, string localFile)
        {
            if (this.typ == FTPClientTyp.FTP)
            {
                FileStream localFileStream = null;
                try
                {
                    BeginFTP(this.host + "/" + remoteFile);
                    ftpRequest.Method = WebRequestMethods.Ftp.DownloadFile;

                    // GetResponse sends the request, and FtpWebRequest throws a WebException when
                    // the server replies with an error, before any local file exists.
                    ftpResponse = (FtpWebResponse)ftpRequest.GetResponse();
                    ftpStream = ftpResponse.GetResponseStream();
                    // FileMode.Create creates the local file or truncates an existing one, and
                    // only after the server has accepted the download.
                    localFileStream = new FileStream(localFile, FileMode.Create);

                    byte[] byteBuffer = new byte[bufferSize];
                    // The first read is done before the loop so that an empty remote file writes
                    // nothing and leaves an empty local file.
                    int bytesRead = ftpStream.Read(byteBuffer, 0, bufferSize);
                    try
                    {
                        while (bytesRead > 0)
                        {
                            localFileStream.Write(byteBuffer, 0, bytesRead);
                            bytesRead = ftpStream.Read(byteBuffer, 0, bufferSize);
                        }
                    }
                    catch
                    {

                        throw;
                    }


                    // These Close calls and those in finally may hit the same objects twice;
                    // closing an already closed stream or response has no further effect.
                    localFileStream.Close();
                    ftpStream.Close();
                    ftpResponse.Close();

                    EndFTP();
                }

                catch
                {

                    throw;
                }
                finally
                {
                    // Runs on success and on failure; the null check covers failures that happen
                    // before the local file is opened.
                    if (localFileStream != null)
                        localFileStream.Close();
                    if (ftpStream != null)
                        ftpStream.Close();
                    if (ftpResponse != null)
                        ftpResponse.Close();
                }
                return;
            }
            else
            {
                throw new Exception("Nicht implementiert!");
            }

        }

        /// <summary>
        /// Method to Upload file to FTP Server
        /// </summary>
        /// <param name="remoteFile">filename in to upload FTP Server</param>
        /// <param name="localFile">upload file path and filename</param>
        public void Upload(string remoteFile, string localFile)
        {
            if (this.typ == FTPClientTyp.FTP)
            {
                FileStream localFileStream = null;
                try
                {
                    BeginFTP(this.host + "/" + remoteFile);
                    ftpRequest.Method = WebRequestMethods.Ftp.UploadFile;

                    // GetRequestStream opens the data connection for the upload; everything
                    // written to it becomes the remote file's content.
                    ftpStream = ftpRequest.GetRequestStream();
                    // FileMode.Open requires the local file to exist, and it is opened only after
                    // the request stream, so a missing file throws with the upload already
                    // started.
                    localFileStream = new FileStream(localFile, FileMode.Open);

                    byte[] byteBuffer = new byte[bufferSize];
                    // The loop ends when Read returns 0 at the end of the local file, so an empty
                    // file uploads zero bytes.
                    int bytesSent = localFileStream.Read(byteBuffer, 0, bufferSize);
                    try
                    {
                        while (bytesSent != 0)
                        {
                            ftpStream.Write(byteBuffer, 0, bytesSent);
                            bytesSent = localFileStream.Read(byteBuffer, 0, bufferSize);
                        }
                    }
                    catch
                    {
                        throw;
                    }


                    localFileStream.Close();
                    // Closing the request stream finishes the transfer; the method does not fetch
                    // the server's response afterwards.
                    ftpStream.Close();

                    EndFTP();
                }
                catch
                {

                    throw;
                }
                finally
                {
                    if (localFileStream != null)
                        localFileStream.Close();
                    if (ftpStream != null)
                        ftpStream.Close();
                }
                return;
            }
            else
            {
                throw new Exception("Nicht implementiert!");
            }

        }

        /// <summary>
        /// Delete a file from FTP Server
        /// </summary>
        /// <param name="deleteFile">File name to delete from FTP Server</param>
        public void Delete(string deleteFile)
        {
            if (this.typ == FTPClientTyp.FTP)
            {


                try
                {
                    // The file path is resolved relative to the host the same way as in Download.
                    BeginFTP(this.host + "/" + deleteFile);
                    ftpRequest.Method = WebRequestMethods.Ftp.DeleteFile;

                    // The delete command is sent by GetResponse, and an error reply from the
                    // server surfaces as a WebException.
                    ftpResponse = (FtpWebResponse)ftpRequest.GetResponse();
                    ftpResponse.Close();

                    EndFTP();
                }
                catch
                {

                    throw;
                }
                return;
            }
            else
            {
                throw new Exception("Nicht implementiert!");
            }
        }
        /// <summary>
        /// Method to rename file in FTP Server
        /// </summary>
        /// <param name="currentFileNameAndPath">current file path and name to pass a connection string method</param>
        /// <param name="newFileName">New file name to rename file in FTP Server</param>
        public void Rename(string currentFileNameAndPath, string newFileName)
        {
            if (this.typ == FTPClientTyp.FTP)
            {
                try
                {
                    // The URL names the existing file; the new name goes separately into RenameTo.
                    BeginFTP(this.host + "/" + currentFileNameAndPath);
                    ftpRequest.Method = WebRequestMethods.Ftp.Rename;
                    // The rename target is passed as given, without the host prefix that the
                    // current path receives.
                    ftpRequest.RenameTo = newFileName;

                    ftpResponse = (FtpWebResponse)ftpRequest.GetResponse();
                    ftpResponse.Close();


                    EndFTP();
                }
                catch
                {

                    throw;
                }
            }
            else
            {
                throw new Exception("Nicht implementiert!");
            }
        }
        /// <summary>
        /// Method to create Directory in FTP Server
        /// </summary>
        /// <param name="newDirectory">FTP Server file location to create new directory</param>
        public void CreateDirectory(string newDirectory)
        {
            if (this.typ == FTPClientTyp.FTP)
            {
                try
                {
                    BeginFTP(this.host + "/" + newDirectory);
                    // The directory is created when GetResponse runs; an error reply, for example
                    // because the directory already exists, throws from that call.
                    ftpRequest.Method = WebRequestMethods.Ftp.MakeDirectory;

                    ftpResponse = (FtpWebResponse)ftpRequest.GetResponse();
                    ftpResponse.Close();

                    EndFTP();
                }
                catch
                {

                    throw;
                }
            }
            else
            {
                throw new Exception("Nicht implementiert!");
            }

        }

        /// <summary>
        /// Method to get Date time stamp file in FTP Server
        /// </summary>
        /// <param name="fileName">File Name to get date and time stamp</param>
        /// <returns>Returns date and time</returns>
        public string GetFileCreatedDateTime(string fileName)
        {
            if (this.typ == FTPClientTyp.FTP)
            {
                try
                {
                    BeginFTP(this.host + "/" + fileName);
                    // Requests the file's modification timestamp; the result comes from the
                    // response properties and not from the body.
                    ftpRequest.Method = WebRequestMethods.Ftp.GetDateTimestamp;

                    ftpResponse = (FtpWebResponse)ftpRequest.GetResponse();
                    ftpStream = ftpResponse.GetResponseStream();

                    StreamReader sr = new StreamReader(ftpStream);
                    string datetime = null;
                    try
                    {
                        // LastModified is turned into text with the current culture's date format,
                        // so the string looks different on machines with other culture settings.
                        datetime = ftpResponse.LastModified.ToString();
                    }
                    catch
                    {

                        throw;
                    }


                    sr.Close();
                    ftpStream.Close();
                    ftpResponse.Close();
                    EndFTP();
                    return datetime;
                }
                catch
                {

                    throw;
                }
            }
            else
            {
                throw new Exception("Nicht implementiert!");
            }
        }

        /// <summary>
        /// Method to get file size of file in FTP Server
        /// </summary>
        /// <param name="fileName">file name</param>
        /// <returns>Returns File Size</returns>
        public string GetFileSize(string fileName)
        {
            if (this.typ == FTPClientTyp.FTP)
            {


                try
                {
                    BeginFTP(this.host + "/" + fileName);
                    // Requests the file's size from the server.
                    ftpRequest.Method = WebRequestMethods.Ftp.GetFileSize;

                    ftpResponse = (FtpWebResponse)ftpRequest.GetResponse();
                    ftpStream = ftpResponse.GetResponseStream();


                    StreamReader sr = new StreamReader(ftpStream);
                    // Starts with the length reported in the response; if the body has text, the
                    // loop replaces it with that text, so ContentLength 1024 and an empty body
                    // return "1024".
                    string fileInfo = ftpResponse.ContentLength.ToString();
                    try
                    {
                        // ReadToEnd takes all remaining text, so the loop body runs at most once.
                        while (sr.Peek() != -1)
                        {
                            fileInfo = sr.ReadToEnd();
                        }
                    }
                    catch
                    {
                        throw;
                    }


                    sr.Close();
                    ftpStream.Close();
                    ftpResponse.Close();
                    EndFTP();
                    return fileInfo;
                }
                catch (Exception ex)
                {

                    throw ex;
                }
            }
            else
            {
                throw new Exception("Nicht implementiert!");
            }
        }
        /// <summary>
        /// Method to list Directory contents from FTP Server. 
        /// Lists all the files and subdirectories in a directory.
        /// </summary>
        /// <param name="directory">file location server path</param>
        /// <returns>Returns List of file names and subdirectory as a string array</returns>
        public string[] DirectoryListSimple(string directory)
        {
            if (this.typ == FTPClientTyp.FTP)
            {
                try
                {
                    BeginFTP(this.host + "/" + directory);
                    // The name-only listing returns one entry per line.
                    ftpRequest.Method = WebRequestMethods.Ftp.ListDirectory;

                    ftpResponse = (FtpWebResponse)ftpRequest.GetResponse();
                    ftpStream = ftpResponse.GetResponseStream();


                    StreamReader sr = new StreamReader(ftpStream);
                    System.Collections.Generic.List<string> directories = new System.Collections.Generic.List<string>();
                    try
                    {
                        while (sr.Peek() != -1)
                        {
                            // Lines are read until Peek returns -1 at the end of the stream, so an
                            // empty directory yields an empty array.
                            directories.Add(sr.ReadLine());
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only the message is kept; the outer catch wraps it again, so callers see
                        // "FTP.DirectoryListSimple Fehler: ftpReader.Peek() Fehler: …".
                        throw new Exception("ftpReader.Peek() Fehler: " + ex.Message);
                    }



                    sr.Close();
                    ftpStream.Close();
                    ftpResponse.Close();
                    EndFTP();

                    return directories.ToArray();
                }
                catch (Exception ex)
                {
                    throw new Exception("FTP.DirectoryListSimple Fehler: " + ex.Message);
                }
            }
            else
            {
                throw new Exception("Nicht implementiert!");
            }
        }

        /// <summary>
        /// Method to list Directory contents from FTP Server. 
        /// Lists all the files and subdirectories in a directory.
        /// </summary>
        /// <param name="directory">file location server path</param>
        /// <returns>Returns List of file names and subdirectory as a string array</returns>
        public string[] DirectoryListDetailed(string directory)
        {
            if (this.typ == FTPClientTyp.FTP)
            {
                try
                {
                    BeginFTP(this.host + "/" + directory);
                    // The detailed listing returns one line per entry in the server's own format,
                    // with attributes, size, date and name.
                    ftpRequest.Method = WebRequestMethods.Ftp.ListDirectoryDetails;

                    ftpResponse = (FtpWebResponse)ftpRequest.GetResponse();
                    ftpStream = ftpResponse.GetResponseStream();

                    StreamReader sr = new StreamReader(ftpStream);
                    string directories = string.Empty;
                    try
                    {
                        while (sr.Peek() != -1)
                        {
                            // A '|' follows every line, so the text always ends with one, and each
                            // line that itself contains '|' is split into several elements later.
                            directories = directories + sr.ReadLine() + "|";
                        }
                    }
                    catch
                    {

                        throw;
                    }

                    sr.Close();
                    ftpStream.Close();
                    ftpResponse.Close();
                    EndFTP();
                    try
                    {
                        // Because of the trailing '|', the lines "a" and "b" give "a|b|" and the
                        // array {"a", "b", ""}; an empty listing gives {""}.
                        string[] directoryList = directories.Split("|".ToCharArray());
                        return directoryList;
                    }
                    catch
                    {
                        throw;
                    }
                }
                catch
                {

                    throw;
                }
            }
            else
            {
                throw new Exception("Nicht implementiert!");
            }

        }
        #endregion
    }

    /// <summary>
    /// Holds the protocol type codes accepted by the constructor; FTP, value 1, is the only code
    /// defined.
    /// </summary>
    public static class FTPClientTyp
    {
        public const int FTP = 1;
    }
}
