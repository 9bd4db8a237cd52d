/*
 * Static helpers shared by the extension code: they load small XML configuration files into static
 * fields, build database connection strings, run raw SQL through an ObjectContext, and read
 * settings, periods, fee schemes and merchant mappings through EntityObjectFactory. The XML
 * loaders fill their field only while it is still null and swallow file or parse errors, so code
 * that needs a value either calls the loader first or uses a getter that loads lazily.
 * SavegdConfig and SaveVTelConfig write back only SyncTime, and they need their configuration
 * loaded beforehand. The account-set list, entity table names, merchant hashtables and web SQL
 * address are cached on first use, and nothing in this class invalidates them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using System.Xml;
using System.IO;
using Jallevex.Runtime.BusiLogic;
using Jallevex.Core;
using Jallevex.Core.Qualifiers;
using Jallevex.DAL;
using Jallevex.BusinessObject;
using System.Security.Cryptography;
using Jallevex.Common.Base;
using System.Collections;
using System.Text.RegularExpressions;

namespace Jallevex.ExtendPort.Data
{
    public class BaseFunc
    {
        /// <summary>
        /// config, telconfig, Recordconfig, WebUrlconfig and vouconfig act as process-wide caches
        /// that their Load methods fill only while still null; this class never sets them back to
        /// null, so a later edit to an XML file is not re-read by those methods.
        /// </summary>
        public static gdConfig config = null;
        public static telConfig telconfig = null;
        public static FtpCallRecordConfig Recordconfig = null;
        public static FtpCallRecordConfig bankFileconfig = null;
        public static FtpCallRecordConfig CMPayFileconfig = null;
        public static PayBillConfig KFTPayFileconfig = null;
        public static WebUrlConfig WebUrlconfig = null;
        public static DBConfig vouconfig = null;
        /// <summary>
        /// The account-set list is fetched once by GetConnectionString and reused for every later
        /// lookup, so account sets added after the first call are not seen here.
        /// </summary>
        private static DataSet _ds = null;
        /// <summary>
        /// The shared EncryptTripleDes helper decrypts the stored server, user and password fields
        /// and encrypts the composite connection string given to each ObjectContext.
        /// </summary>
        private static EncryptTripleDes _encry = new EncryptTripleDes();
        /// <summary>
        /// In the code here this is used only as the lock object that makes the WriteLog overloads
        /// run one at a time.
        /// </summary>
        static Hashtable htlock = new Hashtable();
        /// <summary>
        /// Maps entity ID to table name and is filled by GetTableName; entries are only ever added,
        /// so a renamed table keeps its old cached name.
        /// </summary>
        static Dictionary<int, string> EntityTableName = new Dictionary<int, string>();

        /// <summary>
        /// Runs strSql as a non-query against the context's connection string with no parameters;
        /// the text runs exactly as given, so the caller must build the complete statement, values
        /// included.
        /// </summary>
        public static void ExecData(ObjectContext objContext, string strSql)
        {
            NativeQueryCommand objCommand = new NativeQueryCommand();
            objCommand.CommandText = strSql;
            NativeQuery objDataStore = new SqlNativeQuery();
            objDataStore.ExecuteNonQuery(objContext.ConnectionString, objCommand);
        }

        /// <summary>
        /// Looks for LoginConfig.xml first under the base directory, then under the application
        /// base; if neither exists the method returns and config stays null. Only the first
        /// LoginConfig element whose Type attribute is gd is read. Url, Key, SysCode, UserGroup,
        /// AppID, AppKey and CheckLoginUrl are read without null checks, so a missing one throws
        /// and the empty catch swallows it.
        /// </summary>
        public static void LoadgdConfig()
        {
            if (config == null)
            {
                try
                {
                    String configFile = "";
                    configFile = AppDomain.CurrentDomain.BaseDirectory + "LoginConfig.xml"; //用于DEBUUG测试
                    if (!File.Exists(configFile))
                        configFile = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "LoginConfig.xml"; //客户端使用
                    if (!File.Exists(configFile))
                        return;
                    XmlDocument _xd = new XmlDocument();
                    _xd.Load(configFile);
                    // The XPath //LoginConfig finds matching elements at any depth, in document
                    // order.
                    XmlNodeList xnCols = _xd.SelectNodes("//LoginConfig");
                    foreach (XmlNode xnCol in xnCols)
                    {
                        if (xnCol.Attributes["Type"].InnerText == "gd")
                        {
                            XmlNode xnChild = xnCol.SelectSingleNode("Url");
                            config = new gdConfig();
                            config.Url = xnChild.InnerText;
                            xnChild = xnCol.SelectSingleNode("Key");
                            config.Key = xnChild.InnerText;
                            xnChild = xnCol.SelectSingleNode("SysCode");
                            config.SysCode = xnChild.InnerText;
                            xnChild = xnCol.SelectSingleNode("SyncTime"); //之前已经保存过的时间
                            // SyncTime is optional; when it is absent it is left unset, and
                            // SavegdConfig later creates the element.
                            if (xnChild != null)
                            {
                                config.SyncTime = xnChild.InnerText;
                            }
                            xnChild = xnCol.SelectSingleNode("UserGroup");
                            config.UserGroup = xnChild.InnerText;
                            xnChild = xnCol.SelectSingleNode("UserGroupNumber");
                            // UserGroupNumber is optional and falls back to UserGroup, so both
                            // hold the same text when the file lacks it.
                            if (xnChild != null)
                                config.UserGroupNumber = xnChild.InnerText;
                            else
                                config.UserGroupNumber = config.UserGroup;
                            xnChild = xnCol.SelectSingleNode("AppID");
                            config.AppID = xnChild.InnerText;
                            xnChild = xnCol.SelectSingleNode("AppKey");
                            config.AppKey = xnChild.InnerText;
                            xnChild = xnCol.SelectSingleNode("CheckLoginUrl");
                            config.CheckLoginUrl = xnChild.InnerText;
                            break;
                        }
                    }
                }
                catch
                {
                    /* 文件异常，是工程启动前台Application的，就不再进行初始化操作 ，等待运行中自己去初始化*/
                }
            }
        }

        #region 获取MD5编码

        /// <summary>
        /// Hashes the UTF-8 bytes of data and writes each of the 16 digest bytes as two lowercase
        /// hex digits (format x2), giving a 32-character string; a null data throws from GetBytes.
        /// </summary>
        public static String MD5hash(String data)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(data);
            using (var md5 = MD5.Create())
            {
                var hash = md5.ComputeHash(bytes);
                var sb = new StringBuilder();
                for (int i = 0; i < hash.Length; i++)
                {
                    sb.Append(hash[i].ToString("x2"));
                }
                return sb.ToString();
            }
        }

        #endregion
        /// <summary>
        /// Builds key=value pairs joined by &amp; with keys in ordinal order, so uppercase sorts
        /// before lowercase: {b:2, A:1, a:3} gives A=1&amp;a=3&amp;b=2. Values are appended as they
        /// are, without URL encoding, and the final Substring drops the trailing &amp;.
        /// </summary>
        public static string AsciiDicToStr(Dictionary<string, string> dir)
        {
            string[] keyArr = dir.Keys.ToArray();
            // CompareOrdinal sorts by UTF-16 code value regardless of culture, so the key order is
            // the same on every machine.
            Array.Sort(keyArr, string.CompareOrdinal);

            StringBuilder builder = new StringBuilder();
            foreach (var key in keyArr)
            {
                string value = dir[key];
                builder.Append(key + "=" + value + "&");
            }
            return builder.ToString().Substring(0, builder.ToString().Length - 1);
        }
        /// <summary>
        /// Writes config.SyncTime into the first LoginConfig element of Type gd, creating a
        /// SyncTime child when there is none, then saves the whole file. Unlike LoadgdConfig there
        /// is no try/catch, and config must already be loaded because its SyncTime is read.
        /// </summary>
        public static void SavegdConfig()
        {
            String configFile = "";
            configFile = AppDomain.CurrentDomain.BaseDirectory + "LoginConfig.xml"; //用于DEBUUG测试
            // Uses the same lookup order as LoadgdConfig, so it writes the same file that was
            // read.
            if (!File.Exists(configFile))
                configFile = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "LoginConfig.xml"; //客户端使用
            XmlDocument _xd = new XmlDocument();
            _xd.Load(configFile);
            XmlNodeList xnCols = _xd.SelectNodes("//LoginConfig");
            foreach (XmlNode xnCol in xnCols)
            {
                if (xnCol.Attributes["Type"].InnerText == "gd")
                {
                    XmlNode xnChild = xnCol.SelectSingleNode("SyncTime");
                    if (xnChild == null)
                    {
                        // The new element is created with no namespace and appended as the last
                        // child of the gd element.
                        xnChild = _xd.CreateNode(XmlNodeType.Element, "SyncTime", "");
                        xnChild.InnerText = config.SyncTime;
                        xnCol.AppendChild(xnChild);
                        // Both branches stop after the first gd element, so any later gd elements
                        // in the file are left as they were.
                        break;
                    }
                    else
                    {
                        xnChild.InnerText = config.SyncTime;
                        break;
                    }
                }
            }
            _xd.Save(configFile);
        }

        public static ObjectContext ObjContext(string actsetID)
        {
            string strCon = GetConnectionString(actsetID);
            if (!string.IsNullOrEmpty(strCon))
            {
                ObjectContext objContext = new ObjectContext(new SqlDataStore());
                objContext.ConnectionString = _encry.Encrypt(strCon + "\u000B" + BaseFunc.GetUserID(Convert.ToInt32(actsetID)));
                // Operation-log settings are loaded for each new context after its
                // ConnectionString is set, because the load is given this context.
                JallevexOperationLog.LoadOperationLogConfig(new SqlNativeQuery(), objContext);
                return objContext;
            }
            return null;
        }

        /// <summary>
        /// Opens its own connection from the account-set property string and returns the lowest
        /// SysUserID that holds SysRoleID 1 and whose user row has Forbidden = 0. It throws when
        /// the property string is empty or when no such user exists.
        /// </summary>
        public static int GetUserID(int ActID)
        {
            string strConnectionString = new Jallevex.BaseSystem.BaseInfo.PropsStr.PropsStr().GetActSetPropsStr("", ActID);
            if (strConnectionString == "")
            {
                throw new Exception("账套管理配置未设置");
            }
            int id = 0;
            using (SqlConnection conn = new SqlConnection(strConnectionString))
            {
                conn.Open();
                DataTable dtUser = new DataTable();
                // TOP 1 with ORDER BY SysUserID makes the choice stable: if users 3 and 7 both
                // qualify, 3 is returned every time.
                SqlDataAdapter adapter = new SqlDataAdapter("select Top 1 a.SysUserID from jzUserRole a left join jzSysUser s on a.SysUserID=s.id where a.SysRoleID=1 and s.Forbidden=0 order by SysUserID", conn);
                adapter.Fill(dtUser);
                conn.Close();
                if (dtUser.Rows.Count == 0)
                {
                    throw new Exception("找不到超级角色对应的用户，请检查用户配置");
                }
                id = (int)dtUser.Rows[0][0];
            }
            return id;
        }

        /// <summary>
        /// Selects the cached account-set row whose ID equals _actsetID. Zero or several matches
        /// return an empty string, which ObjContext treats as no account set.
        /// </summary>
        private static string GetConnectionString(string _actsetID)
        {
            // The list is fetched only on the first call; every later call filters the same
            // DataSet.
            if (_ds == null)
                _ds = new Jallevex.RemoteObject.ActObject().GetActList();
            DataRow[] dr = _ds.Tables[0].Select(string.Format("ID='{0}'", _actsetID));
            if (dr.Length == 1)
            {
                DataRow _Mydr = dr[0];
                string _ss;  //数据库服务器名称
                string _sn;  //登陆用户名
                string _dbn; //数据库名
                string _sp;  //登陆密码
                StringBuilder _rz = new StringBuilder("Persist Security Info=False"); //拼接出数据库连接串
                // The server name, login user and password are stored encrypted and decrypted
                // here; the database name is stored as plain text.
                _ss = _encry.Decrypt(_Mydr["DBServerName"].ToString());
                _sn = _encry.Decrypt(_Mydr["LoginUserName"].ToString());
                _sp = _encry.Decrypt(_Mydr["LoginPwd"].ToString());
                _dbn = _Mydr["ActsetDBName"].ToString();
                // LoginType 0 builds a Windows integrated-security string and ignores the
                // decrypted user and password; any other value uses a SQL login with User ID and
                // Password. A DBNull LoginType makes Convert.ToInt32 throw.
                if (Convert.ToInt32(_Mydr["LoginType"]) == 0)  //兼容老系统
                {
                    _rz.Append(";Initial Catalog=" + _dbn + ";Data Source=" + _ss);
                    _rz.Append(";Integrated Security=SSPI;");
                }
                else
                {
                    _rz.Append(";User ID=" + _sn);
                    _rz.Append(";Password=" + _sp);
                    _rz.Append(";Initial Catalog=" + _dbn + ";Data Source=" + _ss + ";");
                }
                return _rz.ToString();

            }
            return string.Empty;
        }

        /// <summary>
        /// Reads the first TelConfig element whose Type attribute is tel from ITelConfig.xml into
        /// telconfig. Type and ViewName have defaults and SyncTime is optional, while IP, Port,
        /// User, PWD and ServerName are required; a missing required child throws into the empty
        /// catch.
        /// </summary>
        public static void LoadVTelConfig()
        {
            if (telconfig == null)
            {
                try
                {
                    string configFile = "";
                    configFile = AppDomain.CurrentDomain.BaseDirectory + "ITelConfig.xml"; //用于DEBUUG测试
                    if (!File.Exists(configFile))
                        configFile = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "ITelConfig.xml"; //客户端使用
                    if (!File.Exists(configFile))
                        return;
                    XmlDocument _xd = new XmlDocument();
                    _xd.Load(configFile);
                    XmlNodeList xnCols = _xd.SelectNodes("//TelConfig");
                    foreach (XmlNode xnCol in xnCols)
                    {
                        if (xnCol.Attributes["Type"].InnerText == "tel")
                        {
                            telconfig = new telConfig();
                            // This child Type element is separate from the Type attribute used to
                            // pick the node. It chooses the connection-string format and defaults
                            // to 1, which is the non-SQL Server branch of GetVTelConnectionString.
                            XmlNode xnChild = xnCol.SelectSingleNode("Type");
                            if (xnChild == null)
                            {
                                telconfig.Type = "1";
                            }
                            else
                                telconfig.Type = xnChild.InnerText;
                            xnChild = xnCol.SelectSingleNode("IP");
                            telconfig.IP = xnChild.InnerText;
                            xnChild = xnCol.SelectSingleNode("Port");
                            telconfig.Port = xnChild.InnerText;
                            xnChild = xnCol.SelectSingleNode("User");
                            telconfig.User = xnChild.InnerText;
                            xnChild = xnCol.SelectSingleNode("PWD");
                            telconfig.Password = xnChild.InnerText;
                            xnChild = xnCol.SelectSingleNode("ServerName");
                            telconfig.DBServerName = xnChild.InnerText;
                            xnChild = xnCol.SelectSingleNode("ViewName");
                            if (xnChild == null)
                            {
                                telconfig.ViewName = "JHWY_UNCALLDETALL";
                            }
                            else
                                telconfig.ViewName = xnChild.InnerText;
                            xnChild = xnCol.SelectSingleNode("SyncTime"); //之前已经保存过的时间
                            if (xnChild != null)
                            {
                                telconfig.SyncTime = xnChild.InnerText;
                            }
                            break;
                        }
                    }
                }
                catch
                {
                    /* 文件异常，是工程启动前台Application的，就不再进行初始化操作 ，等待运行中自己去初始化*/
                }
            }
        }
        /// <summary>
        /// Mirrors SavegdConfig for the tel settings: it writes telconfig.SyncTime into the first
        /// TelConfig element of Type tel, creating the child if needed. telconfig must already be
        /// loaded, and exceptions are not caught.
        /// </summary>
        public static void SaveVTelConfig()
        {
            String configFile = "";
            configFile = AppDomain.CurrentDomain.BaseDirectory + "ITelConfig.xml"; //用于DEBUUG测试
            if (!File.Exists(configFile))
                configFile = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "ITelConfig.xml"; //客户端使用
            XmlDocument _xd = new XmlDocument();
            _xd.Load(configFile);
            XmlNodeList xnCols = _xd.SelectNodes("//TelConfig");
            foreach (XmlNode xnCol in xnCols)
            {
                if (xnCol.Attributes["Type"].InnerText == "tel")
                {
                    XmlNode xnChild = xnCol.SelectSingleNode("SyncTime");
                    if (xnChild == null)
                    {
                        xnChild = _xd.CreateNode(XmlNodeType.Element, "SyncTime", "");
                        xnChild.InnerText = telconfig.SyncTime;
                        xnCol.AppendChild(xnChild);
                        break;
                    }
                    else
                    {
                        xnChild.InnerText = telconfig.SyncTime;
                        break;
                    }
                }
            }
            _xd.Save(configFile);
        }

        /// <summary>
        /// Loads telconfig on first use and then builds one of two formats from it. Type 0 gives a
        /// SQL Server style string with ServerName as Initial Catalog, and Port is not used. Any
        /// other Type gives a DESCRIPTION/ADDRESS_LIST descriptor built from IP, Port, and
        /// ServerName as the service name. telconfig must load successfully, because Type is read
        /// straight away.
        /// </summary>
        public static string GetVTelConnectionString()
        {
            if (telconfig == null)
            {
                LoadVTelConfig();
            }
            // Unlike GetConnectionString, no Persist Security Info prefix is added; the string
            // starts empty.
            StringBuilder _rz = new StringBuilder("");
            if (telconfig.Type == "0")  //SQLSERVER店
            {
                _rz.Append("Data Source=" + telconfig.IP + ";");
                _rz.Append("Initial Catalog=" + telconfig.DBServerName + ";");
                _rz.Append("User ID=" + telconfig.User + ";Password=" + telconfig.Password.ToString());
            }
            else
            {
                _rz.Append("Data Source=(DESCRIPTION=(ADDRESS_LIST=(ADDRESS=(PROTOCOL=TCP)");
                _rz.Append("(HOST=" + telconfig.IP + ")(PORT=" + telconfig.Port + ")))(CONNECT_DATA=(SERVER=DEDICATED)(SERVICE_NAME=" + telconfig.DBServerName + ")))");
                _rz.Append(";User ID=" + telconfig.User + ";Password=" + telconfig.Password);
            }
            return _rz.ToString();
        }

        /// <summary>
        /// Reads FTP settings from the same ITelConfig.xml, but from the first CallRecordConfig
        /// element whose Type attribute equals the literal below. All five children are required,
        /// and a missing one is swallowed by the catch, so Recordconfig can end up only partly
        /// filled.
        /// </summary>
        public static void LoadCallRecordConfig()
        {
            if (Recordconfig == null)
            {
                try
                {
                    String configFile = "";
                    configFile = AppDomain.CurrentDomain.BaseDirectory + "ITelConfig.xml"; //用于DEBUUG测试
                    if (!File.Exists(configFile))
                        configFile = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "ITelConfig.xml"; //客户端使用
                    if (!File.Exists(configFile))
                        return;
                    XmlDocument _xd = new XmlDocument();
                    _xd.Load(configFile);
                    XmlNodeList xnCols = _xd.SelectNodes("//CallRecordConfig");
                    foreach (XmlNode xnCol in xnCols)
                    {
                        if (xnCol.Attributes["Type"].InnerText == "Unicom")
                        {
                            Recordconfig = new FtpCallRecordConfig();
                            XmlNode xnChild = xnCol.SelectSingleNode("FtpServerIP");
                            Recordconfig.FtpServerIP = xnChild.InnerText;
                            xnChild = xnCol.SelectSingleNode("Port");
                            Recordconfig.Port = xnChild.InnerText;
                            xnChild = xnCol.SelectSingleNode("FtpUserName");
                            Recordconfig.FtpUserName = xnChild.InnerText;
                            xnChild = xnCol.SelectSingleNode("FtpPassWord");
                            Recordconfig.FtpPassWord = xnChild.InnerText;
                            xnChild = xnCol.SelectSingleNode("Dir");
                            Recordconfig.Dir = xnChild.InnerText;
                            break;
                        }
                    }
                }
                catch
                {
                    /* 文件异常，是工程启动前台Application的，就不再进行初始化操作 ，等待运行中自己去初始化*/
                }
            }
        }

        /// <summary>
        /// Unlike the loaders above, this method neither caches nor sets a static field; each call
        /// re-reads BankFileFtpConfig.xml and returns a new object. Elements are found by the
        /// caller-supplied name strNode, and only one whose Type attribute is ftp is used. It
        /// returns null when the file is missing or loading fails, but returns an empty
        /// FtpCallRecordConfig when no element matches, so callers must handle both cases.
        /// </summary>
        public static FtpCallRecordConfig LoadFtpConfig(string strNode)
        {
            // Starting with an empty object is what lets a file without a matching element still
            // return a non-null result.
            FtpCallRecordConfig tempbankFileconfig = new FtpCallRecordConfig();
            try
            {
                string configFile = "";
                configFile = AppDomain.CurrentDomain.BaseDirectory + "BankFileFtpConfig.xml";
                if (!File.Exists(configFile))
                    configFile = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "BankFileFtpConfig.xml";
                if (!File.Exists(configFile))
                    return null;
                XmlDocument _xd = new XmlDocument();
                _xd.Load(configFile);
                // strNode is inserted into the XPath as it is, so it must be a valid element name;
                // otherwise SelectNodes throws and the method returns null.
                XmlNodeList xnCols = _xd.SelectNodes(string.Format("//{0}", strNode));
                foreach (XmlNode xnCol in xnCols)
                {
                    if (xnCol.Attributes["Type"].InnerText == "ftp")
                    {
                        tempbankFileconfig = new FtpCallRecordConfig();
                        // Every child is optional here; an absent one leaves that property at its
                        // default.
                        XmlNode xnChild = xnCol.SelectSingleNode("FtpServerIP");
                        if (xnChild != null)
                            tempbankFileconfig.FtpServerIP = xnChild.InnerText;
                        xnChild = xnCol.SelectSingleNode("Port");
                        if (xnChild != null)
                            tempbankFileconfig.Port = xnChild.InnerText;
                        xnChild = xnCol.SelectSingleNode("FtpUserName");
                        if (xnChild != null)
                            tempbankFileconfig.FtpUserName = xnChild.InnerText;
                        xnChild = xnCol.SelectSingleNode("FtpPassWord");
                        if (xnChild != null)
                            tempbankFileconfig.FtpPassWord = xnChild.InnerText;
                        xnChild = xnCol.SelectSingleNode("Dir");
                        if (xnChild != null)
                            tempbankFileconfig.Dir = xnChild.InnerText;

                        xnChild = xnCol.SelectSingleNode("TransNoField");
                        if (xnChild != null)
                            tempbankFileconfig.TransNoField = xnChild.InnerText;
                        xnChild = xnCol.SelectSingleNode("AmountField");
                        if (xnChild != null)
                            tempbankFileconfig.AmountField = xnChild.InnerText;
                        xnChild = xnCol.SelectSingleNode("MerNoField");
                        if (xnChild != null)
                            tempbankFileconfig.MerNoField = xnChild.InnerText;
                        xnChild = xnCol.SelectSingleNode("CheckDateField");
                        if (xnChild != null)
                            tempbankFileconfig.CheckDateField = xnChild.InnerText;

                        break;
                    }
                }
                return tempbankFileconfig;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns URL and MerchantId from the first element named strNode, with no Type attribute
        /// check. Like LoadFtpConfig it is uncached, returns null on a missing file or any error,
        /// and returns an empty PayBillConfig when no element matches.
        /// </summary>
        public static PayBillConfig GetPayKFTPortConfig(string strNode)
        {
            PayBillConfig tempbankFileconfig = new PayBillConfig();
            try
            {
                string configFile = "";
                configFile = AppDomain.CurrentDomain.BaseDirectory + "BankFileFtpConfig.xml";
                if (!File.Exists(configFile))
                    configFile = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "BankFileFtpConfig.xml";
                if (!File.Exists(configFile))
                    return null;
                XmlDocument _xd = new XmlDocument();
                _xd.Load(configFile);
                XmlNodeList xnCols = _xd.SelectNodes(string.Format("//{0}", strNode));
                foreach (XmlNode xnCol in xnCols)
                {
                    tempbankFileconfig = new PayBillConfig();
                    XmlNode xnChild = xnCol.SelectSingleNode("URL");
                    if (xnChild != null)
                        tempbankFileconfig.URL = xnChild.InnerText;
                    xnChild = xnCol.SelectSingleNode("MerchantId");
                    if (xnChild != null)
                        tempbankFileconfig.MerchantId = xnChild.InnerText;

                    // The unconditional break means only the first matching element is read, even
                    // when several exist.
                    break;
                }
                return tempbankFileconfig;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Fills WebUrlconfig once, from the first WebConfig element of Type url in
        /// BankFileFtpConfig.xml; ManageUrl is required and a missing one is swallowed by the
        /// catch.
        /// </summary>
        public static void LoadWebUrlConfig()
        {
            if (WebUrlconfig == null)
            {
                try
                {
                    string configFile = "";
                    configFile = AppDomain.CurrentDomain.BaseDirectory + "BankFileFtpConfig.xml"; //用于DEBUUG测试
                    if (!File.Exists(configFile))
                        configFile = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "BankFileFtpConfig.xml"; //客户端使用
                    if (!File.Exists(configFile))
                        return;
                    XmlDocument _xd = new XmlDocument();
                    _xd.Load(configFile);
                    XmlNodeList xnCols = _xd.SelectNodes("//WebConfig");
                    foreach (XmlNode xnCol in xnCols)
                    {
                        if (xnCol.Attributes["Type"].InnerText == "url")
                        {
                            WebUrlconfig = new WebUrlConfig();
                            XmlNode xnChild = xnCol.SelectSingleNode("ManageUrl");
                            WebUrlconfig.ManageUrl = xnChild.InnerText;
                            break;
                        }
                    }
                }
                catch
                {
                    /* 文件异常，是工程启动前台Application的，就不再进行初始化操作 ，等待运行中自己去初始化*/
                }
            }
        }

        /// <summary>
        /// 返回一个不为null的对象，当o为null时返回defaulto
        /// </summary>
        /// <param name="o"></param>
        /// <param name="defaulto"></param>
        /// <returns></returns>
        public static object isNull(object o, object defaulto)
        {
            // DBNull.Value counts as null, so database cells can be passed straight in; defaulto
            // is returned as given, even when it is itself null.
            if (o == null || o == DBNull.Value)
            {
                return defaulto;
            }
            else
            {
                return o;
            }
        }

        /// <summary>
        /// 当o.ToString().Trim()为""时返回默认值defaulto
        /// </summary>
        public static object isEmpty(object o, object defaulto)
        {
            // null and DBNull become "" first and whitespace is then trimmed, so "  " and DBNull
            // both give defaulto, while " x " returns the original untrimmed o.
            if (isNull(o, "").ToString().Trim() == "")
            {
                return defaulto;
            }
            else
            {
                return o;
            }
        }

        /// <summary>
        /// 获取当前单位是否开通共享中心
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="OrgID"></param>
        /// <returns></returns>
        public static bool isShareCenterPort(ObjectContext obj, int OrgID)
        {
            // A positive OrgID reads profile setting 637 for that organisation. Zero or a negative
            // ID reads the Value of record 637 of entity 414 directly. In both paths only the text
            // "1" means enabled, and a missing value or record means disabled.
            if (OrgID > 0)
            {
                object value = SystemProfile.GetSystemProfileValueByID(obj, 637, OrgID);
                try
                {
                    if (value == null)
                        return false;
                    else
                        return value.ToString() == "1" ? true : false;
                }
                catch
                {
                    return false;
                }
            }
            else
            {
                // This branch has no organisation to scope the setting, so it reads the record
                // itself rather than a per-organisation profile value.
                EntityObject p_objEntity = EntityObjectFactory.GetInstance(obj, 414).FindObject(637);
                if (p_objEntity != null)
                {
                    if (p_objEntity.GetProperty("Value").ToString() != "1")
                        return false;
                    else
                        return true;
                }
                else
                {
                    return false;
                }
            }
        }


        #region 获取当前期间的年月相关信息

        /// <summary>The systems whose periods an organisation keeps (jzPeriodAction.SystemName), as GetCurPeriodBeginDate takes them.</summary>
        public enum OrgCompetency
        {
            SCM
        }

        /// <summary>
        /// 获取单位当前启用期间的初始日期，如果未取到则默认返回系统当前时间的初始日期
        /// </summary>
        public static DateTime GetCurPeriodBeginDate(ObjectContext objContext, int OrgnizationID, string SysName = "PMS")
        {
            // 需指定单位（内部需保证与当前计价有关的都是同一个单位）
            EntityObject objCurPeriod = EntityObjectFactory.GetInstance(objContext, 729).FindFirst("OrganizationID={0} and SystemName = {1} and isStart={2}", OrgnizationID, SysName, false);

            // Takes the first period record of entity 729 for the organisation and SysName (PMS by
            // default) whose isStart is false, and turns its Year and Period into day 1 of that
            // month: Period 4 gives the first of April of that Year. When no record exists the
            // result is Toolkit.GetDateTimeDefaultValue(), and a Period outside 1 to 12 makes the
            // DateTime constructor throw.
            if (objCurPeriod == null)
            {
                return Jallevex.Core.Toolkit.GetDateTimeDefaultValue();
            }
            else
            {
                return new DateTime((int)objCurPeriod.GetProperty("Year"),
                    (int)objCurPeriod.GetProperty("Period"), 1);
            }
        }

        /// <summary>
        /// 获取当前的启用年月(如果启用未关闭月份，则返回最新已关闭的月份)
        /// </summary>
        /// <param name="objContext"></param>
        /// <param name="OrganizationID"></param>
        /// <param name="IsStart"></param>
        /// <returns></returns>
        public static DateTime GetCurPeriod(ObjectContext objContext, int OrganizationID, bool IsStart)
        {
            // Always queries SystemName SCM and builds day 1 of month Period in Year from the
            // record it finds.
            EntityObject objCurPeriod = EntityObjectFactory.GetInstance(objContext, 729).FindFirst("OrganizationID={0} and SystemName = {1} and IsStart={2}", OrganizationID, "SCM", IsStart);

            // With IsStart false, a missing record retries once with IsStart true; because the
            // retry passes true, the recursion can go only one level deep.
            if (objCurPeriod == null && !IsStart)
            {
                return GetCurPeriod(objContext, OrganizationID, true);
            }

            // With IsStart true and no record, the method falls back to
            // Toolkit.GetDateTimeDefaultValue() instead of reading properties from a null record.
            if (objCurPeriod == null & IsStart)
            {
                return Jallevex.Core.Toolkit.GetDateTimeDefaultValue();
            }

            return new DateTime((int)objCurPeriod.GetProperty("Year"),
                (int)objCurPeriod.GetProperty("Period"), 1);
        }

        /// <summary>
        /// 检查是否支持关账
        /// </summary>
        public static bool IsSupportCloseAccount(ObjectContext objContext)
        {
            // Only the text "1" in profile setting 731 enables account closing; null or any other
            // value returns false.
            object valueO = SystemProfile.GetSystemProfileValueByID(objContext, 731);

            if (valueO != null && valueO.ToString() == "1")
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// 必须指定单位的，谨慎使用
        /// </summary>
        /// <param name="objContext"></param>
        /// <param name="date"></param>
        public static void CloseAccountCheck(ObjectContext objContext, int orgID, ref DateTime date, int moduleType = 0)
        {
            // Forwards to the runtime check with system name PMS. date is passed by ref, so any
            // change that check makes reaches the caller; moduleType defaults to 0.
            RuntimeBusiLogic.CloseAccountCheck(objContext, orgID, ref date, moduleType, "PMS");
        }

        #endregion

        /// <summary>
        /// Writes to the ExtendLog log while holding htlock, so concurrent callers in this process
        /// write one at a time. Any exception from the logger is dropped, so logging never fails
        /// the caller.
        /// </summary>
        public static void WriteLog(String strMessage)
        {
            lock (htlock)
            {
                try
                {
                    Jallevex.Common.Log.LogHelper.Write("ExtendLog", strMessage);
                }
                catch (Exception)
                {

                }
            }
        }

        /// <summary>
        /// Same as the one-argument overload except that FileName chooses the log. Both overloads
        /// share htlock, so they also run one at a time with respect to each other.
        /// </summary>
        public static void WriteLog(String FileName,String strMessage)
        {
            lock (htlock)
            {
                try
                {
                    Jallevex.Common.Log.LogHelper.Write(FileName, strMessage);
                }
                catch (Exception)
                {

                }
            }
        }

        /// <summary>
        /// Returns the cached table name, or reads record entityId of entity 10 and caches its
        /// TableName. An unknown entity returns an empty string and is not cached, so each later
        /// call queries again.
        /// </summary>
        public static string GetTableName(ObjectContext objContext, int entityId)
        {
            if (EntityTableName != null && EntityTableName.ContainsKey(entityId))
            {
                return EntityTableName[entityId];
            }

            EntityObject objEntity =
               EntityObjectFactory.GetInstance(objContext, 10).FindObject(entityId);

            if (objEntity != null)
            {
                EntityTableName.Add(entityId, Convert.ToString(objEntity.GetProperty("TableName")));
                return Convert.ToString(objEntity.GetProperty("TableName"));
            }

            return string.Empty;
        }

        /// <summary>
        /// Runs strSql through the context's data store and returns the resulting table;
        /// calcPoundage uses it for its scheme query.
        /// </summary>
        public static DataTable GetData(ObjectContext objContext, string strSql)
        {
            NativeQueryCommand objCommand_temp = new NativeQueryCommand();
            objCommand_temp.CommandText = strSql;
            DataTable p_objDataTable = objContext.GetDataTableFromDataStore(objCommand_temp);
            return p_objDataTable;
        }

        /// <summary>
        /// Three entity IDs keep their sync flag in column IsTrans2, and every other entity uses
        /// IsTrans. The lookup dictionary is rebuilt on each call.
        /// </summary>
        public static string GetTransCol(int EntityID)
        {
            Dictionary<int, string> lstEntity = new Dictionary<int, string>();
            lstEntity.Add(2274425, "IsTrans2");
            lstEntity.Add(2274448, "IsTrans2");
            lstEntity.Add(2275176, "IsTrans2");
            if (lstEntity.ContainsKey(EntityID))
            {
                return lstEntity[EntityID].ToString();
            }
            return "IsTrans";
        }

        /// <summary>
        /// Returns SQL that sets the sync flag for the given IDs but does not run it. Entities 607
        /// to 610 keep the flag in the shared jzCashJnlTollRecord table, keyed by one of four
        /// item-ID columns. All other entities get a single UPDATE of their own table through
        /// GetTableName and GetTransCol. ids must not be empty, because an empty list produces "in
        /// ()", which SQL Server rejects.
        /// </summary>
        public static string GetTollItemUpdateTransStr(List<int> ids, ObjectContext context, int entityId, bool Trans)
        {
            StringBuilder strSql = new StringBuilder();
            string strIds = string.Join(",", ids);
            int TransVal = Trans ? 1 : 0;
            // Each of the four entity IDs picks its own item-ID column; in rows inserted below,
            // the other three columns hold 0.
            if (entityId >= 607 && entityId <= 610)
            {
                string strItemID = string.Empty;
                string strCashJnlTollRecord = "jzCashJnlTollRecord";
                if (entityId == 607)
                {
                    strItemID = "CashJnlGeneralTollItemID";
                }
                if (entityId == 608)
                {
                    strItemID = "CashJnlMeterTollItemID";
                }
                if (entityId == 609)
                {
                    strItemID = "CashJnlParkingTollItemID";
                }
                if (entityId == 610)
                {
                    strItemID = "CashJnlTempTollItemID";
                }
                // Clearing the flag only updates record rows that already exist; IDs with no
                // record row stay without one.
                if (TransVal == 0)//更新为未同步
                {
                    strSql.Append(string.Format("update {0} set isTrans=0 where {1} in ({2});", strCashJnlTollRecord, strItemID, strIds));
                }
                else
                {
                    NativeQueryCommand commond = new NativeQueryCommand();

                    NativeQuery objNativeQuery = new SqlNativeQuery();

                    // Finds which IDs already have a record row, so that only the missing ones are
                    // inserted before the final UPDATE sets isTrans=1 for all of them. For
                    // example, ids 5,6,7 for entity 607 with an existing row for 5 insert
                    // (1,6,0,0,0),(1,7,0,0,0) and then update all three.
                    string sql = string.Format("select {0} as id from {1} where {2} in ({3}) ",
                                         strItemID, strCashJnlTollRecord, strItemID, strIds);

                    commond.CommandText = sql;

                    // This lookup runs at once on context.ConnectionString, unlike the returned
                    // SQL, which the caller executes later.
                    DataTable dt = objNativeQuery.GetDataTable(context.ConnectionString, commond);

                    List<string> slSql = new List<string>();

                    List<int> lstdb = new List<int>();
                    List<int> lstdb2 = new List<int>();

                    foreach (DataRow dr in dt.Rows)
                    {
                        lstdb.Add(Convert.ToInt32(dr["id"]));
                    }

                    // Except also removes duplicates, so an ID listed twice in ids is inserted
                    // once.
                    lstdb2 = ids.Except(lstdb).ToList();
                    if (lstdb2.Count > 0)
                    {
                        string insertSql = @"INSERT INTO [dbo].[jzCashJnlTollRecord] ([IsTrans] ,[CashJnlGeneralTollItemID] 
                                              ,[CashJnlMeterTollItemID],[CashJnlParkingTollItemID],[CashJnlTempTollItemID])
                                                                             VALUES";
                        int index = 0;
                        foreach (int k in lstdb2)
                        {
                            // Every batch starts with its own INSERT header, because index is
                            // reset to 0 after each flush.
                            if (index == 0)
                            {
                                strSql.Append(insertSql);
                            }

                            if (entityId == 607)
                            {
                                slSql.Add(string.Format("(1,{0},0,0,0)", k));
                            }
                            if (entityId == 608)
                            {
                                slSql.Add(string.Format("(1,0,{0},0,0)", k));
                            }
                            if (entityId == 609)
                            {
                                slSql.Add(string.Format("(1,0,0,{0},0)", k));
                            }
                            if (entityId == 610)
                            {
                                slSql.Add(string.Format("(1,0,0,0,{0})", k));
                            }
                            index++;
                            // After 901 tuples the batch is closed with a semicolon, so no single
                            // VALUES list goes over SQL Server's 1000-row limit; 2000 missing IDs
                            // give batches of 901, 901 and 198.
                            if (index > 900)
                            {
                                strSql.Append(string.Join(",", slSql));
                                strSql.Append(";");
                                index = 0;
                                slSql.Clear();
                            }
                        }

                        // Writes the last, partial batch; when the count is an exact multiple of
                        // 901, slSql is already empty here and nothing is added.
                        if (slSql.Count > 0)
                        {
                            strSql.Append(string.Join(",", slSql));
                            strSql.Append(";");
                        }
                    }
                    strSql.Append(string.Format("update {0} set isTrans=1 where {1} in ({2});", strCashJnlTollRecord, strItemID, strIds));
                }
            }
            else
            {
                // Format argument {3} is the 0/1 value and {2} is the ID list: ids 1,2 with Trans
                // true give UPDATE <table> SET IsTrans=1 WHERE ID in(1,2); for an entity that uses
                // IsTrans.
                strSql.AppendFormat(" UPDATE {0} SET {1}={3} WHERE ID in({2});",
                    GetTableName(context, entityId), GetTransCol(entityId), strIds, TransVal);
            }

            return strSql.ToString();
        }

        #region 凭证系统

        /// <summary>
        /// Reads the first DBConfig element whose Type attribute is voucher from VoucherConfig.xml
        /// into vouconfig, using the same layout as the tel settings plus Enable. Type defaults to
        /// 1, ViewName to a fixed view name and Enable to true; the other children are required.
        /// </summary>
        public static void LoadDBConfig()
        {
            if (vouconfig == null)
            {
                try
                {
                    String configFile = "";
                    configFile = AppDomain.CurrentDomain.BaseDirectory + "VoucherConfig.xml"; //用于DEBUUG测试
                    if (!File.Exists(configFile))
                        configFile = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "VoucherConfig.xml"; //客户端使用
                    if (!File.Exists(configFile))
                        return;
                    XmlDocument _xd = new XmlDocument();
                    _xd.Load(configFile);
                    XmlNodeList xnCols = _xd.SelectNodes("//DBConfig");
                    foreach (XmlNode xnCol in xnCols)
                    {
                        if (xnCol.Attributes["Type"].InnerText == "voucher")
                        {
                            vouconfig = new DBConfig();
                            XmlNode xnChild = xnCol.SelectSingleNode("Type");
                            if (xnChild == null)
                            {
                                vouconfig.Type = "1";
                            }
                            else
                                vouconfig.Type = xnChild.InnerText;
                            xnChild = xnCol.SelectSingleNode("IP");
                            vouconfig.IP = xnChild.InnerText;
                            xnChild = xnCol.SelectSingleNode("Port");
                            vouconfig.Port = xnChild.InnerText;
                            xnChild = xnCol.SelectSingleNode("User");
                            vouconfig.User = xnChild.InnerText;
                            xnChild = xnCol.SelectSingleNode("PWD");
                            vouconfig.Password = xnChild.InnerText;
                            xnChild = xnCol.SelectSingleNode("ServerName");
                            vouconfig.DBServerName = xnChild.InnerText;
                            xnChild = xnCol.SelectSingleNode("ViewName");
                            if (xnChild == null)
                            {
                                vouconfig.ViewName = "VfindVoucherID";
                            }
                            else
                                vouconfig.ViewName = xnChild.InnerText;                    
                            xnChild = xnCol.SelectSingleNode("Enable");
                            if (xnChild != null)
                            {
                                // Convert.ToBoolean accepts only True or False, in any case; other
                                // text throws into the empty catch.
                                vouconfig.Enable = Convert.ToBoolean(xnChild.InnerText);
                            }
                            else
                                vouconfig.Enable = true;
                            break;
                        }
                    }
                }
                catch
                {
                    /* 文件异常，是工程启动前台Application的，就不再进行初始化操作 ，等待运行中自己去初始化*/
                }
            }
        }

        // 读取数据库设置
        static string WebSqlUrl = "";
        /// <summary>
        /// The address is cached in WebSqlUrl: once it is non-empty it is returned without reading
        /// the file again. Every data element in WebSqlAsml.xml is visited and the last one's
        /// WebSqlAsml text wins; a data element without that child throws. Any failure, including a
        /// missing file or an empty address, is logged and rethrown as a new Exception that carries
        /// only the original message.
        /// </summary>
        public static string LoadWebSqlAsml()
        {
            if (WebSqlUrl != "")
            {
                return WebSqlUrl;
            }
            string configFile="";
            try
            {
              
                configFile = AppDomain.CurrentDomain.BaseDirectory + "WebSqlAsml.xml"; //用于DEBUUG测试
                if (!File.Exists(configFile))
                    configFile = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "WebSqlAsml.xml"; //客户端使用
                // Unlike the Load methods, a missing file is an error here, and the message lists
                // both directories that were searched.
                if (!File.Exists(configFile))
                    throw new Exception("未获取到凭证信息：xml文件未找到，获取到的地址 " + AppDomain.CurrentDomain.BaseDirectory + "  " + AppDomain.CurrentDomain.SetupInformation.ApplicationBase );

               
                // The resolved path is logged each time the file is actually read, which happens
                // only until an address has been cached.
                Jallevex.Common.Log.LogHelper.Write("Log", "EAS日志", string.Format("Jallevex.ExtendPort.Data.BaseFunc.LoadWebSqlAsml获取到的xml文件地址 :{0}\n", configFile));
                XmlDocument _xd = new XmlDocument();
                _xd.Load(configFile);
                XmlNodeList xnCols = _xd.SelectNodes("//data");
                foreach (XmlNode xnCol in xnCols)
                {
                    WebSqlUrl = xnCol.SelectSingleNode("WebSqlAsml").InnerText;             
                }
                if (WebSqlUrl == "")
                {
                    throw new Exception("未获取到凭证信息：xml中的网址未配置");
                }
               
                return WebSqlUrl;
            }
            catch (Exception ex)
            {
                Jallevex.Common.Log.LogHelper.Write("Log", "EAS日志", string.Format("来自Jeez.ExtendPort.Data.BaseFunc.LoadWebSqlAsml的异常 :{0}\n", ex.Message));
                throw new Exception(string.Format("来自Jeez.ExtendPort.Data.BaseFunc.LoadWebSqlAsml的异常 ：{0}\n", ex.Message));
            }
            
        }

        /// <summary>
        /// Loads vouconfig on first use and throws if it is still null, for example when
        /// VoucherConfig.xml is absent. The string is built as in GetVTelConnectionString: Type 0
        /// gives a SQL Server string with ServerName as the catalog, and any other value gives the
        /// descriptor form from IP, Port and ServerName. Enable is not checked here.
        /// </summary>
        public static string GetDBConnectionString()
        {
            if (vouconfig == null)
            {
                LoadDBConfig();
            }

            if (vouconfig == null)
            {
                throw new Exception("未获取到凭证信息：服务端未配置");
            }

            StringBuilder _rz = new StringBuilder("");
            if (vouconfig.Type == "0")  //SQLSERVER店
            {
                _rz.Append("Data Source=" + vouconfig.IP + ";");
                _rz.Append("Initial Catalog=" + vouconfig.DBServerName + ";");
                _rz.Append("User ID=" + vouconfig.User + ";Password=" + vouconfig.Password.ToString());
            }
            else
            {
                _rz.Append("Data Source=(DESCRIPTION=(ADDRESS_LIST=(ADDRESS=(PROTOCOL=TCP)");
                _rz.Append("(HOST=" + vouconfig.IP + ")(PORT=" + vouconfig.Port + ")))(CONNECT_DATA=(SERVER=DEDICATED)(SERVICE_NAME=" + vouconfig.DBServerName + ")))");
                _rz.Append(";User ID=" + vouconfig.User + ";Password=" + vouconfig.Password);
            }
            return _rz.ToString();
        }

        #endregion

        /// <summary>
        /// 根据组织,结算方式，结算账户ID计算手续费
        /// </summary>
        /// <param name="objContext"></param>
        /// <param name="org"></param>
        /// <param name="SettleType"></param>
        /// <param name="SettleAccount"></param>
        /// <param name="cury"></param>
        /// <returns></returns>
        public static decimal calcPoundage(ObjectContext objContext, object org, object SettleType, object SettleAccount, decimal cury)
        {
            // Each argument may be an int or an EntityObject, whose PrimaryKeyValue is cast to
            // int. Any other type, a failed cast or an exception from the query makes the fee 0.
            int iOrg = 0; int iSettleType = 0; int iSettleAccount = 0; decimal dItem = 0;
            try
            {
                iOrg = org is int ? Convert.ToInt32(org) : (int)((EntityObject)org).PrimaryKeyValue;
                iSettleType = SettleType is int ? Convert.ToInt32(SettleType) : (int)((EntityObject)SettleType).PrimaryKeyValue;
                iSettleAccount = SettleAccount is int ? Convert.ToInt32(SettleAccount) : (int)((EntityObject)SettleAccount).PrimaryKeyValue;
                dItem = calcPoundage(objContext, iOrg, iSettleType, iSettleAccount, cury);
            }
            catch (Exception)
            {
                dItem = 0;
            }
            return dItem;
        }


        /// <summary>
        /// 根据组织,结算方式，结算账户ID计算手续费
        /// </summary>
        /// <param name="objContext"></param>
        /// <param name="iOrgID"></param>
        /// <param name="iSettleTypeID"></param>
        /// <param name="iSettleAccountID"></param>
        /// <param name="cury"></param>
        /// <returns></returns>
        public static decimal calcPoundage(ObjectContext objContext, int iOrgID, int iSettleTypeID, int iSettleAccountID, decimal cury)
        {
            // A null context gives a fee of 0 instead of throwing.
            decimal dItem = 0;
            if (objContext == null)
            {
                return dItem;
            }

            //方案查询
            string strsql = string.Format(@"SELECT TOP 1  pd.PoundageID,P.Item, P.Rate, P.AmountLimit, P.AmountMin, P.PerAmount
                            FROM jzPoundageScheme AS ps INNER JOIN jzPoundageSchemeDetail AS pd ON ps.ID = pd.PoundageSchemeID INNER JOIN
                            (SELECT ParentID, ParentLevel FROM jzOrganization_Hiberarchy WHERE(ChildID = {0})
                            UNION
                            SELECT  {0}, 999) AS ORG ON ps.OrganizationID = ORG.ParentID
                             INNER JOIN jzPoundage AS P ON pd.PoundageID = P.ID
                            Where pd.SettleTypeID={1} AND pd.SettleAccountID={2}
                            ", iOrgID, iSettleTypeID, iSettleAccountID);
            // The UNION adds the organisation itself at level 999 beside its ancestors from
            // jzOrganization_Hiberarchy. Sorting by ParentLevel descending makes TOP 1 take the
            // scheme of the highest-level match, which is the organisation's own scheme unless an
            // ancestor row has a level above 999.
            string orderBy = " ORDER BY ORG.ParentLevel DESC";
            DataTable objTable = GetData(objContext, string.Format("{0} {1}", strsql, orderBy));

            if (objTable == null || objTable.Rows.Count == 0)
            {
                return dItem;
            }
            // Only the first row is used, because the query already returns at most one.
            DataRow dr = objTable.Rows[0];
            // Item 0 means a percentage: Rate 0.6 on 1000 gives 6.00, rounded to 2 places, which
            // is then capped by AmountLimit and raised to AmountMin, each only when that bound is
            // positive; with AmountLimit 5 the fee is 5. Math.Round uses banker's rounding, so
            // 0.125 becomes 0.12. Any other Item returns the fixed PerAmount regardless of cury.
            if ((int)dr["Item"] == 0)
            {
                dItem = Math.Round(Convert.ToDecimal(dr["Rate"]) * cury / 100, 2);
                if (dItem > Convert.ToDecimal(dr["AmountLimit"]) && Convert.ToDecimal(dr["AmountLimit"]) > 0)
                {
                    dItem = Convert.ToDecimal(dr["AmountLimit"]);
                }
                // The minimum is applied after the cap, so when AmountMin exceeds AmountLimit the
                // minimum wins.
                if (dItem < Convert.ToDecimal(dr["AmountMin"]) && Convert.ToDecimal(dr["AmountMin"]) > 0)
                {
                    dItem = Convert.ToDecimal(dr["AmountMin"]);
                }
            }
            else
            {
                dItem = Convert.ToDecimal(dr["PerAmount"]);
            }

            return dItem;
        }

        /// <summary>
        /// 是否分表
        /// </summary>
        /// <param name="EntityID"></param>
        /// <param name="bYear">开始年份</param>
        /// <param name="eYear">结束年份</param>
        /// <returns></returns>
        public static bool IsSplitTable(ObjectContext objContext, int EntityID, ref int bYear, ref int eYear)
        {
            // Looks for a record of entity 2270483 for the data entity. When one is found, its
            // Beginyear and EndYear go into the ref arguments and true is returned; otherwise both
            // stay as the caller passed them.
            EntityObject one = EntityObjectFactory.GetInstance(objContext,
                    2270483).FindFirst("DataEntityID={0}", EntityID);

            if (one != null)
            {
                eYear = (int)one.GetProperty("EndYear");
                bYear = (int)one.GetProperty("Beginyear");
                return true;
            }
            return false;
        }


        /// <summary>
        /// 生成V_表名 从数据表中获取
        /// </summary>
        /// <param name="objContext"></param>
        /// <param name="s"></param>
        /// <returns></returns>
        public static string GetViewSql(ObjectContext objContext, string s)
        {

            #region 加载数据
            // For every record of entity 2270483, rewrites references to that record's table in
            // the SQL text s to the V_ version of the name, and returns the rewritten text. The
            // matches for one table are computed once on the text as it was before that table's
            // replacements, so newlen tracks how many characters the earlier replacements added
            // and shifts each later index by that amount.
            EntityObjectList objEList = EntityObjectFactory.GetInstance(objContext,
                2270483).FindAllObjects();
            foreach (EntityObject one in objEList)
            {
                Jallevex.MetaData.DataEntity dataEntity = (Jallevex.MetaData.DataEntity)one.GetRelatedObject("DataEntityID");
                // The first pattern needs one character outside the class [^\s+AS] (whitespace, +,
                // A or S, in either case because of IgnoreCase), then whitespace, the table name
                // (optionally in brackets and followed by a closing parenthesis) and more
                // whitespace. A name after a word ending in s, as in AS alias, therefore does not
                // match.
                Regex regex = new Regex(@"[^\s+AS]\s+\[?" + dataEntity.TableName + @"\]?\)?\s+", RegexOptions.IgnoreCase);
                // The second pattern is the same reference followed directly by a join keyword or
                // ON; it is tested on a short window after each match.
                Regex regex2 = new Regex(@"[^\s+AS]\s+\[?" + dataEntity.TableName + @"\]?\s+(inner|left|cross|right|full|on)\s+", RegexOptions.IgnoreCase);

                int newlen = 0;
                foreach (Match m in regex.Matches(s))
                {
                    // The window is the match plus up to 10 more characters, clipped at the end of
                    // s.
                    if (regex2.IsMatch(s.Substring(m.Index + newlen, s.Length > m.Index + newlen + m.Length + 10 ? m.Length + 10 : s.Length - m.Index - newlen)))
                    {
                        // When a join keyword follows, the name becomes V_name as name, so later
                        // name.column references still resolve; this adds 7 characters plus the
                        // name's length (V_ is 2, " as " is 4, the trailing space 1). The whole
                        // matched segment, including its leading character, is lowercased before
                        // the replacement.
                        s = s.Substring(0, m.Index + newlen) + s.Substring(m.Index + newlen, m.Length).ToLower().Replace(dataEntity.TableName.ToLower(), "V_" + dataEntity.TableName + " as " + dataEntity.TableName + " ") + s.Substring(m.Index + newlen + m.Length);
                        //前面添加任意字符表示如果后面接了inner、left 关联条件，需要取第二个空格
                        newlen += dataEntity.TableName.Length + 7;
                    }
                    else
                    {
                        // Otherwise only V_ is prefixed, adding 2 characters: in "select * from
                        // jzA where", the segment "m jzA " becomes "m V_jzA ".
                        s = s.Substring(0, m.Index + newlen) + s.Substring(m.Index + newlen, m.Length).ToLower().Replace(dataEntity.TableName.ToLower(), "V_" + dataEntity.TableName) + s.Substring(m.Index + newlen + m.Length);
                        newlen += 2;
                    }
                }
            }
            return s;
            #endregion
        }

        /// <summary>
        /// Cuts s to at most length display units by walking its UTF-16 bytes: each low byte counts
        /// 1 and each nonzero high byte adds another 1, so ASCII characters count 1 and characters
        /// with a nonzero high byte count 2. Example: "a中" gives "a" with length 2 and "a中" with
        /// length 3.
        /// </summary>
        public static string SubstringByByte(string s, int length)
        {

            byte[] bs = System.Text.Encoding.Unicode.GetBytes(s);
            int num = 0;
            int i;
            for (i = 0; i < bs.GetLength(0) && num < length; i++)
            {
                if (i % 2 == 0)
                {
                    num++;
                }
                else
                {
                    if (bs[i] > 0)
                    {
                        num++;
                    }
                }
            }

            // Stopping at an odd index means the last character was counted only by its low byte,
            // and that already reached length. If its high byte is nonzero the character would
            // need 2 units, so it is dropped; if the high byte is zero it counts just 1, so it is
            // kept whole.
            if (i % 2 == 1)
            {
                if (bs[i] > 0)
                    i--;
                else
                    i++;
            }
            return System.Text.Encoding.Unicode.GetString(bs, 0, i);
        }


        /// <summary>
        /// 获取Unix时间戳
        /// </summary>
        public static long GetTimeStamp()
        {
            // Returns milliseconds since the Unix epoch in UTC, so a moment 1.5 seconds past the
            // epoch gives 1500; UnixTimestampToDateTime expects seconds, so divide by 1000 before
            // passing this value there.
            long timeStamp = Convert.ToInt64((DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0)).TotalMilliseconds);
            return timeStamp;
        }

        public static string GetJallevexPayUrl(ObjectContext objContext)
        {
            // Returns the Value of record 669 of entity 414, or "" when that record is missing.
            EntityObject one = EntityObjectFactory.GetInstance(objContext, 414).FindObject(669);

            if (one == null)
            {
                return "";
            }
            else
            {
                return one.GetProperty("Value").ToString();
            }
        }

        /// <summary>
        /// Maps organisation ID to a merchant-account EntityObject; it is filled by
        /// GetAllKFTOrgMerAccountID and rebuilt only while empty.
        /// </summary>
        private static Hashtable _htOrgMerchantKFT = new Hashtable();
        /// <summary>
        /// Loads entity 2274787 records with a non-empty CustomerNumber and BillType 1, keyed by
        /// OrganizationID, then adds each child record of entity 2274792 that has a non-empty
        /// CustomerNumber under its own OrganizationID. Children are written after their parent, so
        /// a child with the same OrganizationID replaces the parent. An empty result is not cached
        /// and is queried again on every call. The returned Hashtable is the shared cache itself,
        /// so a caller's changes reach every later caller.
        /// </summary>
        public static Hashtable GetAllKFTOrgMerAccountID(ObjectContext objContext)
        {
            if (_htOrgMerchantKFT == null || _htOrgMerchantKFT.Count == 0)
            {
                _htOrgMerchantKFT = new Hashtable();
                EntityObjectFactory objFactory = EntityObjectFactory.GetInstance(objContext, 2274787);
                objFactory.IsGetNoDataAccess = true;
                FetchSpecification fetchSpec = new FetchSpecification(objFactory.EntityMap);
                fetchSpec.Qualifier = new AndQualifier(new ColumnQualifier("CustomerNumber", new NotEqualPredicate("")),
                    new ColumnQualifier("BillType", new EqualsPredicate(1)));
                EntityObjectList objOrgMers = objFactory.Find(fetchSpec); //获取机构商户账号信息
                if (objOrgMers != null && objOrgMers.Count > 0)
                {
                    foreach (EntityObject eoOrgMer in objOrgMers)
                    {
                        //单位本身账户
                        _htOrgMerchantKFT[Convert.ToInt32(eoOrgMer.GetProperty("OrganizationID"))] = eoOrgMer;
                        // The child records are read per parent, so each parent with children
                        // costs one more fetch while the cache is being built.
                        EntityObjectList subEntityObjectList = eoOrgMer.GetChildEntityObjects(2274792);
                        if (subEntityObjectList != null && subEntityObjectList.Count > 0)
                        {
                            foreach (EntityObject one in subEntityObjectList)
                            {
                                if (!string.IsNullOrEmpty(one.GetProperty("CustomerNumber").ToString()))
                                {
                                    _htOrgMerchantKFT[Convert.ToInt32(one.GetProperty("OrganizationID"))] = one;
                                }
                            }
                        }
                    }
                }
            }

            return _htOrgMerchantKFT;
        }

        private static Hashtable _htOrgCustomerNumberKFT = new Hashtable();
        /// <summary>
        /// Groups payment-method records of entity 2274101 whose PortType is one of the three
        /// listed values and whose CustomerNumber is non-empty into lists keyed by CustomerNumber;
        /// several organisations that share one number end up in the same list. Like the merchant
        /// cache, it is built only while empty and returned by reference.
        /// </summary>
        public static Hashtable GetAllKFTOrgCustomerNumber(ObjectContext objContext)
        {
            if (_htOrgCustomerNumberKFT == null || _htOrgCustomerNumberKFT.Count == 0)
            {
                _htOrgCustomerNumberKFT = new Hashtable();
                EntityObjectFactory objFactory = EntityObjectFactory.GetInstance(objContext, 2274101);
                objFactory.IsGetNoDataAccess = true;
                FetchSpecification fetchSpec = new FetchSpecification(objFactory.EntityMap);
                fetchSpec.Qualifier = new AndQualifier(new OrQualifier(new ColumnQualifier("PortType", new EqualsPredicate("UnionPay")),
                        new ColumnQualifier("PortType", new EqualsPredicate("GDRC")),
                        new ColumnQualifier("PortType", new EqualsPredicate("KFTPay"))),
                        new ColumnQualifier("CustomerNumber", new NotEqualPredicate("")));

                EntityObjectList omPaymentMethods = objFactory.Find(fetchSpec); //获取机构商户账号信息
                if (omPaymentMethods != null && omPaymentMethods.Count > 0)
                {
                    foreach (EntityObject one in omPaymentMethods)
                    {
                        // Keys are the CustomerNumber text exactly as stored, so numbers that
                        // differ only in case or surrounding spaces form separate lists.
                        string customerNumber = one.GetProperty("CustomerNumber").ToString();

                        List<EntityObject> lst = null;
                        if (_htOrgCustomerNumberKFT.ContainsKey(customerNumber))
                        {
                            lst = _htOrgCustomerNumberKFT[customerNumber] as List<EntityObject>;
                        }
                        else
                        {
                            lst = new List<EntityObject>();
                        }

                        // Contains stops the same object from being added to a list twice.
                        if (!lst.Contains(one))
                        {
                            lst.Add(one);
                            _htOrgCustomerNumberKFT[customerNumber] = lst;
                        }
                    }
                }
            }

            return _htOrgCustomerNumberKFT;
        }

        /// <summary>
        /// Builds a fresh, uncached Hashtable keyed by CustomerNumber: each parent record first,
        /// then its children that have a non-empty number, so a later record with the same number
        /// replaces an earlier one. Unlike GetAllKFTOrgMerAccountID, it leaves IsGetNoDataAccess at
        /// its default.
        /// </summary>
        public static Hashtable GetAllKFTMerchantOrg(ObjectContext objContext)
        {
            Hashtable _ht = new Hashtable();

            EntityObjectFactory objFactory = EntityObjectFactory.GetInstance(objContext, 2274787);
            FetchSpecification fetchSpec = new FetchSpecification(objFactory.EntityMap);
            fetchSpec.Qualifier = new AndQualifier(
                new ColumnQualifier("CustomerNumber", new NotEqualPredicate("")),
                new ColumnQualifier("BillType", new EqualsPredicate(1)));
            EntityObjectList objOrgMers = objFactory.Find(fetchSpec); //获取机构商户账号信息
            if (objOrgMers != null && objOrgMers.Count > 0)
            {
                foreach (EntityObject eoOrgMer in objOrgMers)
                {
                    string customerNumber = eoOrgMer.GetProperty("CustomerNumber").ToString();
                    _ht[customerNumber] = eoOrgMer;
                    EntityObjectList subEntityObjectList = eoOrgMer.GetChildEntityObjects(2274792);
                    if (subEntityObjectList != null && subEntityObjectList.Count > 0)
                    {
                        foreach (EntityObject one in subEntityObjectList)
                        {
                            customerNumber = one.GetProperty("CustomerNumber").ToString();
                            if (!string.IsNullOrEmpty(customerNumber))
                            {
                                _ht[customerNumber] = one;
                            }
                        }
                    }
                }
            }
            return _ht;
        }

        public static string GetThirdIdByJallevexID(ObjectContext objCtx, int entityId, int billId)
        {
            // Looks up the mapping record of entity 2275581 by RefID and EntityID and returns its
            // ThirdId, or "" when none exists.
            EntityObject objRef = EntityObjectFactory.GetInstance(objCtx, 2275581).FindFirst("RefID={0} and EntityID={1}", billId, entityId);

            if (objRef == null)
            {
                return "";
            }
            else
            {
                return objRef.GetProperty("ThirdId").ToString();
            }
        }

        /// <summary>
        /// fileType：.jpg
        /// </summary>
        /// <param name="fileType"></param>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static string FileToBase64(string fileType, string filePath, byte[] data)
        {
            // Uses data when it is not null and reads filePath only otherwise. With neither, or
            // with an extension the switch does not list, the result is "". fileType is matched
            // after its dots are removed and it is lowercased, so ".PNG" gives
            // data:image/png;base64, followed by the content.
            string strbaser64 = "";
            if (data != null)
            {
                strbaser64 = Convert.ToBase64String(data);
            }
            else if (File.Exists(filePath))
            {
                // The whole file is read with one Read call into a buffer sized to the file's
                // length.
                FileStream filestream = new FileStream(filePath, FileMode.Open);
                byte[] arr = new byte[filestream.Length];
                filestream.Read(arr, 0, (int)arr.Length);
                strbaser64 = Convert.ToBase64String(arr);
                filestream.Close();
            }



            string contentType = "";
            if (strbaser64 != "")
            {
                // The content type is chosen only when there is content, so an empty file and an
                // unknown extension both end in the "" return below.
                switch (fileType.Replace(".", "").ToLower())
                {
                    case "bmp":
                        contentType = "image/bmp";
                        break;
                    case "doc":
                        contentType = "application/msword";
                        break;
                    case "docx":
                        contentType = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
                        break;
                    case "jpg":
                    case "jpeg":
                        contentType = "image/jpeg";
                        break;
                    case "pdf":
                        contentType = "application/pdf";
                        break;
                    case "png":
                        contentType = "image/png";
                        break;
                    case "rar":
                        contentType = "application/x-rar-compressed";
                        break;
                    case "txt":
                        contentType = "text/plain";
                        break;
                    case "xls":
                        contentType = "application/vnd.ms-excel";
                        break;
                    case "xlsx":
                        contentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                        break;
                    case "zip":
                        contentType = "application/zip";
                        break;
                    default:
                        break;
                }
            }

            if (contentType == "")
            {
                return "";
            }
            return "data:" + contentType + ";base64," + strbaser64;
        }

        public static DateTime UnixTimestampToDateTime(long timeStamp)
        {
            // timeStamp is seconds since the Unix epoch; it is added to a UTC origin and returned
            // as local time, so a millisecond value from GetTimeStamp would land far in the
            // future.
            DateTime origin = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            origin = origin.AddSeconds((double)timeStamp);
            return origin.ToLocalTime();//回到本地时间  
        }
    }
}
