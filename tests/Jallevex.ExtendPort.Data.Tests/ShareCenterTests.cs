/*
 * Exercises the toll-rule adjustment bill's validations, the bank list timer and the
 * voucher-transfer rules against the host's sample data. Each test loads the sample and may change
 * a rule or an entity row. It then runs a validation, a timer or a call, and reads back the EAS
 * calls, entity rows and SQL that the host recorded.
 */
using System.Collections.Generic;
using System.Linq;
using Jallevex.Host;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Jallevex.ExtendPort.Data.Tests
{
    /// <summary>The toll-rule adjustment bill, the bank list timer and the rules of the voucher source data, on the start's sample data.</summary>
    [Collection("host")]
    public class ShareCenterTests
    {
        /// <summary>
        /// Full type names of the adjustment bill handler and the voucher transfer command.
        /// </summary>
        const string Adjust = "Jallevex.ExtendPort.Data.ShareCenter.CustomerTollRuleAdjustData";
        const string Rbl = "Jallevex.ExtendPort.Data.ShareCenter.VoucherTrans";

        [Fact]
        public void AnAdjustmentIsSavedOnlyInTheOpenPeriod()
        {
            var platform = Host.LoadSample();
            // Adjustment 1 is dated in the open period and adjustment 2 in an earlier one.
            Assert.Equal("passed", platform.Validate(Adjust, "save", 2275516, 1));
            Assert.Equal("refused: 调整日期不能为以前期间", platform.Validate(Adjust, "save", 2275516, 2));
        }

        [Fact]
        public void ApprovingAnAdjustmentSendsItsTollsReceivableVoucher()
        {
            var platform = Host.LoadSample();
            Assert.Equal("passed", platform.Validate(Adjust, "approve", 2275516, 1));

            // The voucher's reference is the entity ID joined to the bill number.
            JObject voucher = JObject.Parse(Host.Eas.Calls.Single(c => c.Method == "setVoucher").Data);
            Assert.Equal("2275516_TZ0001", (string)voucher["参考信息"]);
            Assert.Equal(true, HostData.Entities[2275516].Rows[0]["isTrans"]);
            // The general toll that the adjustment covers is marked transferred as well.
            Assert.Contains("UPDATE jzGeneralToll SET IsTrans=1 WHERE ID=11", Host.Statements());
        }

        [Fact]
        public void ATransferredAdjustmentIsNotUnapproved()
        {
            var platform = Host.LoadSample();
            // Adjustment 2 has already been transferred, so unapproving it is refused.
            Assert.Equal("refused: 单据已经传送凭证，不能反审核", platform.Validate(Adjust, "unapprove", 2275516, 2));
        }

        [Fact]
        public void BanksChangedSinceTheLastUpdateAreTakenInByNumber()
        {
            var platform = Host.LoadSample();
            platform.Timer("Jallevex.ExtendPort.Data.ShareCenter.BankNumberNameTimer", new List<int> { 1 });

            var banks = HostData.Entities[2273951].Rows;
            // Banks are matched by number; existing bank 1 keeps its ID and takes the name sent by
            // EAS.
            Assert.Equal(new[] { "102584000002", "308584000013" }, banks.Select(b => (string)b["Number"]).ToArray());
            Assert.Equal(1, banks[0]["ID"]);
            Assert.Equal("中国工商银行深圳分行营业部", banks[0]["Name"]);
            var asked = JObject.Parse(Host.Eas.Calls.Single().Data);
            // The request starts from the last update time held in the data.
            Assert.Equal("2019-01-01 00:00:00", (string)asked["起始时间"]);
        }

        [Fact]
        public void AnExportRuleGroupsBillsByItsDimensions()
        {
            var platform = Host.LoadSample();
            var rule = HostData.Entities[2274405].Rows[0];
            // Dropping the month dimension and adding the house dimension splits the bills into
            // two groups, each with its own voucher.
            rule["IsMonth"] = false;
            rule["IsHouse"] = true;

            platform.Call(Rbl, "TransVoucher", new[] { "1" });

            Assert.Equal(2, Host.Eas.Calls.Count(c => c.Method == "setVoucher"));
            var links = HostData.Entities[2274357].Rows.Where(r => (int)r["ID"] > 1).ToList();
            // The link rows after the existing one point to two different vouchers.
            Assert.Equal(2, links.Select(r => r["ExVoucherID"]).Distinct().Count());
        }

        [Fact]
        public void FromTheConfirmMonthBillsConfirmedOnCollectionGoWithTheirReceiptsNotAsReceivables()
        {
            var platform = Host.LoadSample();
            // A confirm date inside the transferred period turns the rule on: bills under confirm
            // rule 2 leave the receivable query and join the receipt query through
            // jzCashJnlGeneralTollItem.
            HostData.Entities[2274362].Rows[0]["UseConfirmDate"] = new System.DateTime(2024, 5, 20);

            // The first argument is a JSON object keyed by the entities to transfer, here 601 and
            // 424.
            platform.Call(Rbl, "TransVoucher", new[] { "{\"601\":null,\"424\":null}", "1", "1" });
            string sql = HostData.Statements[0].ToString();
            Assert.Contains("FROM jzGeneralToll AS A", sql);
            Assert.Contains("and (Case when c.TollConfirmRuleID=0 then f.TollConfirmRuleID else c.TollConfirmRuleID end)<>2", sql);
            Assert.Contains("jzCashJnlGeneralTollItem t", sql);
            Assert.Contains("and (Case when c.TollConfirmRuleID=0 then f.TollConfirmRuleID else c.TollConfirmRuleID end)=2", sql);

            platform = Host.LoadSample();
            // With a confirm date after the period, neither query filters on the confirm rule.
            HostData.Entities[2274362].Rows[0]["UseConfirmDate"] = new System.DateTime(2024, 6, 1);
            platform.Call(Rbl, "TransVoucher", new[] { "1" });
            Assert.DoesNotContain("TollConfirmRuleID end)", HostData.Statements[0].ToString());
        }

        [Fact]
        public void AnEntrySummaryFillsTheTemplateOfItsBillTypeFromTheBill()
        {
            var platform = Host.LoadSample();
            // Gives the debit side of rule row 1 a summary whose template for bill type 601 lists
            // customer, period, toll item and bill number placeholders.
            HostData.Entities[2274363].Rows[0]["DebitAbstractID"] = 1;
            HostData.Entities[2274363].Relations["DebitAbstractID"] = 2279700;
            HostData.Entity(2279700).Rows.Add(HostData.ToRow(JObject.Parse("{ 'ID': 1 }")));
            HostData.Entity(2279700).Children[2279426] = "EASAbstractRuleID";
            HostData.Entity(2279426).Rows.Add(HostData.ToRow(JObject.Parse("{ 'ID': 1, 'EASAbstractRuleID': 1, 'BillType': 601, 'Model': '[客户] [期间] [收费项目] [单号]' }")));

            platform.Call(Rbl, "TransVoucher", new[] { "1" });

            var debits = ((JArray)JObject.Parse(Host.Eas.Calls.Single(c => c.Method == "setVoucher").Data)["分录"]).Where(x => (string)x["借贷方向"] == "1");
            // Each debit entry's summary is the template with each bracketed field replaced by
            // that bill's value.
            Assert.Equal(new[] { "Li Lei 202405 Property fee YS0011", "Han Mei 202405 Property fee YS0012" }, debits.Select(x => (string)x["分录摘要信息"]).ToArray());
        }
    }
}
