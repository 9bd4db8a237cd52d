/*
 * These tests run workflow calls and bill commands against host stubs, then check what the service
 * desk and Yzy stubs recorded and which rows were logged in entity 2275488. Each test calls Load
 * first and then drives the server through Run or Cmd. Some tests edit the loaded rows of entity
 * 2279902 between calls, so the order of calls inside a test matters. Tests in the "host"
 * collection do not run in parallel with each other.
 */
using System.Collections.Generic;
using System.Linq;
using Jallevex.Host;
using JallevexHost;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Jallevex.ExtendPort.Data.Tests
{
    /// <summary>
    /// Workflow calls on repair tickets (stubs/Host/data/workflow.json): the workflow engine's
    /// WorkFlowCallServer creates each call configured for the workflow (the service desk's
    /// STWorkFlowCall, YZYWorkFlowCall) and each logs its request in entity 2275488; the service
    /// desk also takes hold and release commands on the bill.
    /// </summary>
    [Collection("host")]
    public class WorkflowCallTests
    {
        const string Server = "Jallevex.ExtendPort.Data.WorkflowCall.WorkFlowCallServer";
        const string ST = "Jallevex.ExtendPort.Data.WorkflowCall.STWorkFlowCall";
        /// <summary>
        /// Passed as the last argument of every Cmd call in the hold-and-release test.
        /// </summary>
        const string DeskUrl = "http://127.0.0.1:18080/servicedesk/api/ticket/status";

        /// <summary>Loads the data; the account-set register (ActSetInfo) is read on the SQL Server stand-in of the test process.</summary>
        static Platform Load()
        {
            var platform = Host.LoadData("workflow.json");
            Host.UseActset();
            return platform;
        }

        /// <summary>Extend data of a step with the action ID (fields split by char 11).</summary>
        static string Step(int action) { return "\"1\\u000b1\\u000b506\\u000b1\\u000b0\\u000b" + action + "\\u000b1\""; }

        /// <summary>
        /// The arguments are passed as literal text: numbers stay bare, and strings are wrapped in
        /// escaped quotes. For example, Run(platform, 1, "Active") sends "1", "506", "1", "\"Q1\"",
        /// "\"\"" and "\"Active\"". extendData defaults to a quoted empty string, so that call
        /// carries no step.
        /// </summary>
        static void Run(Platform platform, int instance, string runType, string extendData = "\"\"")
        {
            platform.Call(Server, "RunWorkFlowCall", new[] { instance.ToString(), "506", "1", "\"Q1\"", extendData, "\"" + runType + "\"" });
        }

        /// <summary>
        /// Only rows with an ID above 1 are kept, so the results hold just the rows whose ID
        /// exceeds 1. The cast assumes each ID is boxed as an int.
        /// </summary>
        static List<Dictionary<string, object>> Log() { return HostData.Entities[2275488].Rows.Where(r => (int)r["ID"] > 1).ToList(); }

        /// <summary>
        /// Select keeps list order, so the statuses come back in the order the stub recorded the
        /// calls.
        /// </summary>
        static List<string> DeskStatuses() { return Host.ServiceDesk.Calls.Select(c => (string)c["status"]).ToList(); }

        [Fact]
        public void AnActiveStepPostsTheTicketInProgressToTheServiceDeskAndLogsTheCall()
        {
            var platform = Load();
            Run(platform, 1, "Active");

            // Single also proves that the service desk recorded exactly one change for this
            // ticket.
            JObject change = Host.ServiceDesk.Tickets["T20240501"].Single();
            Assert.Equal("01", (string)change["status"]);
            Assert.Equal("处理中", (string)change["status_name"]);
            Assert.Equal("SD-C-1001", (string)change["community_id"]);
            Assert.Equal("A01", (string)change["db_number"]);
            Assert.Equal("u-admin", (string)change["op_user_id"]);
            Assert.Equal("同意派工", (string)change["op_content"]);
            // Single fails unless the run wrote exactly one log row.
            var log = Log().Single();
            Assert.Equal(true, log["isSuccess"]);
            Assert.Equal(1, log["WorkflowCallConfigID"]);
            Assert.Equal("BX001", log["BillNO"]);
            Assert.Equal(1, log["wfWorkflowInstanceID"]);
            Assert.Contains("\"status\":\"01\"", (string)log["RequestData"]);
        }

        [Fact]
        public void AnApprovedTakeGoesToYzyWithItsTokenEvenWhenTheServiceDeskRefusesTheStep()
        {
            var platform = Load();
            // Step(56) places action 56 in the second-to-last field of the extend data.
            Run(platform, 1, "Approve", Step(56));

            JObject taken = Host.Yzy.Tickets["BX001"].Single();
            Assert.Equal("2", (string)taken["ticket_status"]);
            Assert.Equal("李师傅", (string)taken["ticket_deal_user"]);
            Assert.Equal("2", (string)taken["third_project_id"]);
            Assert.StartsWith("/oauth/token", Host.Yzy.Calls[0]);
            // The service desk has no status for an approval: it refuses it, and that is logged as a failure.
            Assert.Empty(Host.ServiceDesk.Tickets);
            // Sorted by config ID, config 1 (the service desk) failed and config 2 (Yzy)
            // succeeded.
            Assert.Equal(new object[] { false, true }, Log().OrderBy(r => (int)r["WorkflowCallConfigID"]).Select(r => r["isSuccess"]));
            Assert.Equal("未知状态", Log().Single(r => (int)r["WorkflowCallConfigID"] == 1)["Content"]);
        }

        [Fact]
        public void YzyFinishesForAction110AndATicketFinishedBeforeItWasTakenIsLoggedAsRefused()
        {
            var platform = Load();
            // The first finish is refused and leaves no Yzy ticket entry, so the list checked
            // later starts with the take.
            Run(platform, 1, "Approve", Step(110));
            var refused = Log().Single(r => (int)r["WorkflowCallConfigID"] == 2);
            Assert.Equal(false, refused["isSuccess"]);
            Assert.Equal("工单BX001未受理，不能完成", refused["Content"]);

            // A query with action 56 takes the ticket (status "2"), and the approve that follows
            // with action 110 can finish it (status "3").
            Run(platform, 1, "Query", Step(56));
            Run(platform, 1, "Approve", Step(110));
            Assert.Equal(new[] { "2", "3" }, Host.Yzy.Tickets["BX001"].Select(t => (string)t["ticket_status"]));
            Assert.Equal("管理员", (string)Host.Yzy.Tickets["BX001"][1]["ticket_deal_user"]);

            // Other actions, and run types other than approve and query, send YZY nothing.
            int calls = Host.Yzy.Calls.Count;
            // Action 57 on approve and a plain Active run leave the Yzy call count where it was.
            Run(platform, 1, "Approve", Step(57));
            Run(platform, 1, "Active");
            Assert.Equal(calls, Host.Yzy.Calls.Count);
        }

        [Fact]
        public void ARejectionIsAcceptedForAction110AndOtherwiseReportedInProgressOnlyAfterAnotherStatus()
        {
            var platform = Load();
            // Without extend data a rejection posts nothing, so the call list is still empty
            // before the stepped runs.
            Run(platform, 1, "RejectProcess");
            Assert.Empty(Host.ServiceDesk.Calls);

            // Action 110 yields "05", and action 3 then yields "01". The repeat with action 3 adds
            // nothing, which leaves exactly two statuses.
            Run(platform, 1, "RejectProcess", Step(110));
            Run(platform, 1, "RejectProcess", Step(3));
            Run(platform, 1, "RejectProcess", Step(3));

            // The second plain rejection follows a logged "01", so it is not sent again.
            Assert.Equal(new[] { "05", "01" }, DeskStatuses());
        }

        [Fact]
        public void OnlyServiceWorkflowsPostAndAnInstanceWithoutConfigsUsesItsProcessDefinitions()
        {
            var platform = Load();
            // Instance 2 with run type UnPass posts a single "02".
            Run(platform, 2, "UnPass");
            Assert.Equal(new[] { "02" }, DeskStatuses());

            // After ProcessServiceID is set to 1, the Aborted run on instance 1 adds no service
            // desk call; the count stays at one.
            HostData.Entities[2279902].Rows[0]["ProcessServiceID"] = 1;
            Run(platform, 1, "Aborted");
            Assert.Single(Host.ServiceDesk.Calls);

            HostData.Entities[2279902].Rows[0]["ProcessServiceID"] = 2;
            // The same call as Run, but with "2" in the third position and ProcessServiceID now 2;
            // the call count still stays at one.
            platform.Call(Server, "RunWorkFlowCall", new[] { "1", "506", "2", "\"Q1\"", "\"\"", "\"Aborted\"" });
            Assert.Single(Host.ServiceDesk.Calls);
        }

        [Fact]
        public void HoldAndReleaseCommandsGoToTheServiceDeskAndARefusalIsOnlyLogged()
        {
            var platform = Load();
            // Each command returns an empty string, including the refused third one, so a refusal
            // shows only in the log.
            Assert.Equal("", platform.Cmd(ST, 506, 1, 8, DeskUrl));
            Assert.Equal("", platform.Cmd(ST, 506, 1, 5, DeskUrl));
            Assert.Equal("", platform.Cmd(ST, 506, 1, 5, DeskUrl));

            // Command 8 recorded "03", and the first command 5 recorded "04"; the repeated command
            // 5 recorded nothing.
            Assert.Equal(new[] { "03", "04" }, Host.ServiceDesk.Tickets["T20240501"].Select(c => (string)c["status"]));
            Assert.Equal("等待配件", (string)Host.ServiceDesk.Tickets["T20240501"][0]["op_content"]);
            Assert.Equal(new object[] { true, true, false }, Log().Select(r => r["isSuccess"]));
            Assert.Equal("工单T20240501未挂起", Log()[2]["Content"]);
            // Rows written by commands carry instance ID 0, unlike those written by workflow runs.
            Assert.All(Log(), r => Assert.Equal(0, r["wfWorkflowInstanceID"]));
        }
    }
}
