using System.Collections.Generic;
using System.Linq;
using Jallevex.Host;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Jallevex.ExtendPort.Data.Tests
{
    /// <summary>
    /// Staff sent to the master-data ESB (stubs/Host/data/masterdata.json): saving a staff record
    /// queues a transfer task (entity 2275438) when profile 748 opens the interface; ReSendEmployeeData
    /// sends the tasks' staff in one batch and writes each outcome back to its task.
    /// </summary>
    [Collection("host")]
    public class MasterDataEmployeeTests
    {
        const string Employee = "Jallevex.ExtendPort.Data.MasterData.ExternalEmployee";

        static Dictionary<string, object> Task(int id) { return HostData.Entities[2275438].Rows.Single(r => (int)r["ID"] == id); }

        [Fact]
        public void SavingAStaffRecordQueuesATransferTask()
        {
            var platform = Host.LoadData("masterdata.json");
            Assert.Equal("", platform.Cmd(Employee, 2279903, 1, 2, ""));

            var task = Task(4);
            Assert.Equal(1, task["EmployeeID"]);
            Assert.Equal(0, task["Statu"]);
            Assert.Equal(2, task["OrganizationID"]);
            Assert.Empty(Host.Mdm.Calls);
        }

        [Fact]
        public void NoTaskIsQueuedWhileTheMasterDataInterfaceIsClosed()
        {
            var platform = Host.LoadData("masterdata.json");
            HostData.Profiles["748"] = "0";
            Assert.Equal("", platform.Cmd(Employee, 2279903, 1, 2, ""));
            Assert.Equal(3, HostData.Entities[2275438].Rows.Count);
        }

        [Fact]
        public void ResendingSendsTheTasksStaffAndWritesEachOutcomeToItsTask()
        {
            var platform = Host.LoadData("masterdata.json");
            var result = (string)platform.Call(Employee, "ReSendEmployeeData", new[] { "\"1,2,3\"" });

            Assert.Equal("职员【10000003】推送失败，错误信息：离职日期早于入职日期", result);
            JObject sent = Host.Mdm.Employees["10000001"];
            Assert.Equal("E001", (string)sent["DESC55"]);
            Assert.Equal("深圳", (string)sent["DESC56"]);
            Assert.Equal("2020-03-01", (string)sent["DESC57"]);
            Assert.Equal("", (string)sent["DESC58"]);
            // The dimission date goes out one day later.
            Assert.Equal("2024-04-01", (string)sent["DESC61"]);
            Assert.Equal(1, Task(1)["Statu"]);
            Assert.Equal(32, ((string)Task(1)["BatchCode"]).Length);
            // Staff without an 8-character code are not sent; their task fails at once.
            Assert.Equal(2, Task(2)["Statu"]);
            Assert.Equal("人事档案PS编号未维护", Task(2)["FailMsg"]);
            Assert.Equal(1, Task(2)["TransCount"]);
            // The ESB refused staff 3, whose code came from Fjtrsda: the answer is matched back on Fjtrsda, so its task gets the refusal.
            Assert.Equal(2, Task(3)["Statu"]);
            Assert.Equal("离职日期早于入职日期", Task(3)["FailMsg"]);
            Assert.Contains("\"CODE\":\"10000003\"", (string)Task(3)["RequestStr"]);
        }

        [Fact]
        public void WhenNoStaffCanBeSentNothingIsPosted()
        {
            var platform = Host.LoadData("masterdata.json");
            Assert.Equal("", platform.Call(Employee, "ReSendEmployeeData", new[] { "\"2\"" }));
            Assert.Empty(Host.Mdm.Calls);
            Assert.Equal(2, Task(2)["Statu"]);
        }
    }
}
