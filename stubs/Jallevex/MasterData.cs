// Stand-in for the host platform's parts that the master-data, base-data and notice jobs of the
// plug-in name: the business-object enumerations (Jallevex.BusinessObject.Enumerations), the ORM's
// global cache (Jallevex.Core.GlobalCache; the stand-in keeps no cache), the account-set register
// (Jallevex.BaseSystem.Data.ActSet, read from the platform's SQL Server), the property-management
// module's WeChat notice (Jallevex.PropertyManageMent.Data.MobileApplication.NoteCheckData), which
// keeps each call in the statements and answers from the store's query entries, and the commands of
// a base-data record's external command (Jallevex.Runtime.BusiLogic.ExternalCmdType).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Jallevex.Core;
using Jallevex.Host;
using Newtonsoft.Json;

namespace Jallevex.BusinessObject
{
    public static class Enumerations
    {
        /// <summary>Entity IDs of the business objects the master-data interface reads and writes.</summary>
        public enum Enum_EntityID
        {
            CommunityInformationDefine_HE = 207,
            HBuildDefine_HE = 240,
            OrganizationDefine_HE = 392,
            BasSysPortsCheckReport_HE = 419,
            Accessories_2010 = 593,
            Accessories_Entry_2010 = 597,
            HBuildTempData_HE = 2279900,
            SysInfoForm_Temp_2010 = 2279901
        }

        /// <summary>How a master record changed: new, edited, deleted.</summary>
        public enum Enum_CommitStatus
        {
            commit_new = 1,
            commit_edit = 2,
            commit_del = 3
        }
    }
}

namespace Jallevex.Core
{
    /// <summary>The ORM's process-wide entity cache; the stand-in reads the store every time, so there is nothing to mark or refresh.</summary>
    public static class GlobalCache
    {
        public static void AddDirtyEntity(EntityMap map, ObjectContext context)
        {
        }

        public static void Refresh(EntityMap map, ObjectContext context)
        {
        }
    }
}

namespace Jallevex.BaseSystem.Data.ActSet
{
    /// <summary>The platform's register of account sets, on its SQL Server.</summary>
    public class ActSetInfo
    {
        /// <summary>
        /// The register's rows for the account-set database (ActSetNum, ...), read on the SQL Server
        /// of the account set whose connection the GUID names (else the first one); null when there
        /// is no account set.
        /// </summary>
        public SqlDataReader GetByDBGuid(string dbGuid)
        {
            var props = new Jallevex.BaseSystem.BaseInfo.PropsStr.PropsStr();
            List<string> connections = HostData.Actsets.Select(a => props.GetActSetPropsStr("", Convert.ToInt32(a["ID"]))).Where(c => c != "").ToList();
            if (connections.Count == 0) return null;
            string plain = "";
            try { plain = new Jallevex.Common.Base.EncryptTripleDes().Decrypt(dbGuid); }
            catch (FormatException) { }
            catch (System.Security.Cryptography.CryptographicException) { }
            string connection = connections.FirstOrDefault(c => plain.StartsWith(c)) ?? connections[0];
            var conn = new SqlConnection(connection);
            conn.Open();
            var cmd = new SqlCommand("select ActSetNum, ActSetName from jzActSetInfo where DBGuid=@DBGuid", conn);
            cmd.Parameters.AddWithValue("@DBGuid", dbGuid ?? "");
            return cmd.ExecuteReader(CommandBehavior.CloseConnection);
        }
    }
}

namespace Jallevex.PropertyManageMent.Data.MobileApplication
{
    /// <summary>The property-management module's mobile notices, which the plug-in reaches through the platform's remote call.</summary>
    public class NoteCheckData
    {
        public ObjectContext Context { get; set; }

        /// <summary>
        /// Pushes the notices to the customers' WeChat: the call is kept in the statements (message
        /// ID, company number, source entity and the notices as JSON) and answered with the first row
        /// of the matching query entry as JSON; no entry answers null.
        /// </summary>
        public string PusWeChatMsg(int msgID, string companyNumber, IList messages, int linksID)
        {
            var parameters = new Dictionary<string, object> { { "MsgID", msgID }, { "CompanyNumber", companyNumber ?? "" }, { "LinksID", linksID }, { "Count", messages == null ? 0 : messages.Count } };
            QueryAnswer answer = HostData.Answer("NoteCheckData.PusWeChatMsg " + JsonConvert.SerializeObject(messages), parameters);
            if (answer == null || answer.Rows.Count == 0) return null;
            return JsonConvert.SerializeObject(answer.Rows[0]);
        }
    }
}

namespace Jallevex.Runtime.BusiLogic
{
    /// <summary>The commands the platform runs on a base-data record's external command (IExternalCmd CmdType).</summary>
    public enum ExternalCmdType
    {
        ADD = 1,
        ENABLE = 2,
        FORBIDDEN = 3,
        DELETE = 4,
        EDIT = 5,
        SYNC = 6
    }
}
