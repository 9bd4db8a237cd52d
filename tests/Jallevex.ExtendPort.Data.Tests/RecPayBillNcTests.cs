/*
 * Covers two transfer classes. RL sends work orders as runAction messages on recpaybill-nc.json.
 * DR merges bank receipts into one JSON bill on recpaybill.json. Send calls RL's
 * TransRecPayTransData with a scheme, 61 and a JSON array of IDs, and each test loads its data
 * first. The results are read from Host.NcBill, the work orders in 2275327, the isTrans flag on
 * bill rows and the logged statements.
 */
using System.Collections.Generic;
using System.Linq;
using Jallevex.Host;
using Newtonsoft.Json.Linq;
using Xunit;
using static Jallevex.ExtendPort.Data.Tests.RecPayBillTimerTests;

namespace Jallevex.ExtendPort.Data.Tests
{
    /// <summary>
    /// The work orders sent to NC: RENLELIO's runAction transfer (stubs/Host/data/recpaybill-nc.json)
    /// and DRAVAREL's JSON transfer (recpaybill.json, scheme 5).
    /// </summary>
    [Collection("host")]
    public class RecPayBillNcTests
    {
        const string RL = "Jallevex.ExtendPort.Data.RecPayBill.TransRENLELIORecBillData";
        const string DR = "Jallevex.ExtendPort.Data.RecPayBill.TransDRAVARELRecBillData";

        static string Send(int scheme, string bills)
        {
            return (string)new JallevexHost.Platform().Call(RL, "TransRecPayTransData", new[] { scheme.ToString(), "61", bills });
        }

        [Fact]
        public void ChosenReceiptsGoToNcAsRunActionWorkOrders()
        {
            Load("recpaybill-nc.json");
            Assert.Equal("单据1导入成功，NC单号JZ04-0001，金额300", Send(1, "[1]").Trim());

            ServiceStandIns.NcBill bill = Host.NcBill.Bills.Single();
            Assert.Equal("JZ04", bill.Kind);
            Assert.Equal("ORG61", (string)bill.Data["headvo"]["pk_org"]);
            Assert.Equal("4", (string)bill.Data["headvo"]["syscode"]);
            // The two body lines, 200 and 100, add up to the amount of 300 in the result message.
            Assert.Equal(new[] { 200m, 100m }, bill.Data["bodyvos"].Select(b => (decimal)b["je"]).ToArray());
            Assert.Equal(2, HostData.Entities[2275327].Rows.Last()["State"]);
            Assert.Equal(true, Row(424, 1)["isTrans"]);
            // The send log keeps the message with its password hidden.
            Assert.Contains("PasswordText\">******</wsse:Password>", (string)HostData.Entities[2275352].Rows.Single()["SendConetent"]);
        }

        [Fact]
        public void AnAdvanceReceiptAlreadySentGoesAgainAsAPreWriteOffWithItsLines()
        {
            Load("recpaybill-nc.json");
            // Scheme 2 resends an advance receipt that was already transferred, this time as kind
            // JZ49. Its work order carries RecPayBillTypeID 3.
            Send(2, "[2]");

            Assert.Equal("JZ49", Host.NcBill.Bills.Single().Kind);
            Assert.Equal(true, Row(747, 1)["isTrans"]);
            Assert.Equal(3, HostData.Entities[2275327].Rows.Last()["RecPayBillTypeID"]);
        }

        [Fact]
        public void ARefusedWorkOrderKeepsItsBillOpen()
        {
            Load("recpaybill-nc.json");
            // A parameter value the service rejects makes it refuse the credentials. The refusal
            // text is returned, State 3 is recorded and the bill stays unmarked.
            Row(2275351, 2)["ParmValue"] = "wrong";

            Assert.Equal("用户名或密码错误", Send(1, "[1]").Trim());
            Assert.Equal(3, HostData.Entities[2275327].Rows.Last()["State"]);
            Assert.Equal(false, Row(424, 1)["isTrans"]);
        }

        [Fact]
        public void TheAutomaticTransferSendsEachSchemesBillsAndMarksAnEmptyAdvanceReceiptWithoutSending()
        {
            Load("recpaybill-nc.json").Call(RL, "AutoTransVoucherData", new string[0]);

            // Bills are keyed as kind/ID. Bill 3 of entity 746 has no lines, so it is marked as
            // transferred without being sent.
            Assert.Equal(new[] { "JZ04/1", "JZ04/2", "JZ05/1" }, Host.NcBill.Bills.Select(b => b.Key).ToArray());
            Assert.Equal(true, Row(746, 3)["isTrans"]);
        }

        [Fact]
        public void TheTimerSendsAnOpenWorkOrderThroughRetryTransData()
        {
            // Timer takes the class name and a list of work order IDs. Work order 1 is resent,
            // gets State 2, and stores the result text in TransStatus.
            Load("recpaybill-nc.json").Timer("Jallevex.ExtendPort.Data.RecPayBill.RecPayBillTimer", new List<int> { 1 });

            Assert.Equal("JZ04/1", Host.NcBill.Bills[0].Key);
            Assert.Equal(2, Row(2275327, 1)["State"]);
            Assert.Equal("单据1导入成功，NC单号JZ04-0001，金额300", Row(2275327, 1)["TransStatus"]);
        }

        [Fact]
        public void AnAdvanceReceiptIsSentBackInItsWorkflow()
        {
            var result = (Dictionary<string, object>)Load("recpaybill-nc.json").Call(RL, "BackWF", new[] { "[746,1]" });

            Assert.Equal(true, result["result"]);
            Assert.StartsWith("WorkflowInstance.MoveInstanceBack 6f9619ff-8b86-d011-b42d-00c04fc964ff Approve/Finance>Start/Submit 746/1", HostData.Statements[0].Text);
        }

        [Fact]
        public void BankReceiptsGoToNcAsOneMergedJsonBill()
        {
            var platform = Load("recpaybill.json");
            // DR's call takes a fourth argument, a JSON array of work order numbers. That number
            // shows up in the logged query as a literal billno.
            string result = (string)platform.Call(DR, "TransRecPayTransData", new[] { "5", "61", "[1]", "[\"YH0001\"]" });

            Assert.Equal("工单[YH0001]NC单号F4-0001，金额800.0", result.Trim());
            JObject data = (JObject)Host.NcBill.Bills.Single().Data["data"];
            Assert.Equal("F4-Cxx-05", (string)data["trade_type"]);
            // The two lines of the same subject are merged into one.
            Assert.Equal(800m, (decimal)data["items"].Single()["rec_primal"]);
            // The statement comes first in the log, so it is read at index 0.
            Assert.Contains("select 'YH0001' as billno", HostData.Statements[0].Text);
            Assert.Equal(true, Row(425, 1)["isTrans"]);
        }

        [Fact]
        public void TheDravarelAutomaticTransferSkipsSchemesMarkedForTheirOwnSend()
        {
            Load("recpaybill.json").Call(DR, "AutoTransVoucherData", new string[0]);
            Assert.Equal("F4-0001", Host.NcBill.Bills.Single().Number);

            Load("recpaybill.json");
            // Setting parameter row 1 of 2275413 to 1 marks the scheme for its own send. The
            // automatic transfer then sends nothing.
            Row(2275413, 1)["ParmValue"] = "1";
            new JallevexHost.Platform().Call(DR, "AutoTransVoucherData", new string[0]);
            Assert.Empty(Host.NcBill.Bills);
        }
    }
}
