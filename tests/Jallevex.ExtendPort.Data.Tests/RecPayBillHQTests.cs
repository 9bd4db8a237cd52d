/*
 * Drives the HQ transfer class through its manual send, its automatic send and its workflow
 * send-back. Send calls TransRecPayTransData on a new Platform with a scheme, 61 and a JSON array
 * of bill IDs, so each test must call Load first to reset the static host data. The assertions
 * read what reached Host.Nfs, the work orders in entity 2275327, the isTrans flag on bill rows and
 * the statements the host logged.
 */
using System.Collections.Generic;
using System.Linq;
using Jallevex.Host;
using Newtonsoft.Json.Linq;
using Xunit;
using static Jallevex.ExtendPort.Data.Tests.RecPayBillTimerTests;

namespace Jallevex.ExtendPort.Data.Tests
{
    /// <summary>The HQ transfer of receipts and payments to the finance platform (stubs/Host/data/recpaybill.json, schemes 1 and 2).</summary>
    [Collection("host")]
    public class RecPayBillHQTests
    {
        const string HQ = "Jallevex.ExtendPort.Data.RecPayBill.TransHQRecBillData";

        static object Send(int scheme, string bills)
        {
            // The arguments are all strings, so the scheme number is converted. In the tests
            // below, scheme 1 sends receipts and scheme 2 sends payments.
            return new JallevexHost.Platform().Call(HQ, "TransRecPayTransData", new[] { scheme.ToString(), "61", bills });
        }

        [Fact]
        public void ChosenReceiptsBecomeWorkOrdersAndAreSent()
        {
            Load("recpaybill.json");
            Assert.Equal("单据SK0001已生成SK000001", ((string)Send(1, "[1]")).Trim());

            JObject sent = Host.Nfs.Receipts.Single().Data;
            Assert.Equal("PMS", (string)sent["HEAD"]["SYS_SENDER"]);
            Assert.EndsWith("SK0001", (string)sent["HEAD"]["MESSAGELD"]);
            Assert.Equal(300m, (decimal)sent["ERP_JS_TYSKD_HEAD"]["F_SKJE"]);
            // The two receipt lines are sent numbered 1 and 2 in F_POSNR.
            Assert.Equal(new[] { "1", "2" }, sent["ERP_JS_TYSKD_ITEM"].Select(i => (string)i["F_POSNR"]).ToArray());
            // The newest work order is the last row of 2275327, and State 2 marks a send that went
            // through.
            var order = HostData.Entities[2275327].Rows.Last();
            Assert.Equal(2, order["State"]);
            Assert.Equal("SK0001", order["SourceNo"]);
            Assert.Equal(true, Row(424, 1)["isTrans"]);
            Assert.Equal("SK0001", HostData.Entities[2275352].Rows.Single()["BillNo"]);
        }

        [Fact]
        public void PaymentsAreSentUntilOneMadeByADepositSettlement()
        {
            Load("recpaybill.json");
            // YT0001 is sent and YT0002 is stopped because it was made by a settlement. The result
            // is only that refusal message, and YT0002 keeps isTrans false.
            Assert.Equal("该单据YT0002由保证金结算单JS0001生成，不允许做付款工单传送！", Send(2, "[1,2]"));

            JObject paid = Host.Nfs.Payments.Single().Data;
            Assert.Equal("YT0001", (string)paid["ERP_JS_TYFKD_HEAD"]["F_ID"]);
            Assert.Equal(120m, (decimal)paid["ERP_JS_TYFKD_ITEM"][0]["F_BCZF"]);
            Assert.Equal(false, Row(965, 2)["isTrans"]);
        }

        [Fact]
        public void AReceiptWithoutLinesIsMarkedTransferredWithoutSending()
        {
            Load("recpaybill.json");
            Assert.Contains("单号为SK0004的不参加传送,自动设置为已传送状态", (string)Send(1, "[4]"));
            Assert.Empty(Host.Nfs.Receipts);
            Assert.Equal(true, Row(424, 4)["isTrans"]);
        }

        [Fact]
        public void AReceiptWhoseAmountChangedSinceItsWorkOrderWasMadeIsNotSent()
        {
            Load("recpaybill.json");
            // Changing bill 1's amount in the stored query result from 300 to 299 makes it differ
            // from its work order. Bill 1 is then skipped, while bill 2 still goes.
            HostData.Queries.Single(q => q.Match.EndsWith("a.ID in (1)") && q.Match.Contains("F_SKRQ")).Rows[0]["F_SKJE"] = 299m;

            Send(1, "[1,2]");

            Assert.Equal("SK0002", Host.Nfs.Receipts.Single().FID);
            Assert.Equal(false, Row(424, 1)["isTrans"]);
        }

        [Fact]
        public void ARefusedBillStaysOpenAndAnUnreachablePlatformMarksItTransferredWithState1()
        {
            Load("recpaybill.json");
            // Adding SK0001 to Host.Nfs.Receipts beforehand makes the platform refuse the
            // duplicate. The work order is recorded with State 3 and the receipt stays unmarked.
            Host.Nfs.Receipts.Add(new ServiceStandIns.FinanceBill { FID = "SK0001", Number = "SK000000" });
            Assert.Equal("单据SK0001已存在，不能重复传送", ((string)Send(1, "[1]")).Trim());
            Assert.Equal(3, HostData.Entities[2275327].Rows.Last()["State"]);
            Assert.Equal(false, Row(424, 1)["isTrans"]);

            Load("recpaybill.json");
            // A Weburl at a closed local port ends the send with State 1. Unlike a refusal, this
            // marks the receipt as transferred.
            Row(2275340, 1)["Weburl"] = "http://127.0.0.1:1";
            Send(1, "[1]");
            Assert.Equal(1, HostData.Entities[2275327].Rows.Last()["State"]);
            Assert.Equal(true, Row(424, 1)["isTrans"]);
        }

        [Fact]
        public void TheAutomaticTransferSendsTheApprovedReceiptsOfItsSchemes()
        {
            Load("recpaybill.json").Call(HQ, "AutoTransVoucherData", new string[0]);

            Assert.Equal(new[] { "SK0001", "SK0002" }, Host.Nfs.Receipts.Select(r => r.FID).ToArray());
            // The first logged statement is the selection query. It reads jzCashJnl and filters on
            // organisation 61.
            string query = HostData.Statements[0].Text;
            Assert.Contains("from jzCashJnl a", query);
            Assert.Contains("and  b.OrganizationID in (61)", query);
        }

        [Fact]
        public void ABillIsSentBackFromItsWaitingNodeToItsFirst()
        {
            var platform = Load("recpaybill.json");
            // BackWF takes a JSON array of an entity ID and a bill ID, and returns a dictionary
            // holding result and sMsg.
            var result = (Dictionary<string, object>)platform.Call(HQ, "BackWF", new[] { "[424,1]" });

            Assert.Equal(true, result["result"]);
            Assert.Equal("单据已自动打回", result["sMsg"]);
            // The logged statement names the move from the Approve/Finance node back to
            // Start/Submit for bill 424/1.
            Assert.Equal("WorkflowInstance.MoveInstanceBack 6f9619ff-8b86-d011-b42d-00c04fc964ff Approve/Finance>Start/Submit 424/1 31", HostData.Statements[0].Text);
        }

        [Fact]
        public void ABillWithoutFlowNeedsNoSendBackAndARefusedMoveFails()
        {
            var platform = Load("recpaybill.json");
            var result = (Dictionary<string, object>)platform.Call(HQ, "BackWF", new[] { "[424,2]" });
            // Bill 2 has no flow, which still counts as success, with a message saying so.
            Assert.Equal(new object[] { true, "未找到流程信息" }, new[] { result["result"], result["sMsg"] });

            // Setting IsOk to 0 in the WorkflowInstance query result makes the move fail, so
            // result turns false.
            HostData.Queries.Single(q => q.Match.StartsWith("WorkflowInstance")).Rows[0]["IsOk"] = 0;
            result = (Dictionary<string, object>)platform.Call(HQ, "BackWF", new[] { "[424,1]" });
            Assert.Equal(new object[] { false, "单据流程打回失败" }, new[] { result["result"], result["sMsg"] });
        }
    }
}
