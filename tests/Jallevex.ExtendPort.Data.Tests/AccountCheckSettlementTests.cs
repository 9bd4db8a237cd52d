/*
 * Calls the report class's DownLoad over a range of days and checks three things: what it asks of
 * the settlement service (Host.Settle), the settled rows it stores in entity 2275362, and the
 * payment checks it adds to entity 2274819. Host.Settle.Calls holds one entry per merchant and
 * day: the merchant number and the day with no separators. The tests also cover a repeated
 * download, a file whose sign the service refuses, and a merchant that is not the default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jallevex.Host;
using Xunit;

namespace Jallevex.ExtendPort.Data.Tests
{
    /// <summary>Settlement files of the acquiring bank downloaded per merchant and day (stubs/Host/data/accountcheck.json).</summary>
    [Collection("host")]
    public class AccountCheckSettlementTests
    {
        const string Report = "Jallevex.ExtendPort.Data.SysIncome.GHBankAccountDataReport";

        static List<Dictionary<string, object>> Settled() { return HostData.Entities[2275362].Rows; }
        /// <summary>
        /// Payment checks, leaving out the row with ID 1 so only rows with higher IDs are counted.
        /// </summary>
        static List<Dictionary<string, object>> Checks() { return HostData.Entities[2274819].Rows.Where(r => (int)r["ID"] > 1).ToList(); }

        [Fact]
        public void EachDaysSignedSettlementFileIsKeptAndItsWalletPaymentsAreChecked()
        {
            var platform = Host.LoadData("accountcheck.json");
            // The range includes both ends: two days give two calls for the one merchant.
            Assert.Equal("下载完成！已下载过的数据将自动过滤！", platform.Call(Report, "DownLoad", new[] { "\"2024-05-30\"", "\"2024-05-31\"" }));

            Assert.Equal(new[] { "ZY0000000000001 20240530", "ZY0000000000001 20240531" }, Host.Settle.Calls);
            // Rows are stored in file order, one per merchant order number.
            Assert.Equal(new object[] { "ZO0001", "ZO0002" }, Settled().Select(r => r["MerchantOrderNo"]).ToArray());
            var first = Settled()[0];
            Assert.Equal("100.00", first["Amount"]);
            // Amount and SettleAmount are kept as text with two decimals, as strings rather than
            // numbers.
            Assert.Equal("99.70", first["SettleAmount"]);
            Assert.Equal("R00000000001", first["CanKaoNo"]);
            Assert.Equal("622200******1234", Settled()[1]["TradeCardNo"]);
            // Only the WeChat payment gets a payment check, with the organisation of the merchant's settlement account.
            var check = Checks().Single();
            Assert.Equal("ZO0001", check["OrderNo"]);
            Assert.Equal(1, check["OrganizationID"]);
            Assert.Equal(new DateTime(2024, 5, 30, 9, 30, 15), check["TransTime"]);
            Assert.Equal(424, check["EntityID"]);
        }

        [Fact]
        public void ADayDownloadedAgainAddsNothing()
        {
            var platform = Host.LoadData("accountcheck.json");
            // A second download of the same day leaves only the two rows and one check from the
            // first run.
            platform.Call(Report, "DownLoad", new[] { "\"2024-05-30\"", "\"2024-05-30\"" });
            platform.Call(Report, "DownLoad", new[] { "\"2024-05-30\"", "\"2024-05-30\"" });
            Assert.Equal(2, Settled().Count);
            Assert.Single(Checks());
        }

        [Fact]
        public void AFileRefusedForItsSignIsNotRead()
        {
            var platform = Host.LoadData("accountcheck.json");
            // Changing the key the service holds for the merchant makes the file's sign fail.
            Host.Settle.Merchants["ZY0000000000001"] = "another key";
            platform.Call(Report, "DownLoad", new[] { "\"2024-05-30\"", "\"2024-05-30\"" });
            Assert.Empty(Settled());
            // The service's refusal shows in Host.Requests, and no settled row is stored.
            Assert.Contains(Host.Requests, r => r.Reply == "ERROR: sign error");
        }

        [Fact]
        public void OnlyTheDefaultZyjhMerchantIsAsked()
        {
            var platform = Host.LoadData("accountcheck.json");
            // Clearing isDefault on the ZYJHPay row of entity 2274101 leaves no merchant to ask.
            HostData.Entities[2274101].Rows.Single(r => (string)r["PortType"] == "ZYJHPay")["isDefault"] = false;
            platform.Call(Report, "DownLoad", new[] { "\"2024-05-30\"", "\"2024-05-30\"" });
            Assert.Empty(Host.Settle.Calls);
        }
    }
}
