/*
 * Exercises sign-in through ExtendLoginPort and account pulls through ExtendUserPort on login.json
 * data. Login returns an integer code: 0 admits the user and records a ticket in Host.SignIn,
 * while negative codes carry the sign-in service's refusals. GetAccounts reads Host.Accounts,
 * writes users into entity 38 under a group user numbered GD and marks each account confirmed, so
 * a pull with nothing unconfirmed returns a failure text. The timer test runs the same pull
 * through GetGDAccountTimer and checks the operation log it writes.
 */
using System.Collections.Generic;
using System.Linq;
using Jallevex.Host;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Jallevex.ExtendPort.Data.Tests
{
    /// <summary>GD sign-in (ExtendLoginPort) and the accounts pulled from the GD directory (stubs/Host/data/login.json).</summary>
    [Collection("host")]
    public class LoginTests
    {
        const string Login = "Jallevex.ExtendPort.Data.ExtendLoginPort";
        const string Users = "Jallevex.ExtendPort.Data.ExtendUserPort";

        /// <summary>
        /// SingleOrDefault returns null when no user has the number, so callers can assert NotNull;
        /// two matches still throw.
        /// </summary>
        static Dictionary<string, object> User(string number) { return HostData.Entities[38].Rows.SingleOrDefault(r => (string)r["Number"] == number); }

        [Fact]
        public void TheRightPasswordOfAnActiveUserLetsItIn()
        {
            var platform = Host.LoadData("login.json");
            Assert.Equal(0, platform.Login(Login, "zhangsan", "Zs#2024"));
            Assert.Equal("ST-0001-zhangsan", Host.SignIn.Tickets.Single());
        }

        [Fact]
        public void TheServicesRefusalsBecomeTheLoginCodes()
        {
            var platform = Host.LoadData("login.json");
            // -1 for an unknown name and -2 and -27 for two users the data refuses; with
            // MaxFailures of n, the first n-1 wrong passwords give -26 and the n-th gives -25,
            // after which even the right password gets -27.
            Assert.Equal(-1, platform.Login(Login, "nobody", "x"));
            Assert.Equal(-2, platform.Login(Login, "lisi", "Ls#2024"));
            Assert.Equal(-27, platform.Login(Login, "wangwu", "Ww#2024"));
            for (int i = 1; i < ServiceStandIns.GdSignInService.MaxFailures; i++)
                Assert.Equal(-26, platform.Login(Login, "zhangsan", "wrong"));
            Assert.Equal(-25, platform.Login(Login, "zhangsan", "wrong"));
            Assert.Equal(-27, platform.Login(Login, "zhangsan", "Zs#2024"));
            // No attempt in this test succeeded, so no ticket was issued.
            Assert.Empty(Host.SignIn.Tickets);
        }

        [Fact]
        public void PulledAccountsBecomeUsersOfTheGroupAndAreConfirmed()
        {
            var platform = Host.LoadData("login.json");
            string result = (string)platform.Call(Users, "GetAccounts", new string[0]);

            // The result text lists each pulled account by code and name.
            Assert.Contains("代码:GD0001,名称：赵敏", result);
            var group = User("GD");
            // The group user is created with number GD and flagged as a group, and new accounts go
            // under it through ParentID.
            Assert.Equal(new object[] { "广电同步用户", true }, new[] { group["Name"], group["isGroup"] });
            var added = User("GD0001");
            Assert.Equal(new object[] { "赵敏", group["ID"], "E0001", true }, new[] { added["Name"], added["ParentID"], added["OutUser"], added["isOutCheck"] });
            // An existing user keeps its place and takes the employee ID.
            var existing = User("GD0002");
            Assert.Equal(new object[] { null, "E0002", true }, new[] { existing["ParentID"], existing["OutUser"], existing["isOutCheck"] });
            Assert.All(Host.Accounts.Accounts, a => Assert.True(a.Confirmed));

            // Every account is now confirmed, so a second pull finds none and returns this failure
            // text.
            Assert.Equal("获取用户账号失败：没有返回相应账号信息", platform.Call(Users, "GetAccounts", new string[0]));
        }

        [Fact]
        public void AnAccountChangedInTheDirectoryIsPulledAgainIntoItsUser()
        {
            var platform = Host.LoadData("login.json");
            platform.Call(Users, "GetAccounts", new string[0]);
            // Changing the employee ID and clearing Confirmed makes the directory offer GD0001
            // again on the next pull.
            var account = Host.Accounts.Accounts.Single(a => a.OprId == "GD0001");
            account.EmplId = "E0101";
            account.Confirmed = false;

            platform.Call(Users, "GetAccounts", new string[0]);
            Assert.Equal("E0101", User("GD0001")["OutUser"]);
            // The second pull updates the existing row instead of adding one.
            Assert.Single(HostData.Entities[38].Rows, r => (string)r["Number"] == "GD0001");
            Assert.Equal(1, platform.Call(Users, "IsGetAccount", new string[0]));
        }

        [Fact]
        public void TheTimerPullsTheAccountsAndLogsTheOutcome()
        {
            Host.LoadData("login.json");
            Host.UseActset();
            new JallevexHost.Platform().Timer("Jallevex.ExtendPort.Data.GetGDAccountTimer", new List<int> { 1 });

            Assert.NotNull(User("GD0001"));
            // Single throws unless exactly one statement starting with OperationLog was written.
            string log = HostData.Statements.Select(s => s.Text).Single(t => t.StartsWith("OperationLog"));
            Assert.StartsWith("OperationLog SyncBalancePlatform user 1 ", log);
            // CRLF is folded to LF so the check does not depend on the log's newline; the body
            // lists each pulled account and then the outcome.
            Assert.EndsWith("获取账号：\n代码:GD0001,名称：赵敏\n代码:GD0002,名称：钱进\n成功\n", log.Replace("\r\n", "\n"));
        }
    }
}
