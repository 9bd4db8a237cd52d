using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Jallevex.Host;
using JallevexHost;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Jallevex.ExtendPort.Data.Tests
{
    /// <summary>
    /// Voucher numbers of exported vouchers (stubs/Host/data/voucher-numbers.json): looked up in the
    /// voucher database that VoucherConfig.xml names (SQL Server, or Oracle), or asked of the voucher
    /// web service when a WebSqlAsml.xml names it, and back-filled by RefreshVoucherTimer.
    /// </summary>
    [Collection("host")]
    public class VoucherNumberTests
    {
        const string Port = "Jallevex.ExtendPort.Data.EASVoucherInfoPort";
        const string Timer = "Jallevex.ExtendPort.Data.RefreshVoucherTimer";
        /// <summary>
        /// GuidA has a voucher in the database view; GuidB has none there.
        /// </summary>
        const string GuidA = "6f1c2a9e-3b7d-4c25-9a61-0d4e8b7f2c13", GuidB = "c0a8e4d2-5f3b-4e71-8d29-7b6a1e9f4d50";

        /// <summary>Loads the data; the voucher database of VoucherConfig.xml ("127.0.0.1,PORT") is started once for the process.</summary>
        static Platform Load()
        {
            var platform = Host.LoadData("voucher-numbers.json");
            // Clearing the cached config makes LoadDBConfig read VoucherConfig.xml again, so a
            // type changed by an earlier test does not carry over.
            BaseFunc.vouconfig = null;
            BaseFunc.LoadDBConfig();
            Host.SqlServerAt(int.Parse(BaseFunc.vouconfig.IP.Split(',')[1]));
            return platform;
        }

        static Dictionary<string, object> Log(int id) { return HostData.Entities[2274229].Rows.Single(r => (int)r["ID"] == id); }

        static void RunTimer()
        {
            // UseActset comes first so that the fresh Platform running the timer has account-set
            // context.
            Host.UseActset();
            new Platform().Timer(Timer, new List<int> { 1 });
        }

        /// <summary>Runs the action with a WebSqlAsml.xml beside the plug-in naming the voucher web service on the stand-ins' listener.</summary>
        static void WithWebService(Action action)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WebSqlAsml.xml");
            string url = "http://127.0.0.1:" + new Uri(OutsideSystems.EasSetting("Url")).Port + "/yy/JallevexYYVoucher.asmx";
            File.WriteAllText(path, "<?xml version=\"1.0\" encoding=\"utf-8\"?><config><data><WebSqlAsml>" + url + "</WebSqlAsml></data></config>");
            // The file is deleted even when the action fails, so that later tests go back to the
            // database lookup.
            try { action(); }
            finally { File.Delete(path); }
        }

        static string Refusal(Platform platform, string method, params string[] args)
        {
            // Reflection wraps the port's exception, and the inner message holds the refusal text.
            return Assert.Throws<TargetInvocationException>(() => platform.Call(Port, method, args)).InnerException.Message;
        }

        [Fact]
        public void TheVoucherNumberOfAnExportIsLookedUpInTheSqlServerVoucherView()
        {
            var platform = Load();

            // Success 1 with type "0" means a SQL Server voucher database.
            var config = (Hashtable)platform.Call(Port, "GetVoucherConfig", new string[0]);
            Assert.Equal(1, config["Success"]);
            Assert.Equal("0", config["Type"]);
            Assert.Equal("记-0012", platform.Call(Port, "GetVoucherNumber", new[] { "\"" + GuidA + "\"" }));
            Assert.Equal(true, platform.Call(Port, "VoucherExists", new[] { "\"记-0012\"", "\"" + GuidA + "\"" }));

            // The GUID goes as the @ExportGuid parameter, not inside the SQL text.
            Assert.Equal("Select * from VfindVoucherID where 参考信息=@ExportGuid  -- @ExportGuid=" + GuidA, HostData.Statements[0].ToString());
            Assert.Equal("记-0012", HostData.Statements[1].Parameters["@VoucherNum"]);
        }

        [Fact]
        public void AVoucherExistsOnlyUnderItsOwnExportAndABillWithoutExportRecordCountsAsExisting()
        {
            var platform = Load();

            // A number under another export does not exist; a GUID with no export record counts as
            // existing without a query, so only one statement is sent.
            Assert.Equal(false, platform.Call(Port, "VoucherExists", new[] { "\"记-0013\"", "\"" + GuidA + "\"" }));
            Assert.Equal(true, platform.Call(Port, "VoucherExists", new[] { "\"记-0099\"", "\"1b0e5c7a-2d4f-4a6b-8c9d-0e1f2a3b4c5d\"" }));
            Assert.Single(HostData.Statements);
        }

        [Fact]
        public void TheGuidGoesAsAParameterAndAnExportWithoutVoucherIsRefused()
        {
            var platform = Load();

            // A GUID containing quotes is passed as it is; nothing matches it, so the call is
            // refused.
            string message = Refusal(platform, "GetVoucherNumber", "\"x' or '1'='1\"");

            Assert.Contains("未获取到凭证号![x' or '1'='1]", message);
            Statement st = HostData.Statements.Single();
            Assert.DoesNotContain("'", st.Text);
            Assert.Equal("x' or '1'='1", st.Parameters["@ExportGuid"]);
        }

        [Fact]
        public void WithAnOracleVoucherDatabaseTheLookupUsesColonParameters()
        {
            var platform = Load();
            // Type "1" switches to Oracle; the finally clears the config so that later tests
            // reload it.
            BaseFunc.vouconfig.Type = "1";
            try
            {
                Assert.Equal("记-0012", platform.Call(Port, "GetVoucherNumber", new[] { "\"" + GuidA + "\"" }));
                Assert.Equal(true, platform.Call(Port, "VoucherExists", new[] { "\"记-0012\"", "\"" + GuidA + "\"" }));
                Assert.Equal(false, platform.Call(Port, "VoucherExists", new[] { "\"记-0013\"", "\"" + GuidA + "\"" }));
            }
            finally { BaseFunc.vouconfig = null; }

            Assert.Equal("Select * from VfindVoucherID where 参考信息=:ExportGuid  -- :ExportGuid=" + GuidA, HostData.Statements[0].ToString());
            Assert.Equal("记-0012", HostData.Statements[1].Parameters[":VoucherNum"]);
        }

        [Fact]
        public void RefreshVoucherTimerBackFillsTheNumbersOfExportedRowsAndTheirBills()
        {
            Load();

            RunTimer();

            // The first cash journal row takes the number found for its export.
            Assert.Equal("记-0012", HostData.Entities[424].Rows[0]["VoucherNum"]);
            foreach (int id in new[] { 1, 2 })
            {
                // Logs 1 and 2 get the number, keep their FNum and are marked submitted.
                Assert.Equal("记-0012", Log(id)["FEASNum"]);
                Assert.Equal("记-T001", Log(id)["FNum"]);
                Assert.Equal("已提交", Log(id)["FMsg"]);
            }
            // An export the voucher view has no number for yet stays as it is, with the reason.
            Assert.Equal("记-T002", Log(3)["FEASNum"]);
            Assert.Equal("", Log(3)["FMsg"]);
            Assert.Contains("未获取到凭证号![" + GuidB + "]", (string)Log(3)["FErr"]);
            Assert.Equal("记-T002", HostData.Entities[424].Rows[2]["VoucherNum"]);
            // A submitted row is not asked again.
            Assert.DoesNotContain(HostData.Statements, s => s.Parameters.Values.Contains("9d2e7b41-0c6a-4f18-b3e5-2a7c9d1f6e84"));
        }

        [Fact]
        public void WithWebSqlAsmlTheVoucherServiceNumbersEachExportOnce()
        {
            var platform = Load();
            WithWebService(() =>
            {
                // The service returns the same number when asked a second time.
                string number = (string)platform.Call(Port, "GetVoucherNumber", new[] { "\"" + GuidA + "\"" });
                Assert.Equal(number, platform.Call(Port, "GetVoucherNumber", new[] { "\"" + GuidA + "\"" }));
                Assert.Equal(true, platform.Call(Port, "VoucherExists", new[] { "\"" + number + "\"", "\"" + GuidA + "\"" }));
                Assert.Equal(false, platform.Call(Port, "VoucherExists", new[] { "\"" + number + "\"", "\"" + GuidB + "\"" }));

                // A refused lookup reads as no number; a refused existence check is an error.
                Assert.Equal("", platform.Call(Port, "GetVoucherNumber", new[] { "\"EXP-20240501\"" }));
                Assert.Contains("EXP-20240501", Refusal(platform, "VoucherExists", "\"记-T003\"", "\"EXP-20240501\""));
            });

            // Only GuidA was numbered by the service, and no database statement was sent.
            Assert.Equal(new[] { GuidA }, Host.YY.Numbers.Keys.ToArray());
            Assert.Empty(HostData.Statements);
        }

        [Fact]
        public void AnExportTheVoucherServiceGivesNoNumberIsClosedAfterThreeDays()
        {
            Load();
            // A copy of log 5 with an export time of now, to set against log 5's older export.
            var recent = new Dictionary<string, object>(Log(5), StringComparer.OrdinalIgnoreCase) { ["ID"] = 6, ["ExportGuid"] = "EXP-TODAY", ["ExportTime"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") };
            HostData.Entities[2274229].Rows.Add(recent);

            WithWebService(RunTimer);

            // Log 5, older than three days and still without a number, is closed as submitted,
            // while the recent copy stays open; both carry the reason.
            Assert.Equal("已提交", Log(5)["FMsg"]);
            Assert.Equal("未获取到对应凭证信息", Log(5)["FErr"]);
            Assert.Equal("", Log(6)["FMsg"]);
            Assert.Equal("未获取到对应凭证信息", Log(6)["FErr"]);
            // This time GuidB takes its number from the service.
            Assert.Equal(Host.YY.Numbers[GuidB], Log(3)["FEASNum"]);
        }
    }
}
