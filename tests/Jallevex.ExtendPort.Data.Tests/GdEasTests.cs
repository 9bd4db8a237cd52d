/*
 * Drives the plug-in's three GD share EAS push methods through the host platform, and checks three
 * things: what each call returns, what the EAS service received, and what the host store wrote.
 * Each test starts with Host.LoadData("gdeas.json"), which reloads the process-wide store and
 * resets the EAS service, so no bill or row carries over between tests. Results are read through
 * Outcome, entity rows through Rows, sent bills through Host.GdEas.Bills and SQL through
 * HostData.Statements. Payloads are written with single quotes and become JSON when those are
 * swapped for double quotes just before the call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jallevex.Host;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Jallevex.ExtendPort.Data.Tests
{
    /// <summary>Payment requests, receipts and receivables pushed to the GD share EAS (stubs/Host/data/gdeas.json).</summary>
    [Collection("host")]
    public class GdEasTests
    {
        /// <summary>
        /// Type names passed to Platform.Call along with a method name: Pay for payment requests,
        /// Rec for receipts and AR for receivables.
        /// </summary>
        const string Pay = "Jallevex.ExtendPort.Data.GDEAS.PaymentTransData";
        const string Rec = "Jallevex.ExtendPort.Data.GDEAS.RecTransData";
        const string AR = "Jallevex.ExtendPort.Data.GDEAS.ReceivebillTransData";

        /// <summary>
        /// One main row, one detail line and two reference rows, all tied by ParentID 1. AMOUNT is
        /// a token each test replaces before the quote swap, so reqPayAmount and auditAmount always
        /// match. Only the second Refs row carries a detail link. That is why the first test
        /// expects two link rows but a single update of source row 5.
        /// </summary>
        const string PayBill = "{'Main':[{'ID':1,'OrganizationID':5,'SourceNo':'TK0001','Company':'GD01','bizDate':'2024-05-20','applyer':'张三'}]," +
            "'Detail':[{'ParentID':1,'AsstActNumber':'C0001','reqPayAmount':AMOUNT,'auditAmount':AMOUNT,'payDay':'2024-05-25','Account':'1002.01'}]," +
            "'Refs':[{'ParentID':1,'EntityID':544,'RefID':5,'DetailEntityID':null,'DetailRefID':null},{'ParentID':1,'EntityID':544,'RefID':5,'DetailEntityID':545,'DetailRefID':8}]}";

        /// <summary>
        /// The receipt is 1000 of tolls plus a late-fee line of lateFeeLine, against a main row
        /// with actRecAmt 1050 and lateFee 50. The late-fee amount is formatted with the invariant
        /// culture so no decimal comma enters the JSON. The quote swap is done here, so callers
        /// pass the result straight on. With 40 the lines sum to 1040, not 1050, which the
        /// refused-half test relies on.
        /// </summary>
        static string RecBill(string number, int transType, decimal lateFeeLine) =>
            ("{'Main':[{'ID':1,'OrganizationID':0,'SourceNo':'SK2405001','TransType':" + transType + ",'sourceSystemBillId':'424_11','sourceSystemNumber':'" + number + "','Company':'GD01','bizDate':'2024-05-20','recBillType':'WYF','actRecAmt':1050.00,'lateFee':50.00,'Description':'5月物业费','bMerge':false}]," +
            "'Detail':[{'ParentID':1,'amount':1000.00,'taxRate':'6','isLateFee':false},{'ParentID':1,'amount':" + lateFeeLine.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",'taxRate':'6','isLateFee':true}]," +
            "'Refs':[{'ParentID':1,'EntityID':424,'RefID':11,'DetailEntityID':607,'DetailRefID':21}]}").Replace('\'', '"');

        /// <summary>
        /// A call's result is a Hashtable keyed by the main row's ID. Its value is a KeyValuePair
        /// whose Hashtable holds Status, EASID, SysNumber, TransType and ErrMsg. Calls refused
        /// before any row is read return a plain message at key 0 instead, as the scheme test
        /// shows.
        /// </summary>
        static Hashtable Outcome(object result, int id) { return ((KeyValuePair<bool, Hashtable>)((Hashtable)result)[id]).Value; }
        static List<Dictionary<string, object>> Rows(int entity) { return HostData.Entities[entity].Rows; }

        [Fact]
        public void APaymentRequestIsNumberedPushedAndRecordedWithItsSourceFlagged()
        {
            var platform = Host.LoadData("gdeas.json");
            // The second argument is the scheme ID; scheme 1 is in the data file.
            var result = platform.Call(Pay, "TransPaymentBill", new[] { PayBill.Replace("AMOUNT", "500.00").Replace('\'', '"'), "1" });

            var outcome = Outcome(result, 1);
            // EASID is the number the EAS service answered; SysNumber was drawn by the plug-in
            // because the main row gave none.
            Assert.Equal(new object[] { true, "FK000001", "GD01FKSQ0008" }, new[] { outcome["Status"], outcome["EASID"], outcome["SysNumber"] });
            JObject sent = Host.GdEas.Bills.Single();
            Assert.Equal(500m, (decimal)sent["entryItems"][0]["reqPayAmount"]);
            Assert.Equal("0", (string)sent["entryItems"][0]["hasInvoice"]);
            // The file leaves this counter at 7, as the resend test shows by drawing nothing, so 8
            // means exactly one number was drawn.
            Assert.Equal(8, Rows(2274740)[0]["curValue"]);
            var record = Rows(2274666).Single();
            // The record keeps the EAS number, scheme 1, the main row's organisation and the
            // parsed bizDate.
            Assert.Equal(new object[] { "FK000001", 1, 5, new DateTime(2024, 5, 20) }, new[] { record["billNumber"], record["gdShareOrgSchemaID"], record["OrganizationID"], record["bizDate"] });
            Assert.Equal(500m, Rows(2274676).Single()["reqPayAmount"]);
            // Both links are kept; the source bill is flagged once.
            Assert.Equal(2, Rows(2274667).Count);
            // Only one statement runs: it flags the source row whose ID is the Refs RefID 5.
            Assert.Equal("update jzRefundment set isTrans=1 where id=5", HostData.Statements.Select(s => s.Text.Trim()).Single());
        }

        [Fact]
        public void ARefusedPaymentRequestKeepsNoRecordButItsNumberIsSpent()
        {
            var platform = Host.LoadData("gdeas.json");
            var outcome = Outcome(platform.Call(Pay, "TransPaymentBill", new[] { PayBill.Replace("AMOUNT", "0").Replace('\'', '"'), "1" }), 1);

            // A refusal still comes back under the row's ID, with Status false and the EAS reason,
            // [2001] prefix included, in ErrMsg.
            Assert.Equal(false, outcome["Status"]);
            Assert.Equal("[2001]reqPayAmount须大于0", outcome["ErrMsg"]);
            Assert.Empty(Rows(2274666));
            Assert.Empty(HostData.Statements);
            // No record and no flag were written, yet the counter moved from 7 to 8, so the number
            // is drawn before the EAS answers.
            Assert.Equal(8, Rows(2274740)[0]["curValue"]);
        }

        [Fact]
        public void ABillSentAgainReplacesItsEarlierRecord()
        {
            var platform = Host.LoadData("gdeas.json");
            // Seeds an earlier record under the same sourceSystemNumber; the push must overwrite
            // it rather than add a second row.
            Rows(2274666).Add(new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { { "ID", 1 }, { "sourceSystemNumber", "GD01FKSQ0099" }, { "billNumber", "OLD" } });
            string bill = PayBill.Replace("AMOUNT", "500.00").Replace("'SourceNo':'TK0001'", "'SourceNo':'TK0001','sourceSystemNumber':'GD01FKSQ0099'").Replace('\'', '"');

            Assert.Equal("GD01FKSQ0099", Outcome(platform.Call(Pay, "TransPaymentBill", new[] { bill, "1" }), 1)["SysNumber"]);
            Assert.Equal("FK000001", Rows(2274666).Single()["billNumber"]);
            // The given sourceSystemNumber is used as is, so no number is drawn and the counter
            // keeps the file's 7.
            Assert.Equal(7, Rows(2274740)[0]["curValue"]);
        }

        [Fact]
        public void TheSchemeAndTheDataSetAreCheckedFirst()
        {
            var platform = Host.LoadData("gdeas.json");
            // Scheme 9 is not in the data, so the call stops before reading any table.
            Assert.Equal("上传方案无效", ((Hashtable)platform.Call(Pay, "TransPaymentBill", new[] { "{'Main':[]}".Replace('\'', '"'), "9" }))[0]);
            Assert.Equal("数据包参数异常", ((Hashtable)platform.Call(Rec, "TransRecBill", new[] { "{}", "1" }))[0]);
            // A valid scheme with empty tables has nothing to send; none of the three calls
            // reaches the EAS service.
            Assert.Equal("没有需要传送的数据", ((Hashtable)platform.Call(AR, "TransReceiveBill", new[] { "{'Main':[],'Detail':[],'Refs':[]}".Replace('\'', '"'), "2" }))[0]);
            Assert.Empty(Host.GdEas.Bills);
        }

        [Fact]
        public void ASplitReceiptGoesAsItsTollsAndItsLateFee()
        {
            var platform = Host.LoadData("gdeas.json");
            // Scheme 1 splits receipts; an empty number and TransType 3 mark a bill never sent.
            var outcome = Outcome(platform.Call(Rec, "TransRecBill", new[] { RecBill("", 3, 50m), "1" }), 1);

            // TransType 0 means both halves went. EASID joins both EAS numbers with ';', and
            // SysNumber is the one number drawn, which the halves carry with suffixes.
            Assert.Equal(new object[] { true, "SK000001;SK000002", 0, "SK-GD00042" }, new[] { outcome["Status"], outcome["EASID"], outcome["TransType"], outcome["SysNumber"] });
            var sent = Host.GdEas.Bills;
            Assert.Equal(new[] { "SK-GD00042_1", "SK-GD00042_2" }, sent.Select(b => (string)b["sourceSystemNumber"]));
            // Tolls go first as _1 for 1000 under the main row's recBillType, and the late fee
            // goes as _2 for 50 under ZNJ.
            Assert.Equal(new[] { 1000m, 50m }, sent.Select(b => (decimal)b["actRecAmt"]));
            Assert.Equal(new[] { "WYF", "ZNJ" }, sent.Select(b => (string)b["recBillType"]));
            Assert.Equal("5月物业费", (string)sent[0]["skremark"]);
            // No organisation on the row: the scheme's.
            Assert.Equal(5, Rows(2274673).Single()["OrganizationID"]);
            // One line row per detail line of the receipt.
            Assert.Equal(2, Rows(2274677).Count);
            Assert.Equal("update jzCashJnl set isTrans=1 where id=11", HostData.Statements.Single().Text.Trim());
        }

        [Fact]
        public void AReceiptWithOneHalfRefusedIsSentAgainForThatHalfOnly()
        {
            var platform = Host.LoadData("gdeas.json");
            // A late-fee line of 40 makes the lines total 1040 against 1050, so only that half is
            // refused.
            var first = Outcome(platform.Call(Rec, "TransRecBill", new[] { RecBill("", 3, 40m), "1" }), 1);
            Assert.Equal(new object[] { true, 1, "SK000001" }, new[] { first["Status"], first["TransType"], first["EASID"] });
            // Status stays true because the tolls half went; TransType 1 records the half still
            // owed.
            Assert.StartsWith("[2001]分录金额合计40", (string)first["ErrMsg"]);

            // Passing back the drawn number with TransType 1 and a correct 50 line sends only the
            // late fee, as _2.
            var second = Outcome(platform.Call(Rec, "TransRecBill", new[] { RecBill("SK-GD00042", 1, 50m), "1" }), 1);
            Assert.Equal(new object[] { 0, "SK000001;SK000002" }, new[] { second["TransType"], second["EASID"] });
            Assert.Equal(new[] { "SK-GD00042_1", "SK-GD00042_2" }, Host.GdEas.Bills.Select(b => (string)b["sourceSystemNumber"]));
            var record = Rows(2274673).Single();
            // The single record is updated in place to both EAS numbers and TransType 0.
            Assert.Equal(new object[] { "SK000001;SK000002", 0 }, new[] { record["billNumber"], record["TransType"] });
            // Lines and the flag were written with the first half only.
            Assert.Equal(2, Rows(2274677).Count);
            Assert.Single(HostData.Statements);

            // TransType 0 marks the bill as fully sent, so this call is refused before anything
            // reaches the EAS service.
            var third = Outcome(platform.Call(Rec, "TransRecBill", new[] { RecBill("SK-GD00042", 0, 50m), "1" }), 1);
            Assert.Equal("单据为已全部传送状态，不允许重复传送;", third["ErrMsg"]);
            Assert.Equal(2, Host.GdEas.Bills.Count);
        }

        [Fact]
        public void WithoutSplitOrWithoutTollsAReceiptGoesWhole()
        {
            var platform = Host.LoadData("gdeas.json");
            // Scheme 2 does not split, so the same receipt goes as one bill of 1050.
            platform.Call(Rec, "TransRecBill", new[] { RecBill("", 3, 50m), "2" });
            Assert.Equal(1050m, (decimal)Host.GdEas.Bills.Single()["actRecAmt"]);

            // Only a late fee: sent whole as a late-fee receipt.
            string lateFeeOnly = RecBill("", 3, 50m).Replace("\"actRecAmt\":1050.00", "\"actRecAmt\":50.00").Replace("\"amount\":1000.00,\"taxRate\":\"6\",\"isLateFee\":false", "\"amount\":0,\"taxRate\":\"6\",\"isLateFee\":false").Replace("SK2405001", "SK2405002");
            var outcome = Outcome(platform.Call(Rec, "TransRecBill", new[] { lateFeeOnly, "1" }), 1);
            Assert.Equal(0, outcome["TransType"]);
            Assert.Equal("ZNJ", (string)Host.GdEas.Bills.Last()["recBillType"]);
            // With nothing to split, the bill carries the next drawn number with no _1 or _2
            // suffix.
            Assert.Equal("SK-GD00043", (string)Host.GdEas.Bills.Last()["sourceSystemNumber"]);
        }

        [Fact]
        public void ADailyReceivableIsPushedWithItsLinesAndLinks()
        {
            var platform = Host.LoadData("gdeas.json");
            // Empty sourceSystemNumber, bizDate and AsstActType, and null Amount and quantity,
            // exercise the defaults checked below.
            string bill = ("{'Main':[{'ID':1,'OrganizationID':6,'SourceNo':'YS2405001','sourceSystemBillId':'2270132_7','sourceSystemNumber':'','Company':'GD02','bizDate':'','requestReason':'5月日应收计提','AsstActType':'','AsstActNumber':'C0002','settleType':'01','settleTypeName':'现金'}]," +
                "'Detail':[{'ParentID':1,'oppAccount':'1122','oppAccountName':'应收账款','Account':'6001','AccountName':'主营业务收入','DevProject':'P02','DevProjectName':'二期','incomeType':'I01','incomeTypeName':'物业服务','rentProjectType':'R01','rentProjectTypeName':'住宅','expenseItem':'WYF','expenseItemName':'物业费','Amount':null,'quantity':null,'taxRate':'6'}]," +
                "'Refs':[{'ParentID':1,'EntityID':2270132,'RefID':7,'DetailEntityID':0,'DetailRefID':0}]}").Replace('\'', '"');

            var outcome = Outcome(platform.Call(AR, "TransReceiveBill", new[] { bill, "2" }), 1);

            // The forbidden YS rule is passed over; the organisation code leads the number.
            Assert.Equal(new object[] { true, "AR000001", "GD02YS0001" }, new[] { outcome["Status"], outcome["EASID"], outcome["SysNumber"] });
            JObject sent = Host.GdEas.Bills.Single();
            // An empty AsstActType goes out as 其他, and sourceBillType is fixed whatever the data
            // says.
            Assert.Equal(new[] { "其他", "C0002", "GD02", "日应收计提表" }, new[] { (string)sent["asstActType"], (string)sent["asstAct"], (string)sent["saleOrg"], (string)sent["sourceBillType"] });
            // A null quantity is sent as 1 and taxPrice as the string "0".
            Assert.Equal(new object[] { "0", 1m }, new object[] { (string)sent["entryItems"][0]["taxPrice"], (decimal)sent["entryItems"][0]["quantity"] });
            // OrganizationID is stored as the string "6", alongside scheme 2.
            Assert.Equal(new object[] { "AR000001", "6", 2 }, new[] { Rows(2274670).Single()["EasBillID"], Rows(2274670).Single()["OrganizationID"], Rows(2274670).Single()["gdShareOrgSchemaID"] });
            Assert.Equal("住宅", Rows(2274695).Single()["rentProjectTypeName"]);
            Assert.Equal("update jzReceive set IsTrans=1 where id=7", HostData.Statements.Single().Text.Trim());
        }
    }
}
