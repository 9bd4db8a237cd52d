/*
 * Tests MeterCommon's top-ups, refunds, resets and readings, and the MeterBalance timer, on
 * meter.json data. Load reloads the data and calls UseActset before each scenario. Results are
 * read from host entities, 2279950 for readings, 602 toll bills, 424 receipts, 608 lines linking
 * the two, 2279952 top-up records and 2272928 payments, and from Host.TqMeter, which keeps each
 * meter's balance by collector and meter number plus the commands sent and the history queries
 * made. A top-up charges the meter before the customer is looked up, so a later failure leaves the
 * meter charged with no bills.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jallevex.Host;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Jallevex.ExtendPort.Data.Tests
{
    /// <summary>TQ water and electricity meters: top-ups, refunds and readings (stubs/Host/data/meter.json).</summary>
    [Collection("host")]
    public class MeterTests
    {
        const string Meter = "Jallevex.ExtendPort.Data.Meter.MeterCommon";

        /// <summary>
        /// Returns the live row list, so changes made through it alter the loaded data, as the
        /// reading-start test relies on.
        /// </summary>
        static List<Dictionary<string, object>> Rows(int entity) { return HostData.Entities[entity].Rows; }

        /// <summary>
        /// The timer tests ignore the returned platform and build a new Platform after loading.
        /// </summary>
        static JallevexHost.Platform Load()
        {
            var platform = Host.LoadData("meter.json");
            Host.UseActset();
            return platform;
        }

        [Fact]
        public void MeterBalanceStoresTheDaysReadingsOfEachHouseMeter()
        {
            Load();
            new JallevexHost.Platform().Timer("Jallevex.ExtendPort.Data.Meter.MeterBalance", new List<int> { 1 });

            var water = Rows(2279950).Single(r => (int)r["HouseMeterID"] == 1);
            // The water meter reports its use and balance directly: 12.5 used and 87.5 left.
            Assert.Equal(12.5m, water["UseValue"]);
            Assert.Equal(87.5m, water["Balance"]);
            // The electricity meter reports "use|0|balance" and gets its first row.
            var elec = Rows(2279950).Single(r => (int)r["HouseMeterID"] == 2);
            // The values are compared as strings so their stored types do not matter; 7 is the
            // meter's organisation.
            Assert.Equal(new[] { "240", "35.2", "7" }, new[] { elec["UseValue"], elec["Balance"], elec["OrganizationID"] }.Select(v => v.ToString()));
            // GetTime is today at midnight, stored as a formatted string.
            Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd 00:00:00"), elec["GetTime"]);
        }

        [Fact]
        public void ReadingsStartAtTheLatestReadingWithinTwoDaysElseAtToday()
        {
            Load();
            // Row 0 is moved to yesterday and a copy with ID 2 at an older time is added, so the
            // start must be the latest reading, yesterday; the copy keeps key lookups
            // case-insensitive.
            string yesterday = DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd HH:mm:ss");
            Rows(2279950)[0]["GetTime"] = yesterday;
            Rows(2279950).Add(new Dictionary<string, object>(Rows(2279950)[0], StringComparer.OrdinalIgnoreCase) { ["ID"] = 2, ["GetTime"] = "2024-05-01 00:00:00" });
            new JallevexHost.Platform().Call(Meter, "GetData", new string[0]);
            // The query is URL-encoded, a space as + and a colon as %3a, compared ignoring case:
            // 08:00:00 becomes 08%3a00%3a00.
            Assert.Contains("start_time=" + yesterday.Replace(" ", "+").Replace(":", "%3a"), Host.TqMeter.HistoryQueries.Single(), StringComparison.OrdinalIgnoreCase);

            // A fresh load has no reading within two days, so the start falls back to today at
            // midnight.
            Load();
            new JallevexHost.Platform().Call(Meter, "GetData", new string[0]);
            Assert.Contains("start_time=" + DateTime.Today.ToString("yyyy-MM-dd") + "+00%3a00%3a00", Host.TqMeter.HistoryQueries.Single(), StringComparison.OrdinalIgnoreCase);
        }

        [Fact]
        public void GetDataInfoReadsAPageOfTheTimeAndStoresIt()
        {
            var platform = Load();
            // The first argument is the offset into the day's readings, and the time range goes as
            // JSON string literals.
            var page = (Data.Meter.DataResultDto)platform.Call(Meter, "GetDataInfo", new[] { "1", "\"2024-05-20 00:00:00\"", "\"2024-05-20 23:59:59\"" });

            // Three readings that day; from offset 1 the water balance and the electricity reading.
            Assert.Equal(new object[] { 1, "3", 2 }, new object[] { page.status, page.total, page.data.Count });
            Assert.Equal(87.5m, Rows(2279950).Single(r => (int)r["HouseMeterID"] == 1)["Balance"]);
            Assert.Equal("2024-05-20 00:00:00", Rows(2279950).Single(r => (int)r["HouseMeterID"] == 2)["GetTime"]);
        }

        [Fact]
        public void RechargeSendsOneSignedCommandAndReturnsThePlatformsAnswer()
        {
            var platform = Load();
            // House meter 2 with collector C100, meter E001, amount 15 and operation ID OP-2.
            var result = (Data.Meter.TollResultDto)platform.Call(Meter, "Recharge", new[] { "2", "\"C100\"", "\"E001\"", "15", "\"OP-2\"" });

            Assert.Equal("SUCCESS", result.status);
            Assert.Contains("\"opr_id\":\"OP-2\",\"status\":\"SUCCESS\"", result.response_content);
            JObject command = Host.TqMeter.Commands.Single();
            // The command goes to the recharge path with the money as a decimal and must_online
            // set.
            Assert.Equal(new object[] { "/api/ele_security/recharge", 15m, true }, new object[] { (string)command["path"], (decimal)command["params"]["money"], (bool)command["must_online"] });
            // 50.2 less the 15 charged leaves 35.2, the balance the reading stores for this meter.
            Assert.Equal(50.2m, Host.TqMeter.Meters["C100/E001"].Balance);
            // The operation ID is the platform's key: the same one is refused.
            platform.Call(Meter, "Recharge", new[] { "2", "\"C100\"", "\"E001\"", "15", "\"OP-2\"" });
            // The balance is unchanged, so the repeated operation ID had no effect.
            Assert.Equal(50.2m, Host.TqMeter.Meters["C100/E001"].Balance);
        }

        [Fact]
        public void ATopUpChargesTheMeterAndRecordsTheTollReceiptAndPayment()
        {
            var platform = Load();
            // Tops up house meter 1 by 50 with transaction number WX1; the empty customer code
            // leaves the payer to the house's resident.
            Assert.Equal("充值成功", platform.Call(Meter, "MeterReCharge", new[] { "1", "50", "1", "\"微信充值\"", "\"\"", "\"WX1\"" }));

            // 87.5 on the water meter plus 50 gives 137.5.
            Assert.Equal(137.5m, Host.TqMeter.Meters["C100/W001"].Balance);
            var toll = Rows(602).Single();
            // Water (4.01.01) at 3% tax; the bill date moves into the open period 2024-05; the house's resident pays.
            Assert.Equal(new object[] { 31, 50m, 1.46m, new DateTime(2024, 5, 1), 21 }, new[] { toll["TollItemID"], toll["Amount"], toll["TaxAmount"], toll["ShouldTollDate"], toll["CustomerID"] });
            var cash = Rows(424).Single();
            // The settlement account is the parent organisation's default; the receipt carries the transaction number.
            Assert.Equal(new object[] { 5, "WX1", 50m }, new[] { cash["SettleAccountID"], cash["TransNo"], cash["Amount"] });
            var line = Rows(608).Single();
            // The line row ties the receipt to the toll bill.
            Assert.Equal(new[] { cash["ID"], toll["ID"] }, new[] { line["CashJnlID"], line["MeterTollID"] });
            // OperationType 1 marks a top-up; the refund test sees 2.
            Assert.Equal(1, Rows(2279952).Single()["OperationType"]);
            var payment = Rows(2272928).Single();
            // The payment's bill number is the toll bill number with an M_ prefix.
            Assert.Equal(new object[] { "WX1", "M_" + toll["BillNO"], true, "丙住户" }, new[] { payment["PayNo"], payment["BillNo"], payment["isCancel"], payment["Customer"] });
        }

        [Fact]
        public void ATransactionNumberAlreadyPaidIsNotChargedAgain()
        {
            var platform = Load();
            platform.Call(Meter, "MeterReCharge", new[] { "1", "50", "1", "\"\"", "\"\"", "\"WX1\"" });
            // The repeat is refused, leaving one command and one toll bill.
            Assert.Equal("该笔销账请求已销账，不能重复请求", platform.Call(Meter, "MeterReCharge", new[] { "1", "50", "1", "\"\"", "\"\"", "\"WX1\"" }));
            Assert.Single(Host.TqMeter.Commands);
            Assert.Single(Rows(602));
        }

        [Fact]
        public void WithTheProfileSetTheReceiptLeavesTheTransactionNumberOut()
        {
            var platform = Load();
            // With profile 2279954/7 set to 1 the receipt's TransNo is empty while the payment
            // keeps WX1.
            HostData.Profiles["2279954/7"] = "1";
            platform.Call(Meter, "MeterReCharge", new[] { "1", "50", "1", "\"\"", "\"\"", "\"WX1\"" });
            Assert.Equal("", Rows(424).Single()["TransNo"]);
            Assert.Equal("WX1", Rows(2272928).Single()["TransNo"]);
        }

        [Fact]
        public void ACustomerCodeNamesThePayerAndAnUnknownOneFailsAfterTheMeterWasCharged()
        {
            var platform = Load();
            platform.Call(Meter, "MeterReCharge", new[] { "2", "20", "1", "\"\"", "\"K0022\"", "\"\"" });
            // Customer code K0022 resolves to customer 22, and with no transaction number no
            // payment row appears.
            Assert.Equal(22, Rows(602).Single()["CustomerID"]);
            Assert.Empty(Rows(2272928));

            Assert.StartsWith("充值失败:未找到对应的客户信息", (string)platform.Call(Meter, "MeterReCharge", new[] { "2", "20", "1", "\"\"", "\"K9999\"", "\"\"" }));
            // The platform took the top-up before the customer was looked up.
            Assert.Equal(75.2m, Host.TqMeter.Meters["C100/E001"].Balance);
            Assert.Single(Rows(602));
        }

        [Fact]
        public void APlatformRefusalOrAnIncompleteMeterRecordsNothing()
        {
            var platform = Load();
            Host.TqMeter.Meters.Remove("C100/W001");
            // A meter the platform does not know comes back as its refusal text.
            Assert.Equal("仪表[C100/W001]不存在", platform.Call(Meter, "MeterReCharge", new[] { "1", "50", "1", "\"\"", "\"\"", "\"\"" }));
            // House meter 3 lacks a collector or meter number, and the message names its ID.
            Assert.Equal("充值失败:房间仪表id为3的采集器id或表号为空", platform.Call(Meter, "MeterReCharge", new[] { "3", "50", "1", "\"\"", "\"\"", "\"\"" }));
            // Neither failure writes a toll bill or a top-up record.
            Assert.Empty(Rows(602));
            Assert.Empty(Rows(2279952));
        }

        [Fact]
        public void ARefundClearsTheMeterAndRecordsANegativeTopUp()
        {
            var platform = Load();
            // Refunds 20 from house meter 2 against receipt 9.
            Assert.Equal("退款成功", platform.Call(Meter, "MeterRefund", new[] { "9", "2", "20", "1", "\"退户\"", "\"\"" }));

            // The whole balance is cleared, not only the 20 refunded.
            Assert.Equal(0m, Host.TqMeter.Meters["C100/E001"].Balance);
            var refund = Rows(2279952).Single();
            // The top-up record stores the refund as -20 with OperationType 2 and receipt 9.
            Assert.Equal(new object[] { -20m, 2, 9, 2 }, new[] { refund["ReChargeMoney"], refund["OperationType"], refund["CashJnlID"], refund["MeterTypeID"] });
        }

        [Fact]
        public void ResetRechargesAWaterMeterWithWhatIsLeftAndReopensAnElectricityMeter()
        {
            var platform = Load();
            // Water: the stored balance 100 less the refund 30 goes back on the meter.
            Assert.Equal("退款成功", platform.Call(Meter, "Reset", new[] { "1", "30" }));
            // 87.5 on the meter plus the 70 left gives 157.5.
            Assert.Equal(157.5m, Host.TqMeter.Meters["C100/W001"].Balance);
            // 130 exceeds the stored 100, so it fails without a command, and Single confirms only
            // the first reset's one.
            Assert.StartsWith("退款失败:退款金额不能超余额", (string)platform.Call(Meter, "Reset", new[] { "1", "130" }));
            Assert.Single(Host.TqMeter.Commands);

            // The electricity meter is reopened through open_acount with a balance equal to the
            // amount given, here 12.
            Assert.Equal("退款成功", platform.Call(Meter, "Reset", new[] { "2", "12" }));
            Assert.Equal(12m, Host.TqMeter.Meters["C100/E001"].Balance);
            Assert.Equal("/api/ele_security/open_acount", (string)Host.TqMeter.Commands.Last()["path"]);
        }

        [Fact]
        public void CreateTollBillRecordsTheBillsOfATopUpDoneElsewhere()
        {
            var platform = Load();
            // Records bills for an amount of 30 with operation ID OP-1 without sending any meter
            // command.
            string msg = (string)platform.Call(Meter, "CreateTollBill", new[] { "1", "[2279951,2]", "30", "21", "1", "\"柜台\"", "\"{}\"", "\"OP-1\"", "\"\"" });

            // The message names the receipt and toll bill numbers the call created.
            Assert.Equal("现金收款单" + Rows(424).Single()["BillNO"] + ",抄表费用单" + Rows(602).Single()["BillNO"], msg);
            // Electricity (4.05.01) at 13%: 30 * 0.13 / 1.13.
            Assert.Equal(3.45m, Rows(602).Single()["TaxAmount"]);
            Assert.Equal("OP-1", Rows(2279952).Single()["OperationID"]);
            Assert.Empty(Host.TqMeter.Commands);
        }
    }
}
