// Stand-in for the host platform's common services: its log helper (Jallevex.Common.Log), its
// system profiles (Jallevex.BusinessObject), its timer contract (Jallevex.Common) and the
// account-set list (Jallevex.RemoteObject, Jallevex.BaseSystem.BaseInfo.PropsStr).
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Jallevex.Common.Base;
using Jallevex.Core;
using Jallevex.DAL;
using Jallevex.Host;

namespace Jallevex.Common.Log
{
    public static class LogHelper
    {
        /// <summary>Appends the text, with the time, to logs/&lt;name&gt;.log under the base directory.</summary>
        public static void Write(string name, string text)
        {
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, name + ".log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text + Environment.NewLine);
        }

        /// <summary>Appends the text to the platform's general log (logs/Log.log).</summary>
        public static void Write(string text)
        {
            Write("Log", text);
        }

        public static void Write(string name, string title, string text)
        {
            Write(name, title + " " + text);
        }
    }
}

namespace Jallevex.Common
{
    /// <summary>The platform's scheduled job: it calls PlayFunction with the account sets to run for.</summary>
    public interface ITimerService
    {
        void PlayFunction(List<int> actsetList);
    }
}

namespace Jallevex.Common.Constant
{
    /// <summary>Log types of the platform's interface log.</summary>
    public static class LogLevelConstant
    {
        public const int dataflow = 7;
    }
}

namespace Jallevex.BusinessObject
{
    public static class SystemProfile
    {
        /// <summary>The profile's value for the organisation, else its general value, else null.</summary>
        public static object GetSystemProfileValueByID(ObjectContext context, int id, int orgID)
        {
            return HostData.Profile(id, orgID);
        }

        public static object GetSystemProfileValueByID(ObjectContext context, int id)
        {
            return HostData.Profile(id, null);
        }
    }

    public enum TaxType
    {
        Tax = 1
    }

    public enum TaxpayerType
    {
        General = 1
    }
}

namespace Jallevex.RemoteObject
{
    public class ActObject
    {
        /// <summary>The account sets, one row each, as the host store holds them.</summary>
        public DataSet GetActList()
        {
            var ds = new DataSet();
            ds.Tables.Add(SqlNativeQuery.ToTable(HostData.Actsets));
            return ds;
        }
    }
}

namespace Jallevex.BaseSystem.BaseInfo.PropsStr
{
    public class PropsStr
    {
        /// <summary>The plain connection string of the account set; empty when there is no such set.</summary>
        public string GetActSetPropsStr(string name, int actID)
        {
            var row = HostData.Actsets.FirstOrDefault(a => a.TryGetValue("ID", out object id) && Convert.ToInt32(id) == actID);
            if (row == null) return "";
            var des = new EncryptTripleDes();
            return "Data Source=" + des.Decrypt((string)row["DBServerName"]) + ";Initial Catalog=" + row["ActsetDBName"]
                + ";User ID=" + des.Decrypt((string)row["LoginUserName"]) + ";Password=" + des.Decrypt((string)row["LoginPwd"]) + ";";
        }
    }
}
