/*
 * Runs as a timer service that builds a data context for the first account set it is given, using
 * a stored, encrypted connection. It then makes three sync steps in a fixed order: material
 * groups, material records, then an order header with a detail line. Each step first refreshes a
 * token kept in a static table, then looks for an existing record and writes a new one only when
 * none is found, saving through the shared context. Connection data comes from a list of account
 * sets loaded once and then kept in a static field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Jallevex.Core;
using Jallevex.Common;
using Jallevex.Common.Base;
using System.Data;
using System.Collections;

using System.IO;
using System.Net;
using System.Data.SqlClient;
using Newtonsoft.Json;
namespace Jallevex.ExtendPort.Data.Timer
{
    /// <summary>
    /// 物料同步
    /// 1、物料大类 645
    /// 2、物料 642
    /// 3、商品订单 2270086
    /// </summary>
    public  class djhSynMaterialTimer : ITimerService
    {
        /// <summary>
        /// Set by PlayFunction and read by every sync step, it keeps its value across calls. An
        /// empty list reuses the context from an earlier run, and a failed lookup leaves null.
        /// </summary>
        protected ObjectContext objContext;
        /// <summary>
        /// Because the lock is per instance, it orders the runs made on this object; other
        /// instances take their own lock.
        /// </summary>
        private Hashtable htlock = new Hashtable();
        private List<string> OrgId = new List<string>();
        public void PlayFunction(List<int> actsetList)
        {
            // Only the first account set ID is used; for example, a list of 3 and 7 builds the
            // context for 3 alone.
            if (actsetList.Count > 0)
            {
                int _actid = actsetList[0];
                objContext = ObjContext(_actid.ToString());
            }
            if (objContext != null)
            {
                lock (htlock)
                {

                    // The three steps share one context and run in this order, and an exception in
                    // one stops the rest of this run.
                    SynMaterialGroup();
                    SynMaterialInfo();
                    SynOrderInfo();
                }

            }
        }


        #region 数据源
        /// <summary>
        /// Filled on the first GetConnectionString call and kept in a static field that this class
        /// never reloads.
        /// </summary>
        private static DataSet _ds = null;

        private static EncryptTripleDes _encry = new EncryptTripleDes();
        //存储金蝶token的内存
        public static Hashtable TokenHash = new Hashtable();
        #endregion
        #region 开始推送
        /// <summary>
        /// 模拟登录获取token，加强到Hashtable<string, string>存储
        /// </summary>
        public void getToken()
        {
            // Stores the token with an expiry 20 hours ahead. Every sync step calls this again
            // once that time has passed or either key is missing.
            TokenHash["Token"] = "123455";//token值为123455
            TokenHash["Date"] = DateTime.Now.AddHours(20);
        }
        #endregion


        /// <summary>
        /// 同步物料分组
        /// </summary>
        public void SynMaterialGroup()
        {
            if (TokenHash.ContainsKey("Date") && TokenHash.ContainsKey("Token"))
            {
                // The expiry is read back by parsing its string form; for example, a token stored
                // at 09:00 is renewed on the first check after 05:00 the next day.
                if (DateTime.Now > DateTime.Parse(TokenHash["Date"].ToString()))
                {
                    this.getToken();
                }
            }
            else
            {
                this.getToken();
            }
            //同步物料分组过来要检索是否有已经存在的
            EntityObjectFactory objInstance = EntityObjectFactory.GetInstance(objContext, 645);
            //2、查询
            EntityObjectList lst = objInstance.Find(" Name={0} ", new object[] { "" });
            //5、获取
            if (lst != null)
            {
                // A match ends the run; the new record below is created only when none exists.
                int i = lst.Count;
                if (i > 0) return;
            }
            EntityObject eo = objInstance.CreateObject();
            eo.SetProperty("Name", "");
            eo.SetProperty("Number", "");
            eo.SetProperty("ParentID", "0");
            eo.SetProperty("Level", "1");
            eo.SetProperty("IsDetail", "0");
            eo.SetProperty("PurchCycle", "0");
            objContext.SaveChanges();

        }

        /// <summary>
        /// 同步物料档案
        /// </summary>
        public void SynMaterialInfo()
        {
            if (TokenHash.ContainsKey("Date") && TokenHash.ContainsKey("Token"))
            {
                if (DateTime.Now > DateTime.Parse(TokenHash["Date"].ToString()))
                {
                    this.getToken();
                }
            }
            else
            {
                this.getToken();
            }
            //同步物料档案过来要检索是否有已经存在的
            EntityObjectFactory objInstance = EntityObjectFactory.GetInstance(objContext, 642);
            //2、查询
            EntityObjectList lst = objInstance.Find(" Number={0} ", new object[] { "物料档案Number" });
            //5、获取
            if (lst != null && lst.Count > 0)
            {
                // Appends today's date as eight digits in yyyyMMdd form to the Name and Number of
                // the first match only. A Number of M1 becomes M1 followed by those eight digits;
                // other matches stay as they are.
                lst[0].SetProperty("Name", lst[0].GetProperty("Name") + DateTime.Now.ToString("yyyyMMdd"));
                lst[0].SetProperty("Number", lst[0].GetProperty("Number") + DateTime.Now.ToString("yyyyMMdd"));
            }
            // As for the groups and orders, the blank record is created only when none exists.
            if (objInstance.FindFirst(" Number={0} ", "") != null) return;
            EntityObject eo = objInstance.CreateObject();
            eo.SetProperty("Name", "");
            eo.SetProperty("Number", "");
            eo.SetProperty("MaterialGroupID", "");
            eo.SetProperty("Model", "");
            eo.SetProperty("Price", "");
            eo.SetProperty("Unit", "");
            eo.SetProperty("PArea", "");
            objContext.SaveChanges();

        }

        /// <summary>
        /// 同步商品订单信息
        /// </summary>
        public void SynOrderInfo()
        {
            if (TokenHash.ContainsKey("Date") && TokenHash.ContainsKey("Token"))
            {
                if (DateTime.Now > DateTime.Parse(TokenHash["Date"].ToString()))
                {
                    this.getToken();
                }
            }
            else
            {
                this.getToken();
            }
            //同步商品订单过来要检索是否有已经存在的
            EntityObjectFactory objInstance = EntityObjectFactory.GetInstance(objContext, 2270086);
            //2、查询
            EntityObjectList lst = objInstance.Find(" BillNo={0} ", new object[] { "" });
            //5、获取
            if (lst != null)
            {
                int i = lst.Count;
                if (i > 0) return;
            }
            EntityObject eo = objInstance.CreateObject();
            eo.SetProperty("BillNo", "");
            eo.SetProperty("MaterialID", "");
            eo.SetProperty("CurQty", "0");
            eo.SetProperty("TaxPrice", "1");
            eo.SetProperty("NottaxPrice", "0");
            eo.SetProperty("TaxRate", "0");
            eo.SetProperty("Amount", "0");
            eo.SetProperty("NotAmount", "0");

            EntityObjectFactory objInstance2 = EntityObjectFactory.GetInstance(objContext, 2270088);
            EntityObject eo2 = objInstance2.CreateObject();
            // Links the detail to the header through the header's PrimaryKeyValue as read at this
            // point, before the single SaveChanges call below writes both.
            eo2.SetProperty("PurchaseOrderID", eo.PrimaryKeyValue);
            eo2.SetProperty("", "");
            eo2.SetProperty("", "");
            eo2.SetProperty("", "");
            eo2.SetProperty("", "");
            eo2.SetProperty("", "");

            objContext.SaveChanges();

        }

        #region<终极版手工打造Content从数据库的actset中取连接字符串>

        //根据账套ID得到dataset最后返回一个限定的数据库的连接对象
        private ObjectContext ObjContext(string actsetID)
        {
            // An empty result, which means the ID matched no row or several rows, makes this
            // return null, and PlayFunction then runs nothing.
            string connectionString = GetConnectionString(actsetID);
            if (!string.IsNullOrEmpty(connectionString))
            {
                ObjectContext objectContext = new ObjectContext(new DAL.SqlDataStore());
                // Joins the connection string and the user ID with a vertical tab before
                // encryption; for example, user ID 5 gives the connection string, then a vertical
                // tab, then 5.
                objectContext.ConnectionString = _encry.Encrypt(connectionString + "\v" + GetUserID(Convert.ToInt32(actsetID)));
                JallevexOperationLog.LoadOperationLogConfig(new DAL.SqlNativeQuery(), objectContext);
                return objectContext;
            }
            return null;
        }


        //<summary>
        //获取推送数据操作的UserID
        //</summary>
        //<param name="ActID"></param>
        //<returns></returns>
        private int GetUserID(int ActID)
        {
            // Reads a separate connection string from the account-set properties. An empty one
            // throws, and so does finding no user, so ObjContext then fails instead of returning
            // null.
            string _sActsetConn = new BaseSystem.BaseInfo.PropsStr.PropsStr().GetActSetPropsStr("", ActID);
            if (_sActsetConn == "") { throw new Exception("账套管理配置未设置"); }
            int UserID = 0;
            using (SqlConnection connection = new SqlConnection(_sActsetConn))
            {
                connection.Open();
                DataTable dt = new DataTable();
                // Picks the lowest SysUserID that holds role 1 and whose user is not forbidden.
                // The Forbidden test in WHERE drops rows with no matching user, so only matched
                // users remain.
                SqlDataAdapter da = new SqlDataAdapter("select Top 1 a.SysUserID from jzUserRole a left join jzSysUser s on a.SysUserID=s.id where a.SysRoleID=1 and s.Forbidden=0 order by SysUserID", connection);
                da.Fill(dt);
                connection.Close();
                if (dt.Rows.Count == 0) { throw new Exception("找不到超级角色对应的用户，请检查用户配置"); }
                // The cast needs the column to come back as an int; any other numeric type throws
                // here.
                UserID = (int)dt.Rows[0][0];
            }
            return UserID;
        }

        private string GetConnectionString(string _actsetID)
        {
            if (_ds == null)
            {
                RemoteObject.ActObject _act = new RemoteObject.ActObject();
                _ds = _act.GetActList();
            }
            // Matches on the ID column as text. Exactly one row must match; zero rows or
            // duplicates give an empty string.
            DataRow[] rows = _ds.Tables[0].Select(string.Format("ID='{0}'", _actsetID));
            if (rows.Length == 1)
            {
                DataRow dr = rows[0];
                string _dbname, _ip, _loginname, _pwd;
                StringBuilder _sbConString = new StringBuilder("Persist Security Info=False");
                // Server, login name and password are stored encrypted and are decrypted here; the
                // database name is read as stored.
                _ip = _encry.Decrypt(dr["DBServerName"].ToString());
                _loginname = _encry.Decrypt(dr["LoginUserName"].ToString());
                _pwd = _encry.Decrypt(dr["LoginPwd"].ToString());
                _dbname = dr["ActsetDBName"].ToString();
                // LoginType 0 uses Windows authentication and leaves out the decrypted login and
                // password; for example, database A on server S yields Persist Security
                // Info=False;Initial Catalog=A;Data Source=S;Integrated Security=SSPI;. Any other
                // value adds User ID and Password instead.
                if (Convert.ToInt32(dr["LoginType"]) == 0)
                {
                    _sbConString.Append(";Initial Catalog=" + _dbname + ";Data Source=" + _ip);
                    _sbConString.Append(";Integrated Security=SSPI;");
                }
                else
                {
                    _sbConString.Append(";User ID=" + _loginname);
                    _sbConString.Append(";Password=" + _pwd);
                    _sbConString.Append(";Initial Catalog=" + _dbname + ";Data Source=" + _ip + ";");
                }
                return _sbConString.ToString();
            }
            else
            {
                return string.Empty;
            }
        }
        #endregion

        #region <推送、请求数据>
        /// <summary>  
        /// 推送数据请求 </summary>  
        /// <param name="url">请求URL</param>  
        /// <param name="Parame">请求json字符串</param>  
        /// <param name="Method">请求类型默认POST</param>  
        /// <param name="ContenType">请求文件类型默认application/json</param>  
        public string PostRequest(string url, string Parame, string Method = "POST", string ContenType = "application/json")
        {
            try
            {
                //创建连接
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                //设置请求文件类型
                request.ContentType = ContenType;
                request.Method = Method;
                // Only POST writes a body, encoded as UTF-8 with ContentLength set to its byte
                // count; other methods send no body and ignore Parame.
                if (Method == "POST")
                {
                    //写入请求参数
                    byte[] bytes = System.Text.Encoding.UTF8.GetBytes(Parame);
                    //设置长度
                    request.ContentLength = bytes.Length;
                    Stream stream = request.GetRequestStream();
                    //写入请求编码
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Close();
                }
                // Three outcomes all come back as a string: the response body, the body of an
                // error response, or an exception message. Callers cannot tell success from
                // failure by the return value alone.
                try
                {
                    //获取响应流
                    return new StreamReader(request.GetResponse().GetResponseStream(), System.Text.Encoding.UTF8).ReadToEnd();
                }
                catch (WebException ex)
                {
                    using (WebResponse response = ex.Response)
                    {
                        // When the failure carries no response, the null reaches GetResponseStream
                        // and throws, and the outer catch returns that exception's message.
                        return new StreamReader((response as HttpWebResponse).GetResponseStream(), System.Text.Encoding.UTF8).ReadToEnd();
                    }
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
        #endregion
    }
}
