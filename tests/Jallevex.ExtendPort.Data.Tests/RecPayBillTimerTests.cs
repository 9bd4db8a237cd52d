/*
 * Runs three RecPayBill timers through Platform.Timer with the list { 1 }, after Load has loaded
 * the data and switched on the account set. The tests then check what reached the Host stubs
 * (Host.Nfs receipts, Host.ArAp bills and Host.NcBill bills) and the work-order rows. Tests adjust
 * rows or query answers between loading and running to steer the timer into a particular path.
 */
using System.Collections.Generic;
using System.Linq;
using Jallevex.Host;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Jallevex.ExtendPort.Data.Tests
{
    /// <summary>The work-order timers on stubs/Host/data/recpaybill.json: the open work orders, the electronic-invoice orders and the bank sync.</summary>
    [Collection("host")]
    public class RecPayBillTimerTests
    {
        const string Timer = "Jallevex.ExtendPort.Data.RecPayBill.RecPayBillTimer";
        const string InvoiceTimer = "Jallevex.ExtendPort.Data.RecPayBill.InvoiceRecPayBillTimer";
        const string BankSync = "Jallevex.ExtendPort.Data.RecPayBill.DalreTorBankSyncViewTimer";

        /// <summary>The data file with the account set of the test process's SQL Server stand-in.</summary>
        public static JallevexHost.Platform Load(string file)
        {
            // UseActset must come after LoadData.
            var platform = Host.LoadData(file);
            Host.UseActset();
            return platform;
        }

        public static Dictionary<string, object> Row(int entity, int id)
        {
            // The cast to int fails on a non-int ID, and Single asserts that exactly one row has
            // it.
            return HostData.Entities[entity].Rows.Single(r => (int)r["ID"] == id);
        }

        [Fact]
        public void OpenWorkOrdersGoThroughTheirSchemesPlugInAndThenItsAutomaticTransfer()
        {
            Load("recpaybill.json").Timer(Timer, new List<int> { 1 });

            // Work order 1 by HQ (its unit mapped by the scheme), 3 by the AR/AP exchange, 4 by NC's JSON interface.
            JObject sk0001 = Host.Nfs.Receipts[0].Data;
            Assert.Equal("SK0001", (string)sk0001["ERP_JS_TYSKD_HEAD"]["F_ID"]);
            Assert.Equal("U-HN61", (string)sk0001["ERP_JS_TYSKD_HEAD"]["F_DWBH"]);
            // Two item amounts, 200 and 100, go with receipt SK0001.
            Assert.Equal(new[] { 200m, 100m }, sk0001["ERP_JS_TYSKD_ITEM"].Select(i => (decimal)i["F_SKJE"]).ToArray());
            Assert.Equal("YJ0001", Host.ArAp.Bills.Single().ID);
            Assert.Equal(800m, (decimal)Host.NcBill.Bills.Single().Data["data"]["items"][0]["rec_primal"]);
            // The first five work orders end with states 2, 1, 2, 2, 2; work order 2 keeps state
            // 1.
            Assert.Equal(new object[] { 2, 1, 2, 2, 2 }, HostData.Entities[2275327].Rows.Take(5).Select(r => r["State"]).ToArray());
            // The send log names the work order's bill by its number.
            Assert.Equal("SK0001", HostData.Entities[2275352].Rows[0]["BillNo"]);
            // Then HQ's automatic transfer: SK0002, approved and not yet transferred.
            Assert.Equal("SK0002", Host.Nfs.Receipts[1].FID);
            Assert.Equal(true, Row(424, 2)["isTrans"]);
        }

        [Fact]
        public void AFieldWithSeveralMapsTakesTheMapWhoseConditionTheWorkOrderMeets()
        {
            Load("recpaybill.json");
            // Gives the existing unit map the condition '62' and adds a second F_DWBH map
            // conditioned on '61', with its own map row (2279800), code U-ALT61 (2275334) and a
            // query answer. The answer is inserted first so that it matches before the general
            // ones.
            HostData.Entities[2275353].Rows[0]["ExConditon"] = "[F_DWBH]='62'";
            HostData.Entities[2275353].Rows.Add(HostData.ToRow(JObject.Parse("{ 'ID': 2, 'RecPayBillSchemeID': 1, 'FieldName': 'F_DWBH', 'DataMapTypeID': 2, 'ExConditon': \"[F_DWBH]='61'\" }")));
            HostData.Entities[2279800].Rows.Add(HostData.ToRow(JObject.Parse("{ 'ID': 2, 'EntityID': 392 }")));
            HostData.Entities[2275334].Rows.Add(HostData.ToRow(JObject.Parse("{ 'ID': 2, 'DataMapTypeID': 2, 'BillID': 61, 'MapCode': 'U-ALT61' }")));
            HostData.Queries.Insert(0, new QueryAnswer { Match = "where a.ID=2 and a.EntityID=392", Rows = { HostData.ToRow(JObject.Parse("{ 'ID': 2, 'MapType': '0' }")) } });

            new JallevexHost.Platform().Timer(Timer, new List<int> { 1 });

            // The work order's unit meets the '61' condition, so the second map's code U-ALT61 is
            // sent.
            Assert.Equal("U-ALT61", (string)Host.Nfs.Receipts[0].Data["ERP_JS_TYSKD_HEAD"]["F_DWBH"]);
        }

        [Fact]
        public void AWorkOrderThatCannotBeSentIsLeftOutAndTheOthersGoOn()
        {
            // Work order 3 has no enabled scheme.
            Load("recpaybill.json");
            // Disabling scheme 4 leaves work order 3 with no enabled scheme.
            Row(2275340, 4)["IsEnable"] = false;

            new JallevexHost.Platform().Timer(Timer, new List<int> { 1 });

            Assert.Empty(Host.ArAp.Bills);
            // The skipped work order stays at state 1 while the others are still sent.
            Assert.Equal(1, Row(2275327, 3)["State"]);
            Assert.Equal(800m, (decimal)Host.NcBill.Bills.Single().Data["data"]["items"][0]["rec_primal"]);
            Assert.Equal(new[] { "SK0001", "SK0002" }, Host.Nfs.Receipts.Select(r => r.FID).ToArray());

            // Work order 1's receipt is not found by its number.
            Load("recpaybill.json");
            // Renumbering work order 1 means its receipt is not found; the AR/AP and NC sends
            // still happen.
            Row(2275327, 1)["RecPayBillNo"] = "SK9999";

            new JallevexHost.Platform().Timer(Timer, new List<int> { 1 });

            Assert.Equal("YJ0001", Host.ArAp.Bills.Single().ID);
            Assert.Single(Host.NcBill.Bills);
        }

        [Fact]
        public void TheInvoiceTimerSendsItsOpenWorkOrdersAgainAndMakesWorkOrdersOfTheApprovedReceiptsWithoutOne()
        {
            Load("recpaybill.json").Timer(InvoiceTimer, new List<int> { 1 });

            // Open work order 2 of receipt SK0002 goes as the work-order timer sends one (its unit mapped); receipt 1 gets a new one.
            Assert.Equal(new[] { "SK0002", "FPSK0001" }, Host.Nfs.Receipts.Select(r => r.FID).ToArray());
            Assert.Equal("U-HN61", (string)Host.Nfs.Receipts[0].Data["ERP_JS_TYSKD_HEAD"]["F_DWBH"]);
            Assert.Equal(2, Row(2275327, 2)["State"]);
            // The only row with an ID above 5 is the work order the timer created, of type 3.
            var order = HostData.Entities[2275327].Rows.Single(r => (int)r["ID"] > 5);
            Assert.Equal(3, order["RecPayBillTypeID"]);
            Assert.Equal(2, order["State"]);
            Assert.Equal(true, Row(424, 1)["isTrans"]);
        }

        [Fact]
        public void TheInvoiceTimerLeavesTransferredBillsAndBillsBeforeTheBeginDate()
        {
            Load("recpaybill.json");
            // Without work order 2 the timer only makes new work orders, and receipt 2 is then
            // marked as already transferred.
            HostData.Entities[2275327].Rows.Remove(Row(2275327, 2));
            Row(424, 2)["isTrans"] = true;
            new JallevexHost.Platform().Timer(InvoiceTimer, new List<int> { 1 });
            Assert.Equal("FPSK0001", Host.Nfs.Receipts.Single().FID);

            Load("recpaybill.json");
            HostData.Entities[2275327].Rows.Remove(Row(2275327, 2));
            // Moving the begin date to 2024-05-21 leaves out receipt 1, so only FPSK0002 gets a
            // work order.
            Row(2275351, 6)["ParmValue"] = "2024-05-21";
            new JallevexHost.Platform().Timer(InvoiceTimer, new List<int> { 1 });
            Assert.Equal("FPSK0002", Host.Nfs.Receipts.Single().FID);
        }

        [Fact]
        public void NewBanksOfTheViewSinceTheLastUpdateAreAddedOnce()
        {
            Load("recpaybill.json").Timer(BankSync, new List<int> { 1 });

            var banks = HostData.Entities[2273951].Rows;
            // BK0001 already exists and the view's two newer banks are added after it, each once.
            Assert.Equal(new[] { "BK0001", "BK0002", "BK0003" }, banks.Select(b => (string)b["Number"]).ToArray());
            Assert.Equal("D2", banks[1]["PK_BankDoc"]);
            Assert.Equal("CCB", banks[1]["PK_BankType"]);
            Assert.Equal(new System.DateTime(2024, 5, 2, 9, 0, 0), System.Convert.ToDateTime(banks[1]["UpdDate"]));
            Statement view = HostData.Statements.Single(s => s.Text.Contains("blncc.bankdoc_view"));
            Assert.Contains("where rownum<=1000", view.Text);
            // The view is read from the newest local UpdDate, 2024-05-01, at most 1000 rows at a
            // time.
            Assert.Equal(new System.DateTime(2024, 5, 1), System.Convert.ToDateTime(view.Parameters[":lastUpdateTime"]));
        }

        [Fact]
        public void WithoutANewerLocalBankTheViewIsReadFromMarch2021()
        {
            Load("recpaybill.json");
            // An UpdDate of 2020 is before the fallback start, so the view is read from
            // 2021-03-01, passed as a string.
            HostData.Queries.Single(q => q.Match.Contains("UpdDate")).Rows[0]["UpdDate"] = new System.DateTime(2020, 1, 1);

            new JallevexHost.Platform().Timer(BankSync, new List<int> { 1 });

            Assert.Equal("2021-03-01", HostData.Statements.Single(s => s.Text.Contains("bankdoc_view")).Parameters[":lastUpdateTime"]);
        }
    }
}
