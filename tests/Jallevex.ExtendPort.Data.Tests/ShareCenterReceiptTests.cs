using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jallevex.Host;
using JallevexHost;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Jallevex.ExtendPort.Data.Tests
{
    /// <summary>Receipts, receivables, deposit settlements and withdrawals sent to the EAS share centre, on stubs/Host/data/receipts.json.</summary>
    [Collection("host")]
    public class ShareCenterReceiptTests
    {
        /// <summary>
        /// Full type names that Platform.Call resolves for the receipt, receivable,
        /// deposit-settlement and withdrawal commands.
        /// </summary>
        const string Rec = "Jallevex.ExtendPort.Data.ShareCenter.RecBillTransData";
        const string AR = "Jallevex.ExtendPort.Data.ShareCenter.ARTransData";
        const string Settle = "Jallevex.ExtendPort.Data.ShareCenter.BillTransDataForegiftSettle";
        const string UnDo = "Jallevex.ExtendPort.Data.ShareCenter.UnDoBillTransData";

        /// <summary>
        /// Every test here calls this before editing HostData, so its edits act on the loaded data.
        /// </summary>
        static Platform Load()
        {
            return Host.LoadData("receipts.json");
        }

        static string[] HeldReceipts()
        {
            // Filtering on setCollectTheBill leaves out refunds, which go by setCasPaymentBill.
            return Host.EasBillsSent().Where(b => b.Method == "setCollectTheBill").Select(b => b.SourceNo).ToArray();
        }

        /// <summary>The receipt records written by the run (the data holds record 1).</summary>
        static List<Dictionary<string, object>> NewRecords()
        {
            // Record 1 is already in the data, so IDs above 1 are the records the run wrote; the
            // cast needs every ID to be an int.
            return HostData.Entities[2274446].Rows.Where(r => (int)r["ID"] > 1).ToList();
        }

        static Dictionary<string, object> Record(string sourceNo)
        {
            // Returns null when no record has that source number, which the withdrawal tests use
            // to see a record deleted; SingleOrDefault throws if two records share it.
            return HostData.Entities[2274446].Rows.SingleOrDefault(r => (string)r["SourceNo"] == sourceNo);
        }

        static List<Dictionary<string, object>> Rows(string match)
        {
            // Picks the canned result whose match text equals the fragment exactly; tests edit
            // these rows to change what the command reads.
            return HostData.Queries.Single(q => q.Match == match).Rows;
        }

        /// <summary>
        /// Match texts of the cash-journal query and the deposit-settlement query, for use with
        /// Rows.
        /// </summary>
        const string CashRows = "from jzCashJnl a";
        const string SettleRows = "HAVING (SUM(ToMarginAmount) > 0) OR (SUM(FeeAmount) > 0)";

        [Fact]
        public void AnOrganisationsReceiptsGoOneOrderPerDetailWithTheFeeApartAndAreRecorded()
        {
            // Given only the organisation ID, the command picks the receipts itself.
            var result = (string)Load().Call(Rec, "TransRecBill", new[] { "21" });

            // Three receipts give four orders: each receivable detail goes as its own order, and
            // YS2102's fee goes as a separate _Poundage order.
            Assert.Equal(new[] { "R01_SK2101_YS2101", "R01_SK2102_YS2102", "R01_SK2102_YS2102_Poundage", "R01_SK2102_YS2103" }, HeldReceipts());
            JObject fee = Host.EasBillsSent().Single(b => b.SourceNo == "R01_SK2102_YS2102_Poundage").Data;
            // The fee order has a receipt amount of 0, carries the fee as a negative value and
            // uses the organisation's unit code.
            Assert.Equal(new[] { "0", "-1.50", "手续费", "P21" }, new[] { (string)fee["收款金额"], (string)fee["手续费"], (string)fee["费用类型"], (string)fee["单位编码"] });
            // Every sent order has a record whose SCBillNo is the number EAS gave it, in the same
            // order as the sends.
            Assert.Equal(Host.EasBillsSent().Select(b => b.Number), NewRecords().Select(r => (string)r["SCBillNo"]));
            // Rows of entity 2274447 link a record to the receivable details it covers; the YS2103
            // record covers detail 13 only.
            Assert.Equal(new object[] { 13 }, HostData.Entities[2274447].Rows.Where(d => d["zsReceBillID"].Equals(Record("R01_SK2102_YS2103")["ID"])).Select(d => d["DetailID"]));
            // The cash journal is marked transferred and the receipt update follows in the same
            // statement batch.
            Assert.Contains("update jzCashJnl set isTrans=1 where id=1 update jzzsReceBill", Host.Statements());
            Assert.Contains("单据SK2103工单传送失败：未填写银行交易号;", result);
        }

        [Fact]
        public void ChosenBillsAreAskedForInTheCurrentPeriodAndExplainedFromAMonthEarlier()
        {
            // Entity 424 and the JSON list [1,2] limit the run to those two bills.
            Load().Call(Rec, "TransRecbill", new[] { "21", "424", "[1,2]" });

            // The first statement reads the bills of the current period's month only; the second,
            // which explains them, starts one month earlier, so its window spans two months.
            Assert.Contains("a.ID in (1,2) and o.ID =21  and a.Date>='2024-05-01' and a.Date<'2024-06-01'", HostData.Statements[0].Text);
            Assert.Contains("a.ID in (1,2) and o.ID =21  and a.Date>='2024-04-01' and a.Date<'2024-06-01'", HostData.Statements[1].Text);
            Assert.Equal(4, HeldReceipts().Length);
        }

        [Fact]
        public void ABatchAsksEachFamilyOnceAndSendsWithoutExplainingTheRest()
        {
            // The batch form takes only the organisation ID.
            var result = (string)Load().Call(Rec, "BatchTransRecBill", new[] { "21" });

            var asked = HostData.Statements.Where(s => s.Text.Contains("select * from (")).Select(s => s.Text).ToList();
            // There are three wrapped queries in all, and the first one covers the cash, bank and
            // other-cash journals together, so each journal family is asked once rather than once
            // per bill.
            Assert.Equal(3, asked.Count);
            Assert.True(asked[0].Contains("from jzCashJnl a") && asked[0].Contains("from jzBankJnl a") && asked[0].Contains("from jzOtherCashJnl a"));
            Assert.Equal(4, HeldReceipts().Length);
            // Unlike the single-organisation run, the batch result does not report a missing bank
            // transaction number.
            Assert.DoesNotContain("未填写银行交易号", result);
        }

        [Fact]
        public void TheInterfaceSwitchAndTheOrganisationsSettingDecideWhetherReceiptsGo()
        {
            var platform = Load();
            // Organisation 23 has the interface off and 22 is set not to send receipts; the
            // receipt and receivable commands word the interface message differently.
            Assert.Equal("未启用共享中心工单接口", platform.Call(Rec, "TransRecbill", new[] { "23", "424", "null" }));
            Assert.Equal("组织机构配置为不传送收款工单", platform.Call(Rec, "TransRecbill", new[] { "22", "424", "null" }));
            Assert.Equal("没有启用共享中心工单接口", platform.Call(AR, "TransARBill", new[] { "23", "2270132", "null" }));
            Assert.Equal("组织机构配置为不传送收款工单", platform.Call(AR, "TransARBill", new[] { "22", "2270132", "null" }));
            // Neither refusal leads to any EAS call.
            Assert.Empty(Host.Eas.Calls);
        }

        [Fact]
        public void AReceiptEasRefusesIsRecordedAsFailedAndTheRestOfItsGroupWithdrawn()
        {
            var platform = Load();
            // A zero amount on the third cash-journal row, whose fee is also zero, makes EAS
            // refuse the YS2103 order.
            Rows(CashRows)[2]["Amount"] = 0.00m;

            var result = (string)platform.Call(Rec, "TransRecBill", new[] { "21" });

            // The failed order's group key, 424_SK2102, is the entity ID joined to the receipt
            // number.
            Assert.Contains("工单[R01_SK2102_YS2103]传送异常(组别号424_SK2102):原单编码R01_SK2102_YS2103的收款单金额和手续费均为0", result);
            // Once one order of a group fails, the whole group is withdrawn from EAS by that key.
            Assert.Contains("撤销批次号工单:424_SK2102", result);
            Assert.Equal(new[] { "R01_SK2101_YS2101" }, HeldReceipts());
            // The refused order still gets a record, without a share-centre number, while the
            // withdrawn YS2102 orders have no record.
            Assert.Equal(new[] { "R01_SK2101_YS2101", "R01_SK2102_YS2103" }, NewRecords().Select(r => (string)r["SourceNo"]));
            Assert.Null(Record("R01_SK2102_YS2103")["SCBillNo"]);
            // Receipt 2 of entity 424 is set back to untransferred.
            Assert.Contains("424/2 changed: isTrans=False", HostData.Changes);
        }

        [Fact]
        public void WithQueuedTransferOnReceiptsWaitInTheQueueInsteadOfGoingToEas()
        {
            var platform = Load();
            // Setting profile 745 for organisation 21 to 1 turns on queued transfer.
            HostData.Profiles["745/21"] = "1";

            var result = (string)platform.Call(Rec, "TransRecbill", new[] { "21", "424", "null" });

            Assert.Empty(Host.Eas.Calls);
            Assert.StartsWith("收款工单:R01_SK2101_YS2101已传送处理", result);
            var queue = HostData.Entities[2275196].Rows;
            // The queue holds one row per order under its group key, all with status 0.
            Assert.Equal(new[] { "424_SK2101", "424_SK2102", "424_SK2102", "424_SK2102" }, queue.Select(q => (string)q["GroupKey"]));
            Assert.All(queue, q => Assert.Equal(0, q["Status"]));
            // Both cash journals are marked transferred although nothing reached EAS.
            Assert.Contains("update jzCashJnl set isTrans=1 where id=1 update jzCashJnl set isTrans=1 where id=2", Host.Statements());
        }

        [Fact]
        public void AQueuedReceiptIsSentWithItsShareCentreNumber()
        {
            // The argument is the queued order's JSON; single quotes are swapped for double quotes
            // so that the literal stays readable.
            var result = (Hashtable)Load().Call(Rec, "TransRecBillByStack", new[] { "{'easRecBill':{'原单编码':'R01_SK2101_YS2101','单位编码':'P21','收款金额':'106.00'}}".Replace('\'', '"') });

            Assert.Equal(true, result["Status"]);
            Assert.Equal(false, result["NeedReTrans"]);
            Assert.Equal(Host.EasBillsSent().Single().Number, result["SCBillNo"]);
        }

        [Fact]
        public void AQueuedReceiptEasRefusesIsNotMarkedForResending()
        {
            // A non-numeric amount is refused and EAS holds no bill; NeedReTrans false keeps the
            // queue from retrying an order that would fail the same way.
            var result = (Hashtable)Load().Call(Rec, "TransRecBillByStack", new[] { "{'easRecBill':{'原单编码':'R01_SK2101_YS2101','单位编码':'P21','收款金额':'abc'}}".Replace('\'', '"') });

            Assert.Equal(false, result["Status"]);
            Assert.Equal(false, result["NeedReTrans"]);
            Assert.Equal("原单编码R01_SK2101_YS2101的收款金额或手续费不是数字", result["Message"]);
            Assert.Empty(Host.EasBillsSent());
        }

        [Fact]
        public void ReceivablesGoToEasAndTheirBillsAreMarkedTransferred()
        {
            // The arguments are the organisation, the receivable entity 2270132 and no ID list.
            var result = (string)Load().Call(AR, "TransARBill", new[] { "21", "2270132", "null" });

            Assert.Equal("工单传送成功:[R06_HS2101_YSD2101]", result.Trim());
            JObject sent = Host.EasBillsSent().Single().Data;
            // The single order carries the amount, the tax, the contract receivable fee type and
            // the receivable nature.
            Assert.Equal(new[] { "530.00", "30.00", "合同应收款", "应收" }, new[] { (string)sent["收款金额"], (string)sent["税额"], (string)sent["费用类型"], (string)sent["收款性质"] });
            Assert.Equal(Host.EasBillsSent().Single().Number, Record("R06_HS2101_YSD2101")["SCBillNo"]);
            Assert.Contains("update jzReceive set isTrans=1 where id=1", Host.Statements());
        }

        [Fact]
        public void ADepositSettlementSendsItsReceiptsThenItsRefundAndIsMarkedSent()
        {
            var result = (Hashtable)Load().Call(Settle, "TransForegiftSettle", new[] { "1", "true" });

            // Status "1" is success.
            Assert.Equal("1", result["Status"]);
            // The fee receipt is sent before the settlement receipt.
            Assert.Equal(new[] { "R01_BZJ2101_F1", "R10_BZJ2101" }, HeldReceipts());
            JObject fee = Host.EasBillsSent()[0].Data;
            // Tax on the fee is taken out of the gross amount: 50.00 × 0.06 / 1.06 = 2.830, which
            // rounds to 2.83.
            Assert.Equal(new[] { "50.00", "0.06", "2.83" }, new[] { (string)fee["收款金额"], (string)fee["税率"], (string)fee["税额"] });
            Assert.StartsWith("保证金结算单包含退款数据", (string)fee["备注"]);
            var refund = Host.EasBillsSent().Single(b => b.Method == "setCasPaymentBill");
            // The refund goes by setCasPaymentBill, and its number is recorded on payment record
            // P23_BZJ2101 in entity 2274454.
            Assert.Equal(refund.Number, HostData.Entities[2274454].Rows.Single(r => (string)r["SourceNo"] == "P23_BZJ2101")["SCBillNo"]);
            // Both the settlement and the entity 965 row are marked transferred.
            Assert.Equal(true, HostData.Entities[2274393].Rows[0]["isTrans"]);
            Assert.Equal(true, HostData.Entities[965].Rows[0]["isTrans"]);
        }

        [Fact]
        public void ASettlementWhoseReceiptEasRefusesIsWithdrawnAndNeitherRefundedNorMarked()
        {
            var platform = Load();
            // A zero amount on the second settlement-query row makes EAS refuse one receipt.
            Rows(SettleRows)[1]["Amount"] = 0.00m;

            var result = (Hashtable)platform.Call(Settle, "TransForegiftSettle", new[] { "1", "true" });

            Assert.Equal("0", result["Status"]);
            Assert.Contains("撤销批次号工单:2274393_BZJ2101", (string)result["Data"]);
            Assert.Empty(Host.EasBillsSent());
            // Both receipts were tried and then withdrawn together, and no refund was attempted.
            Assert.Equal(new[] { "setCollectTheBill", "setCollectTheBill", "withdrawBill" }, Host.Eas.Calls.Select(c => c.Method));
            Assert.Equal(false, HostData.Entities[2274393].Rows[0]["isTrans"]);
        }

        [Fact]
        public void ASettlementOfAnOrganisationWithoutTheInterfaceIsLeftAlone()
        {
            var platform = Load();
            // Moves the settlement to organisation 23, which has the interface off.
            HostData.Entities[2274393].Rows[0]["OrganizationID"] = 23;

            var result = (Hashtable)platform.Call(Settle, "TransForegiftSettle", new[] { "1", "true" });

            // Status "9" marks a settlement that is skipped without any EAS call.
            Assert.Equal("9", result["Status"]);
            Assert.Equal("没有启用共享中心工单接口;", result["Data"]);
            Assert.Empty(Host.Eas.Calls);
        }

        [Fact]
        public void ASentReceiptIsWithdrawnAndItsBillFreedAgain()
        {
            // Withdraws receipt record 1, given as a JSON ID list.
            var result = (string)Load().Call(UnDo, "TransRecUnDoBill", new[] { "[1]" });

            Assert.Equal("工单撤回成功:[R01_SK2100_YS2100]", result.Trim());
            // The withdrawal call names bill type 300.
            Assert.Equal("300", (string)JObject.Parse(Host.Eas.Calls.Single().Data)["单据类型"]);
            Assert.Empty(Host.Eas.Bills);
            // The record and its detail links are deleted, and receipt 9 of entity 424 is freed
            // again.
            Assert.Null(Record("R01_SK2100_YS2100"));
            Assert.Empty(HostData.Entities[2274447].Rows);
            Assert.Contains("424/9 changed: isTrans=False", HostData.Changes);
        }

        [Fact]
        public void OnlyReceiptsSentAndHeldByEasAreWithdrawn()
        {
            var platform = Load();
            // A source number that EAS does not hold makes EAS refuse the withdrawal, and the
            // record is kept.
            HostData.Entities[2274446].Rows[0]["SourceNo"] = "R01_SK2199_YS2199";
            var result = (string)platform.Call(UnDo, "TransRecUnDoBill", new[] { "[1]" });

            Assert.Equal("工单[R01_SK2199_YS2199]撤回异常:原单编码R01_SK2199_YS2199的单据在EAS中不存在，不能撤回", result.Trim());
            Assert.NotNull(Record("R01_SK2199_YS2199"));

            // A transfer date this far back is read as not sent, so the command refuses before
            // calling EAS; the only call recorded is the earlier attempt's.
            HostData.Entities[2274446].Rows[0]["TransDate"] = new System.DateTime(1799, 1, 2);
            result = (string)platform.Call(UnDo, "TransRecUnDoBill", new[] { "[1]" });
            Assert.Equal("没有可撤销的工单.单据号[1_R01_SK2199_YS2199]为未传送状态，不可撤回;", result);
            Assert.Single(Host.Eas.Calls);
        }
    }
}
