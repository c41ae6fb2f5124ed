/*
 * Wraps SSH.NET's SftpClient around a stored host, port, login, password and base remote path, and
 * offers listing, download and upload. Listing and downloads log errors and return quietly, so the
 * caller gets an empty list or finds nothing written. Upload logs and rethrows instead. Downloads
 * write to a ".part" file, rename it when done, and skip any file already present locally.
 */
using Renci.SshNet;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GartaLor.Model
{
    /// <summary>
    /// Opens a fresh SSH.NET connection for every call, so nothing is kept open between
    /// operations.
    /// </summary>
    public class SFTPClient
    {
        private string _url;
        private int _port;
        private string _login;
        private string _pass;
        /// <summary>
        /// This base remote folder is put in front of the directory in listing and upload;
        /// downloads take their own absolute directory instead.
        /// </summary>
        private string _path;

        public SFTPClient(string url, int port, string login, string pass, string path = null)
        {
            this._url = url;
            this._port = port;
            this._login = login;
            this._pass = pass;
            // With no path given, the base becomes "/" plus the login, so login "shop1" gives
            // "/shop1".
            this._path = path == null? '/' + this._login : path;
        }

        public List<string> GetDirectoryFiles(string directory, string path = null, bool isCanCreateDirectory = true)
        {
            // The parts are joined with no separator added, so base "/shop1" and directory "/in"
            // give "/shop1/in"; the directory therefore has to start with "/".
            string dDirectory = (path == null ? this._path : path) + directory;
            List<string> files = new List<string>();
            try
            {
                Logger.Log.Info($"GetDirectoryFiles - {dDirectory}");
                using (var client = new SftpClient(this._url, this._port, this._login, this._pass))
                {
                    client.Connect();
                    try
                    {
                        // Only non-directory entries are kept, and they are returned as bare
                        // names, not full remote paths.
                        files = client.ListDirectory(dDirectory).Where(f => !f.IsDirectory).Select(x => x.Name).ToList();
                    }
                    catch (Exception er)
                    {
                        // A missing folder is detected by matching the exception message text.
                        // When creation is allowed, the folder is made and the result stays empty.
                        if (er.Message == "No such file" && isCanCreateDirectory) 
                        {
                            client.CreateDirectory(dDirectory);
                        } 
                        else 
                        {
                            // The rethrown error reaches the outer catch, which logs it, and the
                            // caller still receives an empty list.
                            throw er;
                        }
                    }
                    client.Disconnect();
                }
            }
            catch (Exception er)
            {
                Logger.Log.Error($"{er}");
            }
            return files;
        }

        /// <summary>
        /// remoteVendorDirectory is used as given, without the base path, and fileName has to match
        /// a remote entry name exactly.
        /// </summary>
        public void DownloadFile(string fileName, string destinationFullName, string remoteVendorDirectory = "/")
        {
            try
            {
                using (var client = new SftpClient(this._url, this._port, this._login, this._pass))
                {
                    client.Connect();
                    // If no entry matches, First throws before any local file is created, and the
                    // catch below logs it.
                    var file = client.ListDirectory(remoteVendorDirectory).First(f => f.Name == fileName);
                    // An existing local file is never overwritten. The download goes to a ".part"
                    // file that takes the final name only when complete.
                    if (!File.Exists(destinationFullName))
                    {
                        using (FileStream fs = File.Create(destinationFullName + ".part"))
                        {
                            client.DownloadFile(file.FullName, fs);
                        }
                        File.Move(destinationFullName + ".part", destinationFullName);
                    }
                    client.Disconnect();
                }
            }
            catch (Exception er)
            {
                Logger.Log.Error($"{er}");
            }
        }

        /// <summary>
        /// Failure on one file stops the rest, since the single try wraps the whole loop; the
        /// error is logged.
        /// </summary>
        public void DownloadFiles(List<string> filesNames, string destinationPath, string remoteVendorDirectory = "/")
        {
            try
            {
                using (var client = new SftpClient(this._url, this._port, this._login, this._pass))
                {
                    client.Connect();
                    // Filtering runs over the remote entries, so requested names with no remote
                    // match are skipped, and a name listed twice is still downloaded only once.
                    var files = client.ListDirectory(remoteVendorDirectory).Where(f => filesNames.Any(fn => fn == f.Name));
                    foreach (var file in files)
                    {
                        // The destination is joined by concatenation, so destinationPath needs a
                        // trailing separator: "C:\in\" plus "a.txt" gives "C:\in\a.txt".
                        var destinationFullName = destinationPath + file.Name;
                        if (!File.Exists(destinationFullName))
                        {
                            using (FileStream fs = File.Create(destinationFullName + ".part"))
                            {
                                client.DownloadFile(file.FullName, fs);
                            }
                            File.Move(destinationFullName + ".part", destinationFullName);
                        }
                    }
                    client.Disconnect();
                }
            }
            catch (Exception er)
            {
                Logger.Log.Error($"{er}");
            }
        }

        public void UploadFile(string uploadfile, string remoteDirectory, string path = null)
        {
            try
            {
                // Uploads go under "<root>/logs/<remoteDirectory>"; ChangeDirectory throws if that
                // folder does not exist, and the error is logged and rethrown to the caller.
                string remotePath = (path == null ? this._path : path) + "/logs/" + remoteDirectory;
                using (var client = new SftpClient(this._url, this._port, this._login, this._pass))
                {
                    client.Connect();
                    client.ChangeDirectory(remotePath);
                    // FileMode.Open throws if the local file is missing; that error is logged and
                    // passed on to the caller.
                    using (var fileStream = new FileStream(uploadfile, FileMode.Open))
                    {
                        // This sets a 4 KiB transfer buffer for the upload.
                        client.BufferSize = 4 * 1024;
                        // The remote file keeps the local file's name and is written in the
                        // directory selected above.
                        client.UploadFile(fileStream, Path.GetFileName(uploadfile));
                    }
                }
            }
            catch (Exception er)
            {
                Logger.Log.Error($"{er}");
                throw;
            }
        }
    }
}
