using System.Collections.Generic;
using System.Linq;
using Jallevex.ExtendPort.Data.BankTransfer;
using Jallevex.Host;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Jallevex.ExtendPort.Data.Tests
{
    /// <summary>Bank statements taken in from the bank link's three interfaces and by the sync timer (stubs/Host/data/banktransfer.json).</summary>
    [Collection("host")]
    public class BankTransferDownloadTests
    {
        const string Compare = "Jallevex.ExtendPort.Data.BankTransfer.BankTransferCompareData";
        const string Account = "755900000110101";

        /// <summary>
        /// The data, with the bank-statement settings read again (they are kept for the process) and the bank holding, instead
        /// of the data's lines, two lines on 2024-05-31 and the lines given.
        /// </summary>
        static JallevexHost.Platform Load(params string[] lines)
        {
            // Loading resets the data, but the cached settings survive, so they are cleared right
            // after.
            var platform = Host.LoadData("banktransfer.json");
            BankTransferConfig.Configs.Clear();
            // The clone keeps the loaded outside data unchanged while its lines are replaced.
            var bank = (JObject)HostData.OutsideData("bank").DeepClone();
            // The two fixed lines use modes 01 and 02, so only one of them matches a settled mode.
            bank["lines"] = JArray.Parse("[" + string.Join(",", new[] { Line("BK20240531001", 300, "2024-05-31 10:00", "01", "转账"), Line("BK20240531002", 75, "2024-05-31 15:00", "02", "现金存入") }.Concat(lines)) + "]");
            Host.Bank.Load(bank);
            return platform;
        }

        /// <summary>A bank line of the account, as the data file's outside section "bank" gives it.</summary>
        static string Line(string flow, decimal amount, string time, string modeCode, string modeName)
        {
            return new JObject
            {
                ["account"] = Account, ["accountName"] = "甲物业管理处", ["bankName"] = "招商银行深圳分行", ["time"] = time, ["flowNo"] = flow, ["amount"] = amount, ["payAccount"] = "6222000011112222",
                ["payName"] = "李雷", ["payBank"] = "工商银行", ["modeCode"] = modeCode, ["modeName"] = modeName, ["abstract"] = "物业费", ["balance"] = 1000m
            }.ToString();
        }

        /// <summary>
        /// Counts rows with ID above 4; the tests treat these as the lines a download wrote.
        /// </summary>
        static List<Dictionary<string, object>> NewLines() { return HostData.Entities[2279502].Rows.Where(r => (int)r["ID"] > 4).ToList(); }

        [Fact]
        public void ADaysStatementOfTheSettledModesComesInUnmatched()
        {
            var platform = Load();
            // Two bank lines exist, but only the mode 01 line is of a settled mode, so the result
            // says 1 line.
            string result = (string)platform.Call(Compare, "DownLoadTransferList", new[] { "\"" + Account + "\"", "\"2024-05-31\"" });

            Assert.Contains("下载2024-05-31银行账号755900000110101的账单成功,共1条", result);
            var line = NewLines().Single();
            Assert.Equal("BK20240531001", line["TransNo"]);
            Assert.Equal(300m, line["Amount"]);
            Assert.Equal(5, line["SettleTypeID"]);
            // The line arrives with compare status 0, not yet matched.
            Assert.Equal(0, line["CompareStatus"]);
            Assert.Equal("6222000011112222", line["PayBankAccount"]);
            // The request names the settled modes' codes and carries the secret only in its sign.
            JObject asked = JObject.Parse(Host.Bank.Calls.Single().Value);
            Assert.Equal("01", (string)asked["transactionMode"]);
            Assert.Null(asked["secret"]);
        }

        [Fact]
        public void ALineAlreadyHeldIsNotTakenTwice()
        {
            var platform = Load();
            platform.Call(Compare, "DownLoadTransferList", new[] { "\"" + Account + "\"", "\"2024-05-31\"" });
            // Downloading the same day again names the held line and still leaves a single row.
            string again = (string)platform.Call(Compare, "DownLoadTransferList", new[] { "\"" + Account + "\"", "\"2024-05-31\"" });

            Assert.Contains("银行账单BK20240531001已存在", again);
            Assert.Contains("其中系统已存在1条", again);
            Assert.Single(NewLines());
        }

        [Fact]
        public void TheBankRefusesARequestSignedWithAnotherSecret()
        {
            var platform = Load();
            // The bank rejects the sign made with the changed key, and nothing is saved.
            HostData.Entities[2279850].Rows[0]["CryKey"] = "wrong";
            string result = (string)platform.Call(Compare, "DownLoadTransferList", new[] { "\"" + Account + "\"", "\"2024-05-31\"" });

            Assert.Contains("失败：sign error", result);
            Assert.Empty(NewLines());
        }

        [Fact]
        public void WithoutSettingsOrSettledModesNothingIsAsked()
        {
            var platform = Load();
            // With no settled modes the download stops with its own message before any request.
            HostData.Entities[2279851].Rows.Clear();
            Assert.Equal("银行账单对账未配置对账结算方式", platform.Call(Compare, "DownLoadTransferList", new[] { "\"" + Account + "\"", "\"2024-05-31\"" }));

            // The cache is cleared again, or the settings read above would still be used.
            BankTransferConfig.Configs.Clear();
            HostData.Entities[2279850].Rows[0]["isDefault"] = false;
            Assert.Equal("未进行银行账单对账配置", platform.Call(Compare, "DownLoadTransferList", new[] { "\"" + Account + "\"", "\"2024-05-31\"" }));
            Assert.Empty(Host.Bank.Calls);
        }

        [Fact]
        public void EachAccountSetKeepsItsOwnSettings()
        {
            Load();
            // Settings are cached per connection string: after the row changes, demo2 reads SYS02
            // while demo keeps SYS01.
            Assert.Equal("SYS01", BankTransferConfig.GetConfig(new Jallevex.Core.ObjectContext { ConnectionString = "demo" }, 0).SysID);

            HostData.Entities[2279850].Rows[0]["SysID"] = "SYS02";
            Assert.Equal("SYS02", BankTransferConfig.GetConfig(new Jallevex.Core.ObjectContext { ConnectionString = "demo2" }, 0).SysID);
            Assert.Equal("SYS01", BankTransferConfig.GetConfig(new Jallevex.Core.ObjectContext { ConnectionString = "demo" }, 0).SysID);
        }

        [Fact]
        public void TheHqStatementServiceLinesComeWithTheirExtraFields()
        {
            var platform = Load();
            // This link takes both lines whatever their mode and writes an extra-field row for
            // each, linked by the line's ID as a string.
            string result = (string)platform.Call(Compare, "DownLoadTransferListForBrinotix", new[] { "\"" + Account + "\"", "\"2024-05-31\"", "\"2024-05-31\"", "\"JS01\"", "\"1\"", "true" });

            Assert.Contains("下载银行账单成功,共2条", result);
            Assert.Equal(new object[] { "BK20240531001", "BK20240531002" }, NewLines().Select(r => r["TransNO"]).ToArray());
            Assert.All(NewLines(), r => Assert.Equal("5", r["SettleTypeID"].ToString()));
            var fields = HostData.Entities[2279507].Rows;
            Assert.Equal(2, fields.Count);
            Assert.Equal(NewLines()[0]["ID"].ToString(), fields[0]["BankTransferListID"]);
            // The currency code is named as the settlement account's NC number maps it.
            Assert.Equal("人民币", fields[0]["Field6"]);
            Assert.Equal(false, fields[0]["AutoCheck"]);
            JObject asked = JObject.Parse(Host.Bank.Calls.Single(c => c.Key == "soap").Value);
            Assert.Equal(Account, (string)asked["BANK_ACC"]);
        }

        [Fact]
        public void TheHqServiceIsAskedOnlyForABankAccountAndOnlyNewLinesAreKept()
        {
            var platform = Load();
            HostData.Entities[2270128].Rows[0]["isBankAccount"] = false;
            string refused = (string)platform.Call(Compare, "DownLoadTransferListForBrinotix", new[] { "\"" + Account + "\"", "\"2024-05-31\"", "\"2024-05-31\"", "\"JS01\"", "\"1\"", "true" });
            Assert.Contains("不是银行账户", refused);
            Assert.Empty(Host.Bank.Calls);

            HostData.Entities[2270128].Rows[0]["isBankAccount"] = true;
            // Clearing metadata table 10 removes the extra-field entity, so no field rows are
            // written below.
            HostData.Entities[10].Rows.Clear();
            platform.Call(Compare, "DownLoadTransferListForBrinotix", new[] { "\"" + Account + "\"", "\"2024-05-31\"", "\"2024-05-31\"", "\"JS01\"", "\"1\"", "true" });
            string again = (string)platform.Call(Compare, "DownLoadTransferListForBrinotix", new[] { "\"" + Account + "\"", "\"2024-05-31\"", "\"2024-05-31\"", "\"JS01\"", "\"1\"", "true" });
            Assert.Contains("银行账单BK20240531001已存在", again);
            // Two rows after two downloads: the second call only reports the held line.
            Assert.Equal(2, NewLines().Count);
            // Without the extra-field entity in the metadata no field rows are written.
            Assert.Empty(HostData.Entities[2279507].Rows);
        }

        [Fact]
        public void TheQryAccDtlFormPostSkipsLinesPostedUnderASettledMode()
        {
            var platform = Load();
            // After the second line gets a settled mode's name as its postscript, only the first
            // line is kept.
            Host.Bank.Lines[1].Postscript = "转账";
            string result = (string)platform.Call(Compare, "DownLoadTransferListForRaltaTo", new[] { "\"JS01\"", "\"" + Account + "\"", "\"2024-05-31\"", "\"2024-05-31\"" });

            Assert.Contains("账单成功,共1条", result);
            var line = NewLines().Single();
            Assert.Equal("BK20240531001", line["TransNO"]);
            Assert.Equal("收入", line["TransType"]);
            Assert.Equal(1, line["SettleAccountID"]);
            Assert.Equal("甲物业管理处", line["SettleAccountName"]);
            // The form carries the system code and the secret as organisation code.
            Assert.Contains("<organCode>BTK3y2024</organCode><sysCode>SYS01</sysCode>", Host.Bank.Calls.Single().Value);

            // A repeat download of the same range adds nothing.
            platform.Call(Compare, "DownLoadTransferListForRaltaTo", new[] { "\"JS01\"", "\"" + Account + "\"", "\"2024-05-31\"", "\"2024-05-31\"" });
            Assert.Single(NewLines());
        }

        [Fact]
        public void TheSyncTimerDownloadsTheLastFourDaysOfEachBankAccount()
        {
            // The timer asks for four days, today back to three days ago, so the three-day line is
            // kept while the four-day line falls outside the window.
            var platform = Load(Line("BK-TODAY", 20m, "{today} 08:00", "01", "转账"), Line("BK-3DAYS", 30m, "{today-3} 08:00", "01", "转账"), Line("BK-4DAYS", 40m, "{today-4} 08:00", "01", "转账"));
            UseTestActset();

            platform.Timer("Jallevex.ExtendPort.Data.BankTransfer.BankTransferSyncTimer", new List<int> { 1 });

            // One json request per day, four in all.
            Assert.Equal(4, Host.Bank.Calls.Count(c => c.Key == "json"));
            Assert.Equal(new object[] { "BK-3DAYS", "BK-TODAY" }, NewLines().Select(r => r["TransNo"]).OrderBy(n => n).ToArray());
        }

        [Theory]
        [InlineData("1", "soap")]
        [InlineData("6", "form")]
        public void TheSyncTimerDownloadsThroughTheLinkThatProfile783Names(string source, string interfaceUsed)
        {
            var platform = Load(Line("BK-TODAY", 20m, "{today} 08:00", "01", "转账"));
            UseTestActset();
            // Profile 783 picks the link: 1 goes through soap and 6 through the form.
            HostData.Profiles["783"] = source;

            platform.Timer("Jallevex.ExtendPort.Data.BankTransfer.BankTransferSyncTimer", new List<int> { 1 });

            Assert.Equal(interfaceUsed, Host.Bank.Calls.Single().Key);
            Assert.Equal("BK-TODAY", NewLines().Single()["TransNO"]);
        }

        [Fact]
        public void TheFrozenSourceDownloadsNothing()
        {
            var platform = Load();
            UseTestActset();
            // Source 3 makes the timer ask the bank nothing.
            HostData.Profiles["783"] = "3";
            platform.Timer("Jallevex.ExtendPort.Data.BankTransfer.BankTransferSyncTimer", new List<int> { 1 });
            Assert.Empty(Host.Bank.Calls);
        }

        static void UseTestActset()
        {
            Host.UseActset();
        }
    }
}
