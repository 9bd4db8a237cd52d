/*
 * Checks how bank statement lines of one account are matched to open tolls and deposit details,
 * both by rule (AutoTransfer) and by hand (ManualTransfer). Each test calls Load, which reads
 * banktransfer.json and empties the static config cache. A test may then change the loaded query
 * answers, profiles or config rows before it calls the class by name. Automatic matching is judged
 * on the SQL text the host recorded, and manual matching on the rows written into the host's
 * entities.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jallevex.ExtendPort.Data.BankTransfer;
using Jallevex.Host;
using Xunit;

namespace Jallevex.ExtendPort.Data.Tests
{
    /// <summary>Bank statement lines matched to tolls and deposits, by rule and by hand (stubs/Host/data/banktransfer.json).</summary>
    [Collection("host")]
    public class BankTransferMatchingTests
    {
        const string Compare = "Jallevex.ExtendPort.Data.BankTransfer.BankTransferCompareData";
        /// <summary>
        /// AutoTransfer arguments, each JSON-quoted: the settlement account, the first day and the
        /// last day. The first test shows the last day turned into a strict bound on the next day:
        /// 2024-05-31 becomes Date&lt;'2024-06-01'.
        /// </summary>
        static readonly string[] Auto = { "\"755900000110101\"", "\"2024-05-30\"", "\"2024-05-31\"" };

        /// <summary>
        /// BankTransferConfig.Configs is static, so it is cleared after each load. Config rows
        /// edited by a test, as in the exact-amount test, are then read afresh and not taken from
        /// an earlier test.
        /// </summary>
        static JallevexHost.Platform Load()
        {
            var platform = Host.LoadData("banktransfer.json");
            BankTransferConfig.Configs.Clear();
            return platform;
        }

        /// <summary>
        /// Text of the i-th SQL statement the host recorded, counted from 0 in the order sent.
        /// </summary>
        static string Sql(int i) { return HostData.Statements[i].ToString(); }

        [Fact]
        public void ALinesAmountIsSpreadOverTheCustomersTollsOldestFirst()
        {
            var platform = Load();
            string result = (string)platform.Call(Compare, "AutoTransfer", Auto);

            Assert.Contains("自动对账成功1条", result);
            // The query reads the unmatched lines of the account in the days asked and the open tolls of the account's organisations.
            Assert.Contains("WHERE a.SettleBankAccount='755900000110101' AND a.Date>='2024-05-30' And a.Date<'2024-06-01' AND a.CompareStatus=0", Sql(0));
            // The second statement is one batch that writes the toll lines and marks the statement
            // line matched.
            string insert = Sql(1);
            // 80.00 pays the April toll (50.00) and 30.00 of the May one; nothing is left for the deposit.
            Assert.Contains("select 2 as ListID,6 as CustomerID,21 as GeneralTollID,0 as MeterTollID,0 as tempTollID,50.0 as Amount,50.0 as RecAmount", insert);
            Assert.Contains("select 2 as ListID,6 as CustomerID,22 as GeneralTollID,0 as MeterTollID,0 as tempTollID,50.0 as Amount,30.0 as RecAmount", insert);
            Assert.DoesNotContain("jzBankTransferForegift", insert);
            Assert.Contains("update jzBankTransferList SET CompareStatus=1,BankTransferConfigID=1 where ID=2", insert);
        }

        [Fact]
        public void ADepositDetailTakesWhatTheTollsLeave()
        {
            var platform = Load();
            // Every row of the third query answer gets RecAmount 130.00. The test expects the
            // 30.00 the two 50.00 tolls leave to go to the deposit detail.
            HostData.Queries[2].Rows.ForEach(r => r["RecAmount"] = 130.0m);
            platform.Call(Compare, "AutoTransfer", Auto);

            // The expected text holds today's date, so it is built at run time; the line break in
            // its last literal is turned into a space before comparing.
            Assert.Contains("select 2 as BankTransferListID,6 as CustomerID,4 as HouseID,9 as ForegiftItemID,30.0 as Amount,'" + DateTime.Now.ToString("yyyy-MM-dd") + "' as Date,82 as ForegiftID,\r\n821 as ForgiftDetailID".Replace("\r\n", " "), Sql(1));
        }

        [Fact]
        public void WithoutProfile945DepositsAreLeftOut()
        {
            var platform = Load();
            HostData.Profiles.Remove("945");
            platform.Call(Compare, "AutoTransfer", Auto);
            Assert.DoesNotContain("FROM jzForegift", Sql(0));

            // Loading again brings back profile 945, and the deposit query returns to the first
            // statement.
            platform = Load();
            platform.Call(Compare, "AutoTransfer", Auto);
            Assert.Contains("FROM jzForegift", Sql(0));
        }

        [Fact]
        public void WithExactAmountsTheDatabaseMatchesWholeLinesInOneStatement()
        {
            var platform = Load();
            // All three flags set on the first config row make matching one statement that joins
            // on payer name and exact amount.
            var config = HostData.Entities[2279850].Rows[0];
            config["isAmount"] = true;
            config["isPayName"] = true;
            config["isSingle"] = true;
            // This answer to the UPDATE returns the matched line, and the result message is built
            // from it: account, name and amount 80.00.
            HostData.Queries.Insert(0, new QueryAnswer { Match = "UPDATE a SET CompareStatus=1,BankTransferConfigID=1", Rows = new List<Dictionary<string, object>> { new Dictionary<string, object> { ["PayBankAccount"] = "6222000033334444", ["PayBankName"] = "韩梅", ["Amount"] = 80.0m } } });

            string result = (string)platform.Call(Compare, "AutoTransfer", Auto);

            Assert.Contains("账号：6222000033334444 户名：韩梅 金额80.00 对账成功", result);
            Assert.Single(HostData.Statements);
            Assert.Contains("AND b.BankAccountName=p.PayBankName", Sql(0));
            Assert.Contains("AND t.CustomerNum=1", Sql(0));
            Assert.Contains("and t.Amount=a.Amount", Sql(0));
            Assert.Contains("INSERT INTO dbo.jzBankTransferTollList", Sql(0));
        }

        [Fact]
        public void AnUnmatchedLineIsMatchedByHandToTollsAndDepositDetails()
        {
            var platform = Load();
            // Line ID 2 plus JSON items: a toll (entity 601, 50.00), a deposit detail (entity 468,
            // 30.00) and a receivable (entity 2270135, 20.00).
            string result = (string)platform.Call(Compare, "ManualTransfer", new[] { "2", "[{\"EntityID\":601,\"CustomerID\":6,\"BillID\":21,\"TollAmount\":50.0,\"Amount\":50.0,\"TollItemID\":7,\"OrganizationID\":1,\"HouseID\":4},"
                + "{\"EntityID\":468,\"CustomerID\":6,\"BillID\":82,\"TollDetailID\":821,\"Amount\":30.0,\"TollItemID\":9,\"HouseID\":4},"
                + "{\"EntityID\":2270135,\"BillID\":62,\"TollAmount\":20.0,\"Amount\":20.0}]" });

            Assert.Equal("", result);
            var toll = HostData.Entities[2279503].Rows.Single(r => (int)r["ID"] == 3);
            Assert.Equal(21, toll["GeneralTollID"]);
            Assert.Equal(50m, toll["RecAmount"]);
            var deposit = HostData.Entities[2279504].Rows.Single(r => (int)r["ID"] == 2);
            Assert.Equal(821, deposit["ForgiftDetailID"]);
            Assert.Equal(30m, deposit["Amount"]);
            // The receivable is an A/R line of the statement line, not a toll line.
            var receivable = HostData.Entities[2279506].Rows.Last();
            Assert.Equal(new object[] { 2, 62, 20m }, new[] { receivable["BankTransferListID"], receivable["BillID"], receivable["Amount"] });
            Assert.Single(HostData.Entities[2279503].Rows, r => (int)r["BankTransferListID"] == 2);
            Assert.Equal(1, HostData.Entities[2279502].Rows[1]["CompareStatus"]);
        }

        [Fact]
        public void AMatchedLineIsNotMatchedAgainAndDepositsNeedProfile945()
        {
            var platform = Load();
            Assert.Equal("此数据已经对账，不允许重复对账", platform.Call(Compare, "ManualTransfer", new[] { "1", "[{\"EntityID\":601,\"CustomerID\":5,\"BillID\":11,\"TollAmount\":1.0,\"Amount\":1.0,\"TollItemID\":7,\"OrganizationID\":1,\"HouseID\":3}]" }));

            HostData.Profiles.Remove("945");
            platform.Call(Compare, "ManualTransfer", new[] { "2", "[{\"EntityID\":468,\"CustomerID\":6,\"BillID\":82,\"TollDetailID\":821,\"Amount\":30.0,\"TollItemID\":9,\"HouseID\":4}]" });
            Assert.Single(HostData.Entities[2279504].Rows);
            Assert.Equal(1, HostData.Entities[2279502].Rows[1]["CompareStatus"]);
        }
    }
}
