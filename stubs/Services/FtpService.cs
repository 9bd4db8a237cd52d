// Stand-in for the FTP server where the banks and the mobile payment channel leave their
// statement files (BankFileFtpConfig.xml, BankFileConfig and CMPayFileConfig): a small FTP server
// on 127.0.0.1 with one user, passive transfers, Windows-style (IIS) directory listings, file
// times (MDTM), downloads and uploads. It keeps the files it holds by path, and records each file
// command with its reply among the outside systems' requests. The files it holds at the start come
// from the data file's "outside" section "ftp" (files: path and rows, an .xlsx path as a workbook,
// any other as CSV).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using Newtonsoft.Json.Linq;

namespace ServiceStandIns
{
    public class FtpService : IDisposable
    {
        /// <summary>A file the server holds.</summary>
        public class FtpFile
        {
            public byte[] Data;
            public DateTime Modified;
        }

        readonly TcpListener listener;
        readonly ServiceHost log;

        public int Port { get; private set; }
        public string UserName { get; private set; }
        public string Password { get; private set; }

        /// <summary>The files by path ("bank/B20240531.xlsx"); lock it while requests may arrive.</summary>
        public Dictionary<string, FtpFile> Files { get; } = new Dictionary<string, FtpFile>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Listens on 127.0.0.1:port for the one user; file commands are recorded in log's requests when it is given.</summary>
        public FtpService(int port, string userName, string password, ServiceHost log = null)
        {
            UserName = userName;
            Password = password;
            this.log = log;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Holds the files of the data file's part for it (null: none): "files", each a path and its rows of cells,
        /// written as the one sheet of a workbook for a path ending .xlsx, else as CSV lines (cells joined by ",",
        /// each line ended by CRLF) in UTF-8; a path or cell may name a day relative to the run ("{today-1:yyyyMMdd}").
        /// </summary>
        public FtpService Load(JToken data)
        {
            lock (Files)
            {
                Files.Clear();
                foreach (JObject file in (data?["files"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    string path = OutsideRecords.Text(file["path"]);
                    List<string[]> rows = (file["rows"] as JArray ?? new JArray()).Select(r => r.Select(OutsideRecords.Text).ToArray()).ToList();
                    Put(path, path.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase) ? Xlsx.Sheet(rows) : Encoding.UTF8.GetBytes(string.Concat(rows.Select(r => string.Join(",", r) + "\r\n"))), DateTime.Now);
                }
            }
            return this;
        }

        /// <summary>The server of BankFileFtpConfig.xml's BankFileConfig: its port, user and password.</summary>
        public static FtpService FromConfig(string configFile, ServiceHost log = null)
        {
            var doc = new XmlDocument();
            doc.Load(configFile);
            XmlNode node = doc.SelectSingleNode("//BankFileConfig");
            return new FtpService(int.Parse(node.SelectSingleNode("Port").InnerText), node.SelectSingleNode("FtpUserName").InnerText, node.SelectSingleNode("FtpPassWord").InnerText, log);
        }

        public void Put(string path, byte[] data, DateTime modified)
        {
            lock (Files) Files[Normalize("/", path)] = new FtpFile { Data = data, Modified = modified };
        }

        void Accept()
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (SocketException) { return; }
                catch (ObjectDisposedException) { return; }
                catch (InvalidOperationException) { return; }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                var reader = new StreamReader(stream, Encoding.UTF8);
                var writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true };
                string user = null, cwd = "/";
                bool loggedIn = false;
                TcpListener passive = null;
                writer.WriteLine("220 statement file server ready");
                try
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        int space = line.IndexOf(' ');
                        string cmd = (space < 0 ? line : line.Substring(0, space)).ToUpperInvariant();
                        string arg = space < 0 ? "" : line.Substring(space + 1);
                        if (cmd == "QUIT") { writer.WriteLine("221 bye"); return; }
                        if (cmd == "USER") { user = arg; writer.WriteLine("331 password required"); continue; }
                        if (cmd == "PASS")
                        {
                            loggedIn = user == UserName && arg == Password;
                            string reply = loggedIn ? "230 logged in" : "530 login incorrect";
                            if (!loggedIn) Record("PASS", user ?? "", reply);
                            writer.WriteLine(reply);
                            continue;
                        }
                        if (!loggedIn) { writer.WriteLine("530 not logged in"); continue; }
                        switch (cmd)
                        {
                            case "SYST": writer.WriteLine("215 Windows_NT"); break;
                            // TYPE, MODE, STRU and OPTS are all answered 200 and otherwise
                            // ignored, so every transfer goes byte for byte, whereas under RFC 959
                            // a server in TYPE A would convert line endings to CRLF on the way.
                            case "NOOP": case "TYPE": case "MODE": case "STRU": case "OPTS": writer.WriteLine("200 ok"); break;
                            case "PWD": case "XPWD": writer.WriteLine("257 \"" + cwd + "\" is the current directory"); break;
                            case "CWD":
                                {
                                    string dir = Normalize(cwd, arg);
                                    if (IsDirectory(dir)) { cwd = "/" + dir; writer.WriteLine("250 directory changed"); }
                                    else writer.WriteLine("550 no such directory");
                                    break;
                                }
                            case "CDUP": cwd = "/" + Parent(cwd.Trim('/')); writer.WriteLine("250 directory changed"); break;
                            case "PASV":
                            case "EPSV":
                                {
                                    if (passive != null) passive.Stop();
                                    passive = new TcpListener(IPAddress.Loopback, 0);
                                    passive.Start();
                                    int p = ((IPEndPoint)passive.LocalEndpoint).Port;
                                    writer.WriteLine(cmd == "PASV" ? "227 Entering Passive Mode (127,0,0,1," + (p / 256) + "," + (p % 256) + ")" : "229 Entering Extended Passive Mode (|||" + p + "|)");
                                    break;
                                }
                            case "LIST":
                            case "NLST":
                                {
                                    string dir = Normalize(cwd, arg.StartsWith("-") ? "" : arg);
                                    if (!IsDirectory(dir)) { Reply(writer, cmd, dir, "550 no such directory"); break; }
                                    Send(writer, passive, cmd, dir, Encoding.UTF8.GetBytes(Listing(dir, cmd == "LIST")));
                                    passive = null;
                                    break;
                                }
                            case "RETR":
                                {
                                    FtpFile file = Find(Normalize(cwd, arg));
                                    if (file == null) { Reply(writer, cmd, Normalize(cwd, arg), "550 file not found"); break; }
                                    Send(writer, passive, cmd, Normalize(cwd, arg), file.Data);
                                    passive = null;
                                    break;
                                }
                            case "STOR":
                                {
                                    if (passive == null) { writer.WriteLine("425 use PASV first"); break; }
                                    writer.WriteLine("150 opening data connection");
                                    var ms = new MemoryStream();
                                    using (TcpClient data = passive.AcceptTcpClient()) data.GetStream().CopyTo(ms);
                                    passive.Stop();
                                    passive = null;
                                    Put(Normalize(cwd, arg), ms.ToArray(), DateTime.Now);
                                    Reply(writer, cmd, Normalize(cwd, arg), "226 transfer complete");
                                    break;
                                }
                            case "MDTM":
                                {
                                    FtpFile file = Find(Normalize(cwd, arg));
                                    Reply(writer, cmd, Normalize(cwd, arg), file == null ? "550 file not found" : "213 " + file.Modified.ToUniversalTime().ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture));
                                    break;
                                }
                            case "SIZE":
                                {
                                    FtpFile file = Find(Normalize(cwd, arg));
                                    writer.WriteLine(file == null ? "550 file not found" : "213 " + file.Data.Length);
                                    break;
                                }
                            // PORT and EPRT end here as 502, so only passive transfers work,
                            // unlike an RFC 959 server, which also opens active data connections;
                            // MKD, DELE, RNFR, APPE and REST are not served either.
                            default: writer.WriteLine("502 command not implemented"); break;
                        }
                    }
                }
                catch (IOException) { }
                catch (SocketException) { }
                finally { if (passive != null) passive.Stop(); }
            }
        }

        void Send(StreamWriter writer, TcpListener passive, string cmd, string path, byte[] data)
        {
            if (passive == null) { Reply(writer, cmd, path, "425 use PASV first"); return; }
            writer.WriteLine("150 opening data connection");
            using (TcpClient client = passive.AcceptTcpClient())
            using (NetworkStream s = client.GetStream())
                s.Write(data, 0, data.Length);
            passive.Stop();
            Reply(writer, cmd, path, "226 transfer complete, " + data.Length + " bytes");
        }

        void Reply(StreamWriter writer, string cmd, string path, string reply)
        {
            Record(cmd, path, reply);
            writer.WriteLine(reply);
        }

        void Record(string cmd, string path, string reply)
        {
            if (log == null) return;
            lock (log.Requests) log.Requests.Add(new ServiceRequest { System = "ftp", HttpMethod = cmd, Path = cmd + " /" + path, Body = "", Status = int.Parse(reply.Substring(0, 3)), ReplyContentType = "text/plain", Reply = reply });
        }

        FtpFile Find(string path)
        {
            lock (Files) return Files.TryGetValue(path, out FtpFile f) ? f : null;
        }

        bool IsDirectory(string dir)
        {
            // A directory exists here only while some file lies beneath it, so an empty directory
            // can never be entered or listed, unlike on a real server's file system.
            lock (Files) return dir == "" || Files.Keys.Any(k => k.StartsWith(dir + "/", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The directory's entries: for LIST as an IIS server lists them ("MM-dd-yy  hh:mmtt", then
        /// "&lt;DIR&gt;" or the size right-aligned, the name from column 39), for NLST the names.
        /// </summary>
        string Listing(string dir, bool details)
        {
            var sb = new StringBuilder();
            string prefix = dir == "" ? "" : dir + "/";
            List<KeyValuePair<string, FtpFile>> under;
            lock (Files) under = Files.Where(f => f.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).OrderBy(f => f.Key).ToList();
            foreach (string sub in under.Select(f => f.Key.Substring(prefix.Length)).Where(n => n.Contains("/")).Select(n => n.Substring(0, n.IndexOf('/'))).Distinct())
            {
                // A directory has no time of its own here, so its LIST line shows the newest time
                // of the files beneath it, where a real IIS listing shows the directory's own
                // time.
                DateTime newest = under.Where(f => f.Key.StartsWith(prefix + sub + "/")).Max(f => f.Value.Modified);
                sb.Append(details ? Stamp(newest) + "       <DIR>          " + sub : sub).Append("\r\n");
            }
            foreach (var f in under.Where(f => !f.Key.Substring(prefix.Length).Contains("/")))
            {
                string name = f.Key.Substring(prefix.Length);
                sb.Append(details ? Stamp(f.Value.Modified) + f.Value.Data.Length.ToString().PadLeft(21) + " " + name : name).Append("\r\n");
            }
            return sb.ToString();
        }

        static string Stamp(DateTime t)
        {
            return t.ToString("MM-dd-yy  hh:mmtt", CultureInfo.InvariantCulture);
        }

        /// <summary>The path without leading or trailing '/', relative paths taken from the directory.</summary>
        static string Normalize(string cwd, string path)
        {
            path = (path ?? "").Replace('\\', '/');
            var parts = new List<string>();
            foreach (string p in ((path.StartsWith("/") ? "" : cwd) + "/" + path).Split('/'))
            {
                if (p == "" || p == ".") continue;
                if (p == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); }
                else parts.Add(p);
            }
            return string.Join("/", parts);
        }

        static string Parent(string dir)
        {
            int i = dir.LastIndexOf('/');
            return i < 0 ? "" : dir.Substring(0, i);
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
