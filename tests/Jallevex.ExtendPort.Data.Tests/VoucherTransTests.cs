/*
 * Exercises VoucherTrans, which sends vouchers as JSON to the share centre through Host.Eas. It
 * records each sent voucher and its bills in entities 2274356 and 2274357 and flags the bills
 * through UPDATE statements. Each test calls a method by name with string arguments. It then
 * checks the Status of the returned dictionary, the JSON of the last setVoucher call, the rows
 * added and the SQL recorded. Withdrawing reverses this: it removes the share centre's voucher and
 * the record and clears the bills' flag.
 */
using System.Collections.Generic;
using System.Linq;
using Jallevex.Host;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Jallevex.ExtendPort.Data.Tests
{
    /// <summary>Voucher transfer to the EAS share centre, on the start's sample data.</summary>
    [Collection("host")]
    public class VoucherTransTests
    {
        const string Rbl = "Jallevex.ExtendPort.Data.ShareCenter.VoucherTrans";

        static Dictionary<string, object> Call(string method, params string[] args)
        {
            // Loads the sample afresh on every call, so a test that must edit data first loads the
            // platform and calls it itself.
            return (Dictionary<string, object>)Host.LoadSample().Call(Rbl, method, args);
        }

        static JObject LastVoucher()
        {
            // Takes the last setVoucher call, not the only one. Data holds the voucher as JSON
            // text.
            return JObject.Parse(Host.Eas.Calls.Last(c => c.Method == "setVoucher").Data);
        }

        static IEnumerable<Dictionary<string, object>> Added(int entityID)
        {
            // Rows with an ID above 1 count as added by the call under test.
            return HostData.Entities[entityID].Rows.Where(r => (int)r["ID"] > 1);
        }

        [Fact]
        public void AnOrganisationsReceivablesGoAsOneVoucherPerMonthAndAreMarkedTransferred()
        {
            var result = Call("TransVoucher", "1");

            Assert.Equal("OK", result["Status"]);
            JObject voucher = LastVoucher();
            Assert.Equal("C01", (string)voucher["单位编码"]);
            var entries = (JArray)voucher["分录"];
            // Debits and credits both total 318, so the voucher balances.
            Assert.Equal(318m, entries.Sum(x => (decimal)x["借方金额"]));
            Assert.Equal(318m, entries.Sum(x => (decimal)x["贷方金额"]));

            var record = Added(2274356).Single();
            // The record stores the number the share centre gave the voucher whose source number
            // equals the sent 参考信息.
            Assert.Equal(Host.Eas.Vouchers.Single(v => v.SourceNo == (string)voucher["参考信息"]).Number, record["VoucherNum"]);
            // Bills 11 and 12 share one voucher, and each gets its own bill record.
            Assert.Equal(new object[] { 11, 12 }, Added(2274357).Select(r => r["BillID"]).ToArray());
            Assert.Contains("UPDATE jzGeneralToll SET IsTrans=1 WHERE ID=11 UPDATE jzGeneralToll SET IsTrans=1 WHERE ID=12", Host.Statements());
        }

        [Fact]
        public void WithDetailForCompaniesEachCompanyBillIsAVoucherOfItsOwn()
        {
            var platform = Host.LoadSample();
            // IsOrgDetailAP on, isCompany on every bill of entity 601 and isSum off on every entry
            // row together split the bills into one voucher each.
            HostData.Entities[2274362].Rows[0]["IsOrgDetailAP"] = true;
            foreach (var row in HostData.Queries.Single(q => q.Match.Contains("a.EntityID=601")).Rows) row["isCompany"] = 1;
            foreach (var row in HostData.Entities[2274363].Rows.Concat(HostData.Entities[2274364].Rows)) row["isSum"] = false;

            var result = (Dictionary<string, object>)platform.Call(Rbl, "TransVoucher", new[] { "{\"601\":[11,12]}", "1", "1" });

            Assert.Equal("OK", result["Status"]);
            // The reference joins the entity ID and the bill number with '_'.
            Assert.Equal(new[] { "601_YS0011", "601_YS0012" }, Host.Eas.Calls.Select(c => (string)JObject.Parse(c.Data)["参考信息"]).ToArray());
            Assert.Equal(2, Added(2274356).Count());
        }

        [Fact]
        public void TheTollVoucherPutsEveryBillInTheCurrentPeriod()
        {
            Assert.Equal("OK", Call("TransTollVoucher", "{\"601\":[11]}", "1", "1")["Status"]);
            // The first statement fixes period 5 and date 2024-05-01 for every bill.
            Assert.Contains("5 AS Period,'2024-05-01' AS [Date]", HostData.Statements[0].ToString());
            Assert.Equal("2024-05-01", (string)LastVoucher()["记账日期"]);
        }

        [Fact]
        public void LateFeesGoToTheLateFeeAccountsApartFromTheBillsVoucher()
        {
            Assert.Equal("OK", Call("TransLateFeeVoucher", "{\"424\":[1]}", "1", "1")["Status"]);

            JObject voucher = LastVoucher();
            Assert.Equal("LF607_SK0001_21", (string)voucher["参考信息"]);
            var accounts = ((JArray)voucher["分录"]).Select(x => (string)x["科目编码"] + ":" + (decimal)x["原币金额"]).ToArray();
            // The 10.6 debit equals the 0.6 tax credit plus the 10.0 late-fee credit.
            Assert.Equal(new[] { "1001.01:10.6", "2221.01:0.6", "6051.01:10.0" }, accounts);
        }

        [Fact]
        public void TheTaxAdjustmentOfASettledPrepaymentIsSentAndRecorded()
        {
            Assert.Equal("OK", Call("TransAdjustTaxVoucher", "[31]", "1", "1")["Status"]);

            var accounts = ((JArray)LastVoucher()["分录"]).Select(x => (string)x["科目编码"]).ToArray();
            Assert.Equal(new[] { "1122.01", "2221.02" }, accounts);
            var adjustment = HostData.Entities[2275514].Rows.Single();
            // The recorded adjustment holds -1.5 tax against prepayment entry 31.
            Assert.Equal(-1.5m, adjustment["TaxAmount"]);
            Assert.Equal(31, adjustment["PreJnlID"]);
        }

        [Fact]
        public void CancellingPrepaymentsSendsTheReversalOfTheirOffsets()
        {
            Assert.Equal("OK", Call("TransCancelVoucher", "1")["Status"]);

            // The reference adds item ID 31 to entity and bill number, and the same item is then
            // flagged transferred.
            Assert.Equal("747_YS0031_31", (string)LastVoucher()["参考信息"]);
            Assert.Contains("UPDATE jzPreJnlGeneralTollItem SET IsTrans=1 WHERE ID=31", Host.Statements());
        }

        [Fact]
        public void ASentVoucherIsWithdrawnAndItsBillsAreFreedAgain()
        {
            var result = (Dictionary<string, object>)Host.LoadSample().Call(Rbl, "CancelTransVoucher", new[] { "[1]" });

            Assert.Equal("OK", result["Status"]);
            Assert.Empty(Host.Eas.Vouchers);
            Assert.DoesNotContain(HostData.Entities[2274356].Rows, r => r["ID"].Equals(1));
            // Withdrawing clears the flag on bill 10 and deletes record 1 together with the share
            // centre's voucher.
            Assert.Contains("UPDATE jzGeneralToll SET IsTrans=0 WHERE ID in(10)", Host.Statements());
        }

        [Fact]
        public void AVoucherOfAnEarlierPeriodIsNotWithdrawn()
        {
            var platform = Host.LoadSample();
            // Period 4 is before the period 5 used as current above.
            HostData.Queries.Single(q => q.Match == "FROM jzExVoucher WHERE ID IN").Rows[0]["Period"] = "4";

            var result = (Dictionary<string, object>)platform.Call(Rbl, "CancelTransVoucher", new[] { "[1]" });

            Assert.Equal("Failed", result["Status"]);
            // Failures come back under Exception as name/value pairs, one per refused voucher.
            Assert.Equal(":是以前期间的凭证，不能删除凭证", ((List<KeyValuePair<string, string>>)result["Exception"]).Single().Value);
        }

        [Fact]
        public void VouchersTheShareCentreMadeAreRecordedOnlyWithItsNumber()
        {
            var platform = Host.LoadSample();
            var message = (string)platform.Call(Rbl, "GenVoucherData", new[] { "[5,6]" });

            // Line endings are normalised to CRLF before comparing. YS0043 has no share number, so
            // only YS0041 is recorded.
            Assert.Equal("YS0041成功生成凭证数据\r\nYS0043没有共享单号，不能生成凭证数据\r\n", message.Replace("\r", "").Replace("\n", "\r\n"));
            Assert.Equal("601_YS0041", Added(2274356).Single()["GroupFlag"]);
            Assert.Equal(41, Added(2274357).Single()["BillID"]);
        }
    }
}
