using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jallevex.Host;
using Newtonsoft.Json.Linq;
using ServiceStandIns;
using Xunit;

namespace Jallevex.ExtendPort.Data.Tests
{
    /// <summary>Statements of the payment platform, the GDRC gateway and the mall saved as check lists and matched (stubs/Host/data/accountcheck.json).</summary>
    [Collection("host")]
    public class AccountCheckKftTests
    {
        /// <summary>
        /// Methods are called by this full type name through the platform, not by a direct
        /// reference.
        /// </summary>
        const string Kft = "Jallevex.ExtendPort.Data.AccountCheck.AccountCheckKFT";
        static readonly DateTime Day = new DateTime(2024, 5, 30);

        /// <summary>
        /// Reads one merchant's saved check rows from entity 2274819, leaving out rows with ID 1 or
        /// below so that only rows the call wrote are counted.
        /// </summary>
        static List<Dictionary<string, object>> CheckList(string merchant) { return HostData.Entities[2274819].Rows.Where(r => (string)r["CustomerNumber"] == merchant && (int)r["ID"] > 1).ToList(); }
        /// <summary>
        /// Single makes a test fail if an order number was saved twice or not at all.
        /// </summary>
        static Dictionary<string, object> Flow(List<Dictionary<string, object>> rows, string orderNo) { return rows.Single(r => (string)r["OrderNo"] == orderNo); }

        [Fact]
        public void ADaysFlowsOfEachMerchantAreSavedAsItsCheckList()
        {
            var platform = Host.LoadData("accountcheck.json");
            // With the date as the only argument every merchant's day is read; num is expected to
            // be 2, the two merchants checked below.
            var result = (Hashtable)platform.Call(Kft, "CheckListAndSave", new[] { "\"2024-05-30\"" });

            Assert.Equal(2, result["num"]);
            var kft = CheckList("M001");
            // The summary line below counts the same rows: 4 records, made of 3 payments (PO0001,
            // PO0002, PO0003) and 1 refund (RPO0003).
            Assert.Equal(4, kft.Count);
            // Cents become yuan; a platform sale keeps its amount apart from its share; a refund counts negative.
            Assert.Equal(120.0, Flow(kft, "PO0001")["TransAmount"]);
            Assert.Equal(0.6, Flow(kft, "PO0001")["Poundage"]);
            Assert.Equal(50.5, Flow(kft, "PO0002")["OrderAmount"]);
            Assert.Equal(true, Flow(kft, "PO0002")["IsTCBill"]);
            Assert.Equal(-80.0, Flow(kft, "RPO0003")["TransAmount"]);
            Assert.Equal("PO0003", Flow(kft, "RPO0003")["originalOrderNo"]);
            // The saved time keeps the hour of the flow, not just its day.
            Assert.Equal(Day.AddHours(9), Flow(kft, "PO0001")["TransTime"]);
            var gdrc = CheckList("GDC01");
            Assert.Equal(new object[] { "GO0001", "GO0002", "GR0001" }, gdrc.Select(r => r["OrderNo"]).ToArray());
            Assert.Equal(-88.0, Flow(gdrc, "GR0001")["TransAmount"]);
            // The gateway's own trade type is kept as it came.
            Assert.Equal(6, Flow(gdrc, "GO0002")["tradeType"]);
            var summary = HostData.Entities[2274820].Rows.Where(r => (DateTime)r["ListDate"] == Day).Select(r => (string)r["Description"]).ToList();
            Assert.Contains("记录4条,支付单3笔,退款单1笔,本次更新4笔", summary);
            // The day is replaced for this merchant: its rows from midnight up to the next
            // midnight are deleted before saving.
            Assert.Contains("delete from jzPayCheckList where CustomerNumber='M001' and TransTime>='2024-05-30' and TransTime<'2024-05-31'", Host.Statements());
        }

        [Fact]
        public void AFlowWithoutRemarkTakesTheDescriptionOfTheDaysActualRow()
        {
            var platform = Host.LoadData("accountcheck.json");
            // Clearing the remark of the second order makes the description come from the day's
            // other source.
            Host.Kft.Orders[1].Remark = "";
            platform.Call(Kft, "CheckListAndSave", new[] { "\"M001\"", "\"2024-05-30\"" });
            Assert.Equal("车位月租", Flow(CheckList("M001"), "PO0002")["Description"]);
            Assert.Equal("物业费", Flow(CheckList("M001"), "PO0001")["Description"]);
        }

        [Fact]
        public void ADayWithoutFlowsChangesNothing()
        {
            var platform = Host.LoadData("accountcheck.json");
            var result = (Hashtable)platform.Call(Kft, "CheckListAndSave", new[] { "\"M001\"", "\"2024-06-02\"" });
            Assert.Equal(0, result["status"]);
            Assert.Equal("没有查询到交易信息", result["msg"]);
            // No statement at all is issued, so a day without flows deletes nothing either.
            Assert.Empty(HostData.Statements);
        }

        [Fact]
        public void TheGatewayRefusesAStatementSignedWithAnotherKey()
        {
            var platform = Host.LoadData("accountcheck.json");
            var row = HostData.Entities[2274101].Rows.Single(r => (string)r["CustomerNumber"] == "GDC01");
            // A fresh 1024-bit RSA key replaces the merchant's stored sign, so the statement no
            // longer verifies under it.
            row["Sign"] = new System.Security.Cryptography.RSACryptoServiceProvider(1024).ToXmlString(true);
            var result = (Hashtable)platform.Call(Kft, "CheckListAndSave", new[] { "\"GDC01\"", "\"2024-05-30\"" });
            Assert.Equal(0, result["status"]);
            Assert.Equal("返回结果为空", result["msg"]);
            // The gateway's reply carries the verify failure, while the method reports only an
            // empty result.
            Assert.Contains(Host.Requests, r => r.Path == "/getFile" && r.Reply.Contains("验签失败"));
            Assert.Empty(CheckList("GDC01"));
        }

        [Fact]
        public void TheFlowsOfAUserOrMerchantAreAnsweredWithoutSaving()
        {
            var platform = Host.LoadData("accountcheck.json");
            var byUser = (Hashtable)platform.Call(Kft, "CheckAccountByUser", new[] { "\"2024-05-30\"" });
            var data = (Hashtable)byUser["data"];
            Assert.Equal(new[] { "PO0001", "PO0002", "PO0003", "RPO0003" }, data.Keys.Cast<string>().OrderBy(k => k).ToArray());
            var refund = (Hashtable)data["RPO0003"];
            Assert.Equal(1, refund["isRefund"]);
            // Refund amounts and poundage come back negative as decimals, here -80.00 and -0.40.
            Assert.Equal(-80.00m, refund["amount"]);
            Assert.Equal(-0.40m, refund["poundage"]);
            // Only one platform call is made, and it names the user's account.
            Assert.Equal("A001", (string)JObject.Parse(Host.Kft.Calls.Single().Value)["accountId"]);

            // A merchant query takes a start day and an end time, and it covers every merchant.
            var byMerchant = (Hashtable)platform.Call(Kft, "CheckAccountByMerchant", new[] { "\"2024-05-31\"", "\"2024-05-31T23:59:59\"" });
            Assert.Equal(new[] { "PO0004" }, ((Hashtable)byMerchant["data"]).Keys.Cast<string>().ToArray());
            // The payment platform does not know the GDRC merchant.
            Assert.Contains("商户号[GDC01]2024-05-31获取对账信息失败:unknown secMerchantId GDC01", (string)byMerchant["msg"]);
            // Neither query writes check rows.
            Assert.Empty(CheckList("M001"));
        }

        [Fact]
        public void PaidAndRefundedOrdersUpdateTheOrderList()
        {
            var platform = Host.LoadData("accountcheck.json");
            var result = (Hashtable)platform.Call(Kft, "QueryOrderPaymentAndSave", new[] { "\"M001\"", "\"2024-05-30\"", "\"2024-06-01\"" });

            Assert.Equal(1, result["status"]);
            var orders = HostData.Entities[2274821].Rows;
            // Four rows rather than five, because the order already held is updated instead of
            // added.
            Assert.Equal(4, orders.Count);
            // The order held already is updated in place.
            Assert.Equal("CH0001", orders[0]["TransNo"]);
            Assert.Equal(120.0, orders[0]["TransAmount"]);
            var refunded = orders.Single(r => (string)r["OrderNo"] == "PO0003");
            Assert.Equal(true, refunded["IsRefundBill"]);
            Assert.Equal(-80.0, refunded["TransAmount"]);
            Assert.Equal("RPO0003", refunded["originalOrderNo"]);
        }

        [Fact]
        public void AGdrcMerchantsOrdersComeFromItsStatementFile()
        {
            var platform = Host.LoadData("accountcheck.json");
            // An extra trade in status "F" is added to the gateway, and the expected orders below
            // leave it out.
            Host.Gdrc.Trades.Add(new GdrcGatewayService.GdrcTrade { Merchant = "GDC01", Time = Day.AddHours(12), OrderNo = "GO0003", ChannelNo = "GCH0009", Status = "F", Amount = 10m });
            var result = (Hashtable)platform.Call(Kft, "QueryOrderPaymentAndSave", new[] { "\"GDC01\"", "\"2024-05-30\"", "\"2024-05-31\"" });

            Assert.Equal(1, result["status"]);
            var orders = HostData.Entities[2274821].Rows.Where(r => (string)r["CustomerNumber"] == "GDC01").ToList();
            Assert.Equal(new object[] { "GO0001", "GO0002", "GR0001" }, orders.Select(r => r["OrderNo"]).ToArray());
            Assert.Equal(-88.0, orders[2]["TransAmount"]);
            // Exactly one statement file is fetched, named by merchant and day.
            Assert.Equal("GDC01-20240530", Host.Gdrc.Files.Single());
        }

        [Fact]
        public void TheMallsRecordsOfADayReplaceItsMallList()
        {
            var platform = Host.LoadData("accountcheck.json");
            var result = (Hashtable)platform.Call(Kft, "MallListAndSave", new[] { "\"M001\"", "\"2024-05-30\"" });

            // The message counts records, payments and rows updated in the same way as the check
            // list summary.
            Assert.Equal("记录2条,支付单2笔,本次更新2笔", result["msg"]);
            var mall = HostData.Entities[2275893].Rows;
            Assert.Equal(new object[] { "PO0001", "MO0009" }, mall.Select(r => r["OrderNo"]).ToArray());
            Assert.Equal(45.5m, mall[1]["TransAmount"]);
            Assert.Equal(6, mall[1]["CustomerID"]);
            Assert.Contains("delete from jzMallCheckList where CustomerNumber='M001' and TransTime>='2024-05-30' and TransTime<'2024-05-31'", Host.Statements());
            // The mall is asked from the start of the day, with the time written out.
            Assert.Equal("2024-05-30 00:00:00", (string)JObject.Parse(Host.Mall.Calls.Single())["BeginDate"]);
        }

        [Fact]
        public void WithoutTheMallsAddressNothingIsAsked()
        {
            var platform = Host.LoadData("accountcheck.json");
            // Once profile 455 is gone the call fails before any request reaches the mall.
            HostData.Profiles.Remove("455");
            var result = (Hashtable)platform.Call(Kft, "MallListAndSave", new[] { "\"M001\"", "\"2024-05-30\"" });
            Assert.Equal(0, result["status"]);
            Assert.Empty(Host.Mall.Calls);
        }

        [Fact]
        public void MatchingADayResetsItThenLinksEachRowToItsLedgerByTransactionNumber()
        {
            var platform = Host.LoadData("accountcheck.json");
            // A metadata table is added that lists entity 2275017, so that ledger joins the match
            // while 2273465, absent from it, does not.
            HostData.Entities[10] = new EntityTable { Table = "jzDataEntity" };
            HostData.Entities[10].Rows.Add(new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { ["ID"] = 2275017, ["TableName"] = "jzParkBussiCharge" });
            // The time given is 08:00, but the reset covers the whole day, from 00:00:00 to
            // 23:59:59, as the update below shows.
            platform.Call(Kft, "UpdateCheckList", new[] { "true", "\"M001\"", "\"2024-05-30T08:00:00\"" });

            string match = HostData.Statements[0].ToString();
            Assert.StartsWith("declare @shopTable table(", match);
            Assert.Contains("update jzPayCheckList set EntityID=0,RefID=0,IsRefund=0,FromSource=0,RefundDate='1799-2-1', RefundOrderNo='',RefundTransNo='',CheckResult=0,MatchDate=getdate() where CustomerNumber='M001' and TransTime>='2024-05-30 00:00:00' and TransTime<='2024-05-30 23:59:59'", match);
            Assert.Contains("from jzMallCheckList", match);
            // Optional ledgers join only when the metadata has them.
            Assert.Contains("2275017 as EntityID", match);
            Assert.DoesNotContain("2273465 as EntityID", match);
            // Without profile 783 set to 4 the unmatched rows are not marked with check result 4.
            Assert.DoesNotContain("update jzPayCheckList set CheckResult=4", match);
            // A second statement copies poundage onto the cash journal.
            Assert.Contains("update a set a.Poundage=b.Poundage from jzCashJnl a", HostData.Statements[1].ToString());
        }

        [Fact]
        public void Profile783Value4MatchesScanRequestsByOrderNumber()
        {
            var platform = Host.LoadData("accountcheck.json");
            // Value 4 switches the match to scan requests by order number, drops the mall list and
            // adds the check-result-4 mark.
            HostData.Entities[414].Rows.Single(r => (int)r["ID"] == 783)["Value"] = "4";
            platform.Call(Kft, "UpdateCheckList", new[] { "false", "\"M001\"", "\"2024-05-30\"" });

            string match = HostData.Statements[0].ToString();
            Assert.Contains("SELECT 2274100 AS EntityID, OrderNo as TransNo,0 as IsRefundBill FROM jzScanReceiveRequest", match);
            Assert.DoesNotContain("jzMallCheckList", match);
            Assert.Contains("update jzPayCheckList set CheckResult=4", match);
            Assert.Contains("jzPayCheckListActual", match);
        }

        [Fact]
        public void AScanDeviceIsRegisteredOnlyWithThePlatformsAddress()
        {
            var platform = Host.LoadData("accountcheck.json");
            Assert.Equal("1", platform.Call(Kft, "UploadDeviceinfo", new[] { "\"M001\"", "\"DEV01\"" }));
            Assert.Equal("M001/DEV01 00", Host.Kft.Devices.Single());
            // An unknown merchant gets "0".
            Assert.Equal("0", platform.Call(Kft, "UploadDeviceinfo", new[] { "\"M999\"", "\"DEV02\"" }));

            HostData.Profiles.Remove("669");
            Assert.Equal("0", platform.Call(Kft, "UploadDeviceinfo", new[] { "\"M001\"", "\"DEV03\"" }));
            // Only the two calls made before profile 669 was removed reached the platform.
            Assert.Equal(2, Host.Kft.Calls.Count);
        }
    }
}
