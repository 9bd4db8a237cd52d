/*
 * Exercises the share-centre transfers of refunds, advance requests, payables and asset cards,
 * plus their withdrawal. Each class is called by its full name on data freshly reset by Load. Sent
 * parses the data of the last Host.Eas call of a given method, Added picks the rows a call
 * created, and Row finds one row by ID or gives null. Batch calls take a JSON array of IDs and
 * return text with one line per bill. A bare ID instead returns a DictionaryEntry and marks the
 * bill row itself, and the tests contrast the two forms throughout.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Jallevex.Host;
using JallevexHost;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Jallevex.ExtendPort.Data.Tests
{
    /// <summary>
    /// Payment bills, advance requests, payables and fixed-asset cards sent to the EAS share centre,
    /// and their withdrawal, on stubs/Host/data/payments.json (organisation 30, its branch 31 without
    /// a project code and 32 whose project sends no payments).
    /// </summary>
    [Collection("host")]
    public class ShareCenterPaymentTests
    {
        const string Pay = "Jallevex.ExtendPort.Data.ShareCenter.PayBillTransData";
        const string PrePay = "Jallevex.ExtendPort.Data.ShareCenter.PrePayTransData";
        const string AP = "Jallevex.ExtendPort.Data.ShareCenter.APTransData";
        const string FaCard = "Jallevex.ExtendPort.Data.ShareCenter.FaCurCardTransData";
        const string UnDo = "Jallevex.ExtendPort.Data.ShareCenter.UnDoBillTransData";

        /// <summary>
        /// Resets the static host data. Tests that make several calls reuse the returned platform.
        /// </summary>
        static Platform Load()
        {
            return Host.LoadData("payments.json");
        }

        static JObject Sent(string method)
        {
            // Last with a predicate picks the newest call of that method and throws if there is
            // none. Its Data is JSON text.
            return JObject.Parse(Host.Eas.Calls.Last(c => c.Method == method).Data);
        }

        /// <summary>The rows a call added to an entity (the data's own rows have ID 1, or the bills' IDs).</summary>
        static List<Dictionary<string, object>> Added(int entityID)
        {
            // Every row of the entity must hold a boxed int ID, or the cast throws.
            return HostData.Entities[entityID].Rows.Where(r => (int)r["ID"] > 1).ToList();
        }

        static Dictionary<string, object> Row(int entityID, int id)
        {
            // SingleOrDefault gives null once a row is deleted, which the withdrawal tests use as
            // proof. It throws if two rows share the ID.
            return HostData.Entities[entityID].Rows.SingleOrDefault(r => (int)r["ID"] == id);
        }

        [Fact]
        public void RefundsGoAsPaymentBillsAndAreRecordedWithTheCentresNumbers()
        {
            // The arguments are organisation 30, the refund entity 544 and a JSON array of refund
            // IDs.
            var result = (string)Load().Call(Pay, "TransPaybill", new[] { "30", "544", "[1,2]" });

            // Splitting on CR and LF and dropping empty entries gives one success line per bill,
            // in order.
            Assert.Equal(new[] { "付款工单传送成功:[P21_TK0001]", "付款工单传送成功:[P21_TK0002]" }, result.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
            var calls = Host.Eas.Calls.Where(c => c.Method == "setCasPaymentBill").Select(c => JObject.Parse(c.Data)).ToList();
            Assert.True(Host.Eas.Calls.All(c => c.Encrypted));
            // The first bill carries the organisation's unit code, its source number, the amount
            // and the settlement, business and payment type codes.
            Assert.Equal(new[] { "P30", "P21_TK0001", "100.0", "02", "2001", "201" },
                new[] { "单位编码", "原单编码", "金额", "结算方式编码", "业务类型编码", "付款类型编码" }.Select(k => (string)calls[0][k]).ToArray());
            // A bill scanned before keeps its image number; the others get one from the organisation's prefix.
            Assert.Equal(new[] { "UPAY-544-TK0001", "JALLEVEX544_TK0002" }, calls.Select(c => (string)c["影像编码"]).ToArray());

            var records = Added(2274454);
            // The records in 2274454 hold the centre's numbers in the order the bills were sent,
            // each with TransStatus 0. The detail rows in 2274455 keep the amounts, 100 and 50.
            Assert.Equal(Host.EasBillsSent().Select(b => b.Number), records.Select(r => (string)r["SCBillNo"]));
            Assert.All(records, r => Assert.Equal(0, r["TransStatus"]));
            Assert.Equal(new object[] { 100.0m, 50.0m }, HostData.Entities[2274455].Rows.Select(r => r["Amount"]).ToArray());
            Assert.Contains("update jzRefundment set isTrans=1 where id=1 update jzRefundment set isTrans=1 where id=2", Host.Statements());
        }

        [Fact]
        public void WithTheInterfaceOffNothingIsSentAndASingleBillCountsAsDone()
        {
            var platform = Load();
            // Setting the profile keyed 637/30 to 0 turns the interface off for organisation 30.
            HostData.Profiles["637/30"] = "0";

            Assert.Equal("未启用共享中心工单接口", platform.Call(Pay, "TransPaybill", new[] { "30", "544", "[1]" }));
            Assert.Equal("没有启用共享中心工单接口", platform.Call(PrePay, "TransPrePaybill", new[] { "30", "[11]" }));
            // A bare ID returns a DictionaryEntry of true and an empty message even though nothing
            // was sent. A single bill therefore counts as done.
            Assert.Equal(new DictionaryEntry(true, ""), platform.Call(Pay, "TransPaybill", new[] { "30", "544", "1" }));
            Assert.Equal(new DictionaryEntry(true, ""), platform.Call(AP, "TransAPBill", new[] { "30", "2274448", "21" }));
            Assert.Empty(Host.Eas.Calls);
            Assert.Empty(HostData.Statements);
        }

        [Fact]
        public void ABillTheCentreRefusesIsRecordedAsFailedAndReplacedWhenItGoesThrough()
        {
            var platform = Load();
            // Removing the second row from the refund query's result leaves only bill 1 to send.
            HostData.Queries.Single(q => q.Match.Contains("jzRefundment")).Rows.RemoveAt(1);

            // The branch inherits the transfer set of organisation 30 but has no project code of its own.
            var result = (string)platform.Call(Pay, "TransPaybill", new[] { "31", "544", "[1]" });

            // Branch 31 has no project code, so the unit code is missing and the centre refuses.
            // The record keeps TransStatus 9, the reason and no centre number, and the refund is
            // not marked.
            Assert.Equal("付款工单[P21_TK0001]传送异常:缺少必填字段：单位编码", result.Trim());
            var failed = Added(2274454).Single();
            Assert.Equal(new object[] { 9, "缺少必填字段：单位编码", "" }, new[] { failed["TransStatus"], failed["CallBackDesc"], failed["SCBillNo"] });
            Assert.DoesNotContain("update jzRefundment", Host.Statements());

            // Resending under organisation 30 replaces the failed record. There is still one added
            // row, now with status 0 and the centre's number.
            platform.Call(Pay, "TransPaybill", new[] { "30", "544", "[1]" });
            var record = Added(2274454).Single();
            Assert.Equal(new object[] { "P21_TK0001", 0, Host.EasBillsSent().Single().Number }, new[] { record["SourceNo"], record["TransStatus"], record["SCBillNo"] });
        }

        [Fact]
        public void AnOrganisationWhoseProjectSendsNoPaymentsSendsNoRefunds()
        {
            // Organisation 32's project sends no payments, so the refund is refused before any
            // call is made.
            var result = Load().Call(Pay, "TransPaybill", new[] { "32", "544", "[1]" });

            Assert.Equal("付款工单接口未启用(退款单需同时启用收款工单接口)", result);
            Assert.Empty(Host.Eas.Calls);
        }

        [Fact]
        public void ASingleRefundIsMarkedOnItsBillAndIsNotSentTwice()
        {
            var platform = Load();

            // The bare-ID form marks isTrans on refund row 1 directly.
            Assert.Equal(new DictionaryEntry(true, "付款工单传送成功:[P21_TK0001]"), platform.Call(Pay, "TransPaybill", new[] { "30", "544", "1" }));
            Assert.Equal(true, Row(544, 1)["isTrans"]);
            Assert.Single(Host.EasBillsSent());

            // The second send of the same bill throws inside the reflected call, so the message is
            // read from the inner exception.
            var error = Assert.Throws<TargetInvocationException>(() => platform.Call(Pay, "TransPaybill", new[] { "30", "544", "1" }));
            Assert.Equal("单据曾经成功传送，不能重复传送，共享单号：" + Host.EasBillsSent().Single().Number, error.InnerException.Message);
            Assert.Single(Host.EasBillsSent());
        }

        [Fact]
        public void WithoutBillsTheRefundsOfTheCurrentPeriodAreSent()
        {
            // Called with only the organisation, the method selects refunds by itself. The result
            // starts with the no-bills message and still lists TK0002.
            var result = (string)Load().Call(Pay, "TransPayBill", new[] { "30" });

            Assert.StartsWith("没有要传送的工单信息", result);
            Assert.Contains("付款工单传送成功:[P21_TK0002]", result);
            var queries = HostData.Statements.Where(s => s.Text.Contains("select * from (")).Select(s => s.ToString()).ToList();
            Assert.Equal(2, queries.Count);
            // Two selection statements are logged, and both are bounded by organisation 30, a
            // one-month date range and CheckID>0.
            Assert.All(queries, q => Assert.Contains("and o.ID=30 and a.Date>='2024-05-01' and a.Date<'2024-06-01' and a.CheckID>0", q));
        }

        [Fact]
        public void AnAdvanceRequestGoesWithItsContractAndMarksItsBill()
        {
            var result = Load().Call(PrePay, "TransPrePaybill", new[] { "30", "[11]" });

            Assert.Equal("工单传送成功:[Y30_YF0011]", ((string)result).Trim());
            JObject sent = Sent("setAdvanceRequestBill");
            Assert.Equal(new[] { "P30", "UPAY-2270147-YF0011" }, new[] { (string)sent["单位编码"], (string)sent["影像编码"] });
            Assert.Equal("HT2024-07", (string)sent["付款明细"][0]["合同编码"]);
            var record = Added(2274493).Single();
            Assert.Equal(new object[] { "Y30_YF0011", Host.EasBillsSent().Single().Number, 0 }, new[] { record["SourceNo"], record["SCBillNo"], record["TransStatus"] });
            Assert.Equal(3000.0m, HostData.Entities[2274494].Rows.Single()["Amount"]);
            // The batch form selects only checked, untransferred requests and marks them with an
            // update on jzPrePay.
            Assert.Contains("where a.CheckID>0 and a.isTrans=0 and a.ID in (11)", Host.Statements());
            Assert.Contains("update jzPrePay set isTrans=1 where id=11", Host.Statements());
        }

        [Fact]
        public void ASingleAdvanceRequestIsTakenUncheckedAndMarkedOnItsBill()
        {
            var result = Load().Call(PrePay, "TransPrePaybill", new[] { "30", "11" });

            Assert.Equal(new DictionaryEntry(true, "工单传送成功:[Y30_YF0011]"), result);
            // The single form drops the CheckID condition and sets IsTrans on bill row 11 instead
            // of running the update.
            Assert.Contains("where a.isTrans=0 and a.ID in (11)", Host.Statements());
            Assert.Equal(true, Row(2270147, 11)["IsTrans"]);
            Assert.DoesNotContain("update jzPrePay", Host.Statements());
        }

        [Fact]
        public void APayableGoesWithItsInvoiceCostLinesApprovalsAndContractAmounts()
        {
            var result = Load().Call(AP, "TransAPBill", new[] { "30", "2274448", "[21]" });

            Assert.Equal("工单传送成功:[A42_HTYF0021]", ((string)result).Trim());
            JObject sent = Sent("setCopeWithBill");
            // The contract amount is sent as text, 12720 here.
            Assert.Equal(new[] { "A42_HTYF0021", "P30", "12720", "UPAY-2274448-HTYF0021" },
                new[] { "原单编码", "单位编码", "合同金额", "影像编码" }.Select(k => (string)sent[k]).ToArray());
            JToken invoice = sent["发票信息"].Single();
            Assert.Equal(new[] { "00881234", "1" }, new[] { (string)invoice["发票号码"], (string)invoice["查验状态"] });
            // A cost line without a bearing department is borne by the bill's department.
            Assert.Equal("D01", (string)sent["明细信息"].Single()["承担部门"]);
            Assert.Equal("Zhao Min", (string)sent["审批记录"].Single()["审批人"]);

            var record = Added(2274486).Single();
            Assert.Equal(Host.EasBillsSent().Single().Number, record["SCBillNo"]);
            // The link row in 2274487 ties the new record to payable 21.
            Assert.Equal(new object[] { record["ID"], 21 }, Added(2274487).Select(r => new[] { r["zsAPBillID"], r["BillID"] }).Single());
            Assert.Contains("update jzContractAP set isTrans=1 where id=21", Host.Statements());
        }

        [Fact]
        public void AnInvoiceWithoutItsNumberStopsThePayables()
        {
            var platform = Load();
            // Emptying TaxNumber on the invoice query row makes validation reject the only
            // payable, so nothing is sent.
            HostData.Queries.Single(q => q.Match.Contains("jzContractAPOtherInvoice")).Rows[0]["TaxNumber"] = "";

            var result = platform.Call(AP, "TransAPBill", new[] { "30", "2274448", "[21]" });

            Assert.Equal("没有有效的待传送应付申请单信息:发票信息的发票代码和发票号码不能为空", result);
            Assert.Empty(Host.Eas.Calls);
        }

        [Fact]
        public void APurchasePayablesAssetsGoAsOneCardAndMarkThePayable()
        {
            // Purchase payable 31 with its detail 301 becomes one card, whose source number joins
            // both IDs.
            var result = Load().Call(FaCard, "TransFaCurCardBill", new[] { "30", "[31]" });

            Assert.Equal("固定资产传送成功:[F50_CG0031_3001]", ((string)result).Trim());
            JObject sent = Sent("setFaCurCardBill");
            // An employee without an EAS code is sent by the employee number.
            Assert.Equal(new[] { "E0007", "UPAY-2274425-CG0031" }, new[] { (string)sent["报销人"], (string)sent["影像编码"] });
            // An asset without a category code goes under the default category.
            Assert.Equal("152701", (string)sent["固定资产明细"].Single()["资产类别编码"]);
            var card = Added(2274522).Single();
            Assert.Equal(31, card["PurchaseAPID"]);
            // One detail row links the new card to detail 301, and the payable is flagged
            // IsTransFaCard.
            Assert.Equal(new object[] { card["ID"], 301 }, HostData.Entities[2274523].Rows.Select(r => new[] { r["zsFaCurCardBillID"], r["PurchaseAPDetailID"] }).Single());
            Assert.Contains("update jzPurchaseAP set IsTransFaCard=1 where id=31", Host.Statements());
        }

        [Fact]
        public void ACancelledPaymentIsWithdrawnAndItsRefundFreed()
        {
            // Withdrawal takes record IDs, not bill IDs. Record 1 of 2274454 belongs to refund 9
            // of entity 544, which is freed.
            var result = Load().Call(UnDo, "TransPayUnDoBill", new[] { "[1]" });

            Assert.Equal("工单撤回成功:[P21_TK0009]", ((string)result).Trim());
            // Payments are withdrawn as type 300, and payables as type 100 below.
            Assert.Equal("300", (string)Sent("withdrawBill")["单据类型"]);
            Assert.DoesNotContain(Host.Eas.Bills, b => b.SourceNo == "P21_TK0009");
            Assert.Null(Row(2274454, 1));
            Assert.Equal(false, Row(544, 9)["isTrans"]);
        }

        [Fact]
        public void ABillStillInUseIsNotWithdrawn()
        {
            var platform = Load();
            platform.Call(Pay, "TransPaybill", new[] { "30", "544", "1" });
            platform.Call(FaCard, "TransFaCurCardBill", new[] { "30", "[31]" });
            // The records just made by successful sends are used as withdrawal targets.
            int payment = (int)Added(2274454).Single()["ID"], card = (int)Added(2274522).Single()["ID"];

            // The payment is refused as not withdrawable, and the card is refused because it is
            // not discarded. No withdrawal call is made and both records stay.
            Assert.Equal("此批单关联有不支持撤回的付款单", platform.Call(UnDo, "TransPayUnDoBill", new[] { "[" + payment + "]" }));
            Assert.Equal("单据号[F50_CG0031_3001]非废弃单据,不允许撤回;", platform.Call(UnDo, "TransFaCardUnDoBill", new[] { "[" + card + "]" }));

            Assert.DoesNotContain(Host.Eas.Calls, c => c.Method == "withdrawBill");
            Assert.NotNull(Row(2274454, payment));
            Assert.NotNull(Row(2274522, card));
        }

        [Fact]
        public void ASentAdvanceRequestIsWithdrawnAndItsBillFreed()
        {
            var result = Load().Call(UnDo, "TransPrePayUnDoBill", new[] { "[1]" });

            Assert.Equal("工单撤回成功:[Y30_YF0019]", ((string)result).Trim());
            Assert.DoesNotContain(Host.Eas.Bills, b => b.SourceNo == "Y30_YF0019");
            Assert.Null(Row(2274493, 1));
            Assert.Contains("update jzPrePay set isTrans=0 where id=19", Host.Statements());
        }

        [Fact]
        public void ASentPayableIsWithdrawnAndItsBillFreed()
        {
            var result = Load().Call(UnDo, "TransAPUnDoBill", new[] { "[1]" });

            Assert.Equal("工单撤回成功:[A42_HTYF0029]", ((string)result).Trim());
            Assert.Equal("100", (string)Sent("withdrawBill")["单据类型"]);
            Assert.DoesNotContain(Host.Eas.Bills, b => b.SourceNo == "A42_HTYF0029");
            Assert.Null(Row(2274486, 1));
            Assert.Contains("update jzContractAP set isTrans=0 where id=29", Host.Statements());
        }

        [Fact]
        public void ACancelledAssetCardIsWithdrawnHereOnly()
        {
            var result = Load().Call(UnDo, "TransFaCardUnDoBill", new[] { "[1]" });

            // An asset card is withdrawn without any call to the centre. Its record is deleted and
            // the payable's IsTransFaCard goes back to 0.
            Assert.Equal("工单撤回成功:[F50_CG0039_3009]", ((string)result).Trim());
            Assert.Empty(Host.Eas.Calls);
            Assert.Null(Row(2274522, 1));
            Assert.Equal(0, Row(2274425, 39)["IsTransFaCard"]);
        }

        [Fact]
        public void AWithdrawalTheCentreRefusesKeepsTheRecordButAPaymentIsUndoneHere()
        {
            var platform = Load();
            // Renaming the seeded records' source numbers to bills the centre lacks makes both
            // withdrawals be refused. The advance request keeps its record, while the payment is
            // still undone locally, with its record deleted and refund 9 freed.
            Row(2274493, 1)["SourceNo"] = "Y30_YF0018";
            Row(2274454, 1)["SourceNo"] = "P21_TK0008";

            var request = platform.Call(UnDo, "TransPrePayUnDoBill", new[] { "[1]" });
            var payment = (string)platform.Call(UnDo, "TransPayUnDoBill", new[] { "[1]" });

            Assert.Equal("工单[Y30_YF0018]撤回异常:原单编码Y30_YF0018的单据在EAS中不存在，不能撤回", ((string)request).Trim());
            Assert.NotNull(Row(2274493, 1));
            Assert.StartsWith("废弃及撤回付款单[P21_TK0008]支持本地撤销;从共享中心撤回反馈:原单编码P21_TK0008的单据在EAS中不存在", payment);
            Assert.Null(Row(2274454, 1));
            Assert.Equal(false, Row(544, 9)["isTrans"]);
        }
    }
}
