/*
 * Drives the BPM push timer and the material sync timer against bpm.json, then checks what they
 * did. The checks cover the payloads captured by Host.Bpm, the SQL the host recorded and the
 * history and log rows left in entities. Each test calls Load, which reads the data and then
 * switches the host to Actset, and may change loaded rows before it calls. ToSendData and
 * ManualPus are called through the platform, while timer runs use a new Platform with a list of
 * IDs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jallevex.Host;
using JallevexHost;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Jallevex.ExtendPort.Data.Tests
{
    /// <summary>
    /// Warehouse in/out amounts pushed to the BPM system (stubs/Host/data/bpm.json): last month's
    /// approved warehouse bill lines of each warehouse, summed per budget subject, supplier and
    /// direction, go to Set_InAndOutData and are kept as push history (2274710, 2274711, 2274720);
    /// the timer pushes on the configured day of the month, once. Also the material timer's
    /// placeholder rows.
    /// </summary>
    [Collection("host")]
    public class BpmSysIntegrationTimerTests
    {
        const string Bpm = "Jallevex.ExtendPort.Data.Timer.BPMSysIntegrationTimer";
        /// <summary>
        /// The one argument of ManualPus, a JSON-quoted query; the rows it selects are what gets
        /// pushed.
        /// </summary>
        const string ManualSql = "\"select * from vwBPMManualPush where BillNO='RK101'\"";

        /// <summary>
        /// Returns the live row list, so edits made through it are seen by the code under test.
        /// </summary>
        static List<Dictionary<string, object>> Rows(int entity) { return HostData.Entities[entity].Rows; }

        static Platform Load()
        {
            var platform = Host.LoadData("bpm.json");
            Host.UseActset();
            return platform;
        }

        [Fact]
        public void LastMonthsAmountsArePushedPerBudgetSubjectSupplierAndDirectionAndKeptAsHistory()
        {
            var platform = Load();
            var result = (string)platform.Call(Bpm, "ToSendData", new string[0]);

            Assert.Contains("供应商：甲供应商   入库的数据推送成功！", result);
            Assert.Contains("出库的数据推送成功！", result);
            // The supplier group with a bill pushed before is held back.
            Assert.Contains("单据号为：RK000 的数据已经推送过！", result);
            // The second recorded statement selects the bill lines, from the first of the month to
            // 23:59:59 on its last day, with a strict less-than.
            Assert.Contains("B.Date>='2024-04-01 00:00:00' and B.Date<'2024-04-30 23:59:59'", HostData.Statements[1].Text);

            var pushIn = Host.Bpm.Taken[0];
            Assert.Equal("0", pushIn.Fields["leixing"]);
            Assert.Equal("YS-01", pushIn.Fields["yusuanzhutibianhao"]);
            Assert.Equal("91440300MA5D0101X1", pushIn.Fields["nsrsbh"]);
            Assert.Equal("bpm-user", pushIn.Fields["username"]);
            // Per subject, the amount with tax is the amount without tax plus tax: 150.0 + 19.5 =
            // 169.5 and 200.0 + 26.0 = 226.0.
            Assert.Equal(new[] { "6602.01:169.5:150.0:19.5", "1403.02:226.0:200.0:26.0" }, pushIn.Details.Select(d => d["keMuBianHao"] + ":" + d["hanShuiJinE"] + ":" + d["buHanShuiJinE"] + ":" + d["shuiJin"]));
            var pushOut = Host.Bpm.Taken[1];
            // The outgoing push has leixing 1, against 0 for the incoming one.
            Assert.Equal("1", pushOut.Fields["leixing"]);
            var line = pushOut.Details.Single();
            Assert.Equal("6401.03", line["keMuBianHao"]);
            Assert.Equal("100.0", line["buHanShuiJinE"]);

            Assert.Equal(new object[] { "入库", "出库" }, Rows(2274710).Select(r => r["Model"]));
            Assert.All(Rows(2274710), r => Assert.Equal("自动", r["PushType"]));
            // RK000 is not among the kept bill numbers, because its supplier group was held back.
            Assert.Equal(new object[] { "RK001", "RK002", "RK003", "CK001" }, Rows(2274711).Select(r => r["BillNO"]));
            Assert.Equal(3, Rows(2274720).Count);
        }

        [Fact]
        public void TheTimerPushesOnceOnItsDayOfTheMonthAndLogsTheRun()
        {
            Load();
            // Day % 28 + 1 never equals today: day 5 gives 6, day 28 gives 1 and day 31 gives 4.
            // So this run pushes nothing, yet it still writes one log row.
            Rows(2274686)[0]["Interval"] = DateTime.Now.Day % 28 + 1;
            new Platform().Timer(Bpm, new List<int> { 1 });
            Assert.Empty(Host.Bpm.Calls);
            Assert.Single(Rows(2274733));

            Rows(2274686)[0]["Interval"] = DateTime.Now.Day;
            new Platform().Timer(Bpm, new List<int> { 1 });
            // The second run on the matching day adds no push, leaving only the incoming and
            // outgoing pushes of the first run.
            new Platform().Timer(Bpm, new List<int> { 1 });
            Assert.Equal(2, Host.Bpm.Taken.Count);
            var log = Rows(2274733).Single(r => Equals(r["PushDate"], DateTime.Now.ToString("yyyy-MM-dd")));
            Assert.Contains("入库的数据推送成功！", (string)log["Log"]);
        }

        [Fact]
        public void AManualPushSendsTheRowsOfTheGivenQueryAndARefusedOneKeepsNoHistory()
        {
            var platform = Load();
            Assert.Equal("仓库：一号仓  供应商：丙供应商   入库的数据推送成功！" + Environment.NewLine, platform.Call(Bpm, "ManualPus", new[] { ManualSql }));
            Assert.Equal("手动", Rows(2274710).Single()["PushType"]);
            Assert.Equal("YS-02", Host.Bpm.Taken.Single().Fields["yusuanzhutibianhao"]);

            // The same push again is refused by the BPM side because subject YS-02 was already
            // pushed this period, and no second history row is kept.
            var again = (string)platform.Call(Bpm, "ManualPus", new[] { ManualSql });
            Assert.Contains("入库的数据手动推送失败！", again);
            Assert.Contains("预算主体YS-02本期数据已推送", again);
            Assert.Single(Rows(2274710));
        }

        [Fact]
        public void WithoutAMainMappingNothingIsPushed()
        {
            var platform = Load();
            // With IsMainConfig off, ToSendData stops at the mapping check before any BPM call.
            Rows(2274686)[0]["IsMainConfig"] = false;
            Assert.Equal("未配置接映射关系!", platform.Call(Bpm, "ToSendData", new string[0]));
            Assert.Empty(Host.Bpm.Calls);
        }

        [Fact]
        public void TheMaterialTimerWritesItsPlaceholderGroupMaterialAndOrder()
        {
            Load();
            // A material whose Number equals the placeholder number. After the run it carries
            // today's date as a suffix, and a new row with an empty Number is added.
            Rows(642).Add(new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { ["ID"] = 2, ["Name"] = "样品", ["Number"] = "物料档案Number" });
            new Platform().Timer("Jallevex.ExtendPort.Data.Timer.djhSynMaterialTimer", new List<int> { 1 });

            var group = Rows(645).Last();
            Assert.Equal(1, group["Level"]);
            Assert.Equal(false, group["IsDetail"]);
            Assert.Equal("物料档案Number" + DateTime.Now.ToString("yyyyMMdd"), Rows(642)[1]["Number"]);
            Assert.Equal("", Rows(642).Last()["Number"]);
            var order = Rows(2270086).Last();
            Assert.Equal(1m, order["TaxPrice"]);
            // The new order line points at the new order.
            Assert.Equal(order["ID"], Rows(2270088).Last()["PurchaseOrderID"]);

            // A second run finds its placeholders and writes none again.
            var held = new[] { Rows(645).Count, Rows(642).Count, Rows(2270086).Count };
            new Platform().Timer("Jallevex.ExtendPort.Data.Timer.djhSynMaterialTimer", new List<int> { 1 });
            Assert.Equal(held, new[] { Rows(645).Count, Rows(642).Count, Rows(2270086).Count });
        }
    }
}
