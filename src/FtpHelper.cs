using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;


namespace Jallevex.ExtendPort.Data
{
    public class FtpHelper
    {
        /// <summary>
        /// Node name handed to BaseFunc.LoadFtpConfig; compared with _configNodeLoaded to decide
        /// whether the shared settings must be reloaded.
        /// </summary>
        private string _configNode;
        /// <summary>
        /// Static and shared by all instances: GetConfig loads it with the calling instance's
        /// node name, and reloads it when an instance with a different node calls GetConfig.
        /// </summary>
        public static FtpCallRecordConfig _config;
        /// <summary>
        /// Node whose settings currently sit in _config; static so it stays paired with _config
        /// across instances.
        /// </summary>
        private static string _configNodeLoaded;
        public FtpHelper(string strNode)
        {
            _configNode = strNode;
        }
       
        /// <summary>
        /// 加载配置信息
        /// </summary>
        protected virtual void GetConfig()
        {
            if (_config == null || _configNodeLoaded != _configNode)
            {
                // Loaded again whenever the node differs from the last one loaded; if the loader returns null, the next call tries again.
                _config = BaseFunc.LoadFtpConfig(_configNode);
                _configNodeLoaded = _configNode;
            }
        }


        /// <summary>
        /// Ftp下载
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public byte[] GetFileData(string fileName)
        {
            // Uses the configured Dir as the remote folder; the two-argument overload calls
            // GetConfig again, which does nothing when the node is unchanged.
            GetConfig();
            return GetFileData(fileName, _config.Dir);
        }

        #region

        /// <summary>
        /// Ftp下载
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="dir"></param>
        /// <returns></returns>
        public byte[] GetFileData(string fileName, string dir)
        {
            GetConfig();
            try
            {
                // Passive mode, binary transfer and KeepAlive false, so the control connection is
                // closed after this single download.
                FtpWebRequest reqFTP = (FtpWebRequest)WebRequest.Create(new Uri(GetFileFullPath(dir, fileName)));
                reqFTP.Method = WebRequestMethods.Ftp.DownloadFile;
                reqFTP.UseBinary = true;
                reqFTP.Credentials = new NetworkCredential(_config.FtpUserName, _config.FtpPassWord);
                reqFTP.UsePassive = true;
                reqFTP.KeepAlive = false;

                using (FtpWebResponse response = (FtpWebResponse)reqFTP.GetResponse())
                using (Stream responseStream = response.GetResponseStream())
                {
                int bufferSize = 2048;
                int readCount;
                byte[] buffer = new byte[bufferSize];
                // Reads up to 2048 bytes at a time until Read returns 0 at end of stream; a
                // 5000-byte file could arrive as 2048, 2048 and 904 bytes, then 0.
                readCount = responseStream.Read(buffer, 0, bufferSize);

                MemoryStream ms = new MemoryStream();
                while (readCount > 0)
                {
                    ms.Write(buffer, 0, readCount);
                    readCount = responseStream.Read(buffer, 0, bufferSize);
                }
                // Rewinds the memory stream and copies all its bytes into an exact-size array;
                // Convert.ToInt32 throws OverflowException above int.MaxValue bytes, which the
                // catch below rewraps.
                ms.Position = 0;
                byte[] bytes = new byte[ms.Length];
                ms.Read(bytes, 0, Convert.ToInt32(ms.Length));
                ms.Close();
                responseStream.Close();
                response.Close();
                return bytes;
                }
                
            }
            catch (Exception ex)
            {
                // Any failure (connection, login, missing file) becomes a plain Exception carrying
                // only the original message; the original exception is not attached as
                // InnerException.
                throw new Exception("(Jallevex.ExtendPort.Data)获取对账文件失败：" + ex.Message);
            }
        }

        #endregion

        /// <summary>
        /// 获取文件完整路径
        /// </summary>
        /// <param name="dir"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public string GetFileFullPath(string dir, string fileName)
        {
            string Url = "ftp://" + _config.FtpServerIP + ":" + _config.Port + "/";
            if (dir != null && dir != "")
            {
                Url = Url + dir + "/";
            }
            // An empty fileName yields the directory URL ending in "/", which GetFile uses for
            // listings; a null fileName passes this test and then makes Regex.Match throw
            // ArgumentNullException.
            if (fileName != "")
            {
                //排除http路径
                string regformat = @"((([A-Za-z]{3,9}:(?:\/\/)?)(?:[-;:&=\+\$,\w]+@)?[A-Za-z0-9.-]+(:[0-9]+)?|(?:ww‌​w.|[-;:&=\+\$,\w]+@)[A-Za-z0-9.-]+)((?:\/[\+~%\/.\w-_]*)?\??(?:[-\+=&;%@.\w_]*)#?‌​(?:[\w]*))?)";
                // Match returns only the first match; Value is "" when nothing matches.
                string httpformat = System.Text.RegularExpressions.Regex.Match(fileName, regformat).Value;
                if (httpformat != "")
                {
                    // Replace removes every occurrence of the matched text, not only the first
                    // one.
                    fileName = fileName.Replace(httpformat, "");
                }
                // Strips just one leading separator, so "//a.txt" becomes "/a.txt"; if removing
                // the match left an empty string, Substring(0, 1) throws
                // ArgumentOutOfRangeException.
                if (fileName.Substring(0, 1) == "/" ||
                    fileName.Substring(0, 1) == "\\")
                {
                    fileName = fileName.Substring(1);
                }
                Url = Url + fileName;
            }

            return Url;
        }

        /// <summary>
        /// Ftp下载
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="dir"></param>
        /// <param name="fileName"></param>
        /// <param name="errorinfo"></param>
        /// <returns></returns>
        public bool Download(string filePath, string dir, string fileName, out string errorinfo)
        {
            // An empty dir falls back to the configured Dir; a null dir is passed on as is, and
            // GetFileFullPath then leaves the folder out of the URL.
            GetConfig();
            if (dir == "")
            {
                dir = _config.Dir;
            }
            try
            {
                // The local name is the last segment of fileName, joined to filePath with a
                // backslash, e.g. "C:\\in" and "bill/a.txt" give "C:\\in\\a.txt".
                string newFileName = Path.GetFileName(fileName);
                string outputFile = filePath + "\\" + newFileName;
                // The old local copy is deleted before the request is sent, so if the request
                // fails there is no local file afterwards, and a failure during the transfer
                // leaves only the part already written.
                if (File.Exists(outputFile))
                {
                    File.Delete(outputFile);
                }
                FtpWebRequest reqFTP = (FtpWebRequest)WebRequest.Create(new Uri(GetFileFullPath(dir, fileName)));
                reqFTP.Method = WebRequestMethods.Ftp.DownloadFile;
                reqFTP.UseBinary = true;
                reqFTP.Credentials = new NetworkCredential(_config.FtpUserName, _config.FtpPassWord);
                reqFTP.UsePassive = true;
                reqFTP.KeepAlive = false;
                using (FtpWebResponse response = (FtpWebResponse)reqFTP.GetResponse())
                using (Stream ftpStream = response.GetResponseStream())
                {
                long cl = response.ContentLength;
                int bufferSize = 2048;
                int readCount;
                byte[] buffer = new byte[bufferSize];
                readCount = ftpStream.Read(buffer, 0, bufferSize);
                using (FileStream outputStream = new FileStream(outputFile, FileMode.Create))
                {
                while (readCount > 0)
                {
                    outputStream.Write(buffer, 0, readCount);
                    readCount = ftpStream.Read(buffer, 0, bufferSize);
                }
                ftpStream.Close();
                outputStream.Close();
                response.Close();
                }
                }
                // Every exception inside the try, including the delete and path handling, ends in
                // false with the message in errorinfo instead of propagating.
                errorinfo = "";
                return true;
            }
            catch (Exception ex)
            {
                errorinfo = string.Format("因{0},无法下载",ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 展示ftp上所有文件
        /// </summary>
        /// <returns>包含文件详细信息的数组</returns>
        private string[] GetAllList(string url)
        {
            // Lists names only (NLST), one per line, from the URL exactly as given; it is not
            // passed through GetFileFullPath.
            GetConfig();
            var result = new List<string>();
            FtpWebRequest ftp = (FtpWebRequest)FtpWebRequest.Create(new Uri(url));
            ftp.Credentials = new NetworkCredential(_config.FtpUserName, _config.FtpPassWord);
            ftp.Method = WebRequestMethods.Ftp.ListDirectory;
            ftp.UseBinary = true;
            ftp.UsePassive = true;

            try
            {
                using (FtpWebResponse response = (FtpWebResponse)ftp.GetResponse())
                {
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        string line = reader.ReadLine();
                        while (line != null)
                        {
                            result.Add(line);
                            line = reader.ReadLine();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Rethrowing with throw ex resets the stack trace to this method.
                throw ex;
            }

            return result.ToArray();
        }


        /// <summary>
        /// 获取下x目录范围的文件列表
        /// </summary>
        /// <returns></returns>
        public List<string> GetFile()
        {
            GetConfig();
            List<string> lstFiles = new List<string>();

            try
            {
                
                // The empty fileName makes GetFileFullPath return the configured folder URL with a
                // trailing slash; ListDirectoryDetails returns full listing lines, not bare names.
                FtpWebRequest ftp = (FtpWebRequest)FtpWebRequest.Create(new Uri(GetFileFullPath(_config.Dir, "")));
                ftp.Credentials = new NetworkCredential(_config.FtpUserName, _config.FtpPassWord);
                ftp.Method = WebRequestMethods.Ftp.ListDirectoryDetails;
                using (WebResponse wr = ftp.GetResponse())
                using (StreamReader sr = new StreamReader(wr.GetResponseStream()))
                {
                string line = sr.ReadLine();
                while (line != null)
                {
                    // Depends on a fixed-width listing: folder lines carry "<DIR>" and are
                    // skipped, and for files the name is taken from column 39 onward; a line
                    // shorter than 39 characters throws ArgumentOutOfRangeException, which
                    // surfaces wrapped below.
                    if (!line.Contains("<DIR>"))
                    {
                        string fName =line.Substring(39).Trim();
                        lstFiles.Add(fName);
                    }
                    line = sr.ReadLine();
                }

                sr.Close();
                wr.Close();

                return lstFiles;
                }
            }
            catch (Exception ex)
            {
                throw new Exception("获取文件出错：" + ex.Message);
            }
        }


        /// <summary>
        /// 获取文件信息
        /// </summary>
        /// <returns></returns>
        public DateTime GetFileModifyDateTime(string fileName)
        {
            GetConfig();
            try
            {
                // Always looks in the configured Dir; the returned DateTime comes from the
                // server's MDTM reply through LastModified.
                FtpWebRequest request = (FtpWebRequest)WebRequest.Create(new Uri(GetFileFullPath(_config.Dir, fileName)));
                request.UseBinary = true;
                request.Credentials = new NetworkCredential(_config.FtpUserName, _config.FtpPassWord);
                request.Method = WebRequestMethods.Ftp.GetDateTimestamp;
                FtpWebResponse rs = (FtpWebResponse)request.GetResponse();
                DateTime dx = rs.LastModified;
                rs.Close();
                return dx;
            }
            catch (Exception ex)
            {
                // The original exception is reduced to its message, as in the other download
                // methods.
                throw new Exception("获取文件日期出错：" + ex.Message);
            }
        }

    }
}
