using System.Linq;
using Jallevex.Host;
using JallevexHost;
using Xunit;

namespace Jallevex.ExtendPort.Data.Tests
{
    /// <summary>The host store is process-wide, so the tests that use it run one at a time.</summary>
    [CollectionDefinition("host", DisableParallelization = true)]
    public class HostCollection
    {
    }

    public static class Host
    {
        /// <summary>Loads the data into the host store and returns the platform the start uses.</summary>
        public static Platform Load(string json)
        {
            HostData.LoadJson(json.Replace('\'', '"'));
            return new Platform();
        }

        static SqlServerStandIn.TdsServer sqlServer;

        /// <summary>
        /// The account set 1 on the SQL Server stand-in, which this test process starts once: the
        /// plug-in caches the account-set list for the process, so every test gives the same one.
        /// </summary>
        public static string Actset()
        {
            if (sqlServer == null) sqlServer = new SqlServerStandIn.TdsServer(0);
            var des = new Jallevex.Common.Base.EncryptTripleDes();
            return string.Format("[ {{ 'ID': 1, 'ActsetDBName': 'demo', 'LoginType': 1, 'DBServerName': '{0}', 'LoginUserName': '{1}', 'LoginPwd': '{2}' }} ]",
                des.Encrypt("127.0.0.1," + sqlServer.Port), des.Encrypt("sa"), des.Encrypt("StandIn#1"));
        }
    }
}
