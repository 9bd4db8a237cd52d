/*
 * Covers three parts loaded from voucher-timers.json. ExportVoucherTimer exports the due sections
 * of finance scheme 1 as YYEASVoucherData.TransVoucher statements and writes a daily log.
 * NCVoucherTimer saves one XML voucher file per detail organisation under NCVoucher/Data.
 * BaseDataSet merges account and cost-centre mappings sent as JSON. Each test must start with
 * Load, because it resets HostData and turns on the actset the timers read. Results are read back
 * from the recorded statements, from the bytes the log gained and from the saved files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Jallevex.Host;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Jallevex.ExtendPort.Data.Tests
{
    /// <summary>
    /// The finance schemes' export timer, the NC voucher timer and the account mappings
    /// (stubs/Host/data/voucher-timers.json).
    /// </summary>
    [Collection("host")]
    public class VoucherTimerTests
    {
        const string Export = "Jallevex.ExtendPort.Data.ExportVoucherTimer";
        const string NC = "Jallevex.ExtendPort.Data.VoucherData.NCVoucherTimer";
        const string Mapping = "Jallevex.ExtendPort.Data.VoucherMan.BaseDataSet";
        /// <summary>
        /// An expected export lists scheme 1, then each entity with the IDs after its colon. Toll
        /// and Cash each send two entities and Deposit sends one.
        /// </summary>
        const string Toll = "YYEASVoucherData.TransVoucher 1 601:11,12 604:13";
        const string Cash = "YYEASVoucherData.TransVoucher 1 424:21 544:31";
        const string Deposit = "YYEASVoucherData.TransVoucher 1 468:41";

        static JallevexHost.Platform Load()
        {
            var platform = Host.LoadData("voucher-timers.json");
            Host.UseActset();
            return platform;
        }

        static List<Dictionary<string, object>> Rows(int entityID) { return HostData.Entities[entityID].Rows; }

        static string[] Exports()
        {
            return HostData.Statements.Select(s => s.Text).Where(t => t.StartsWith("YYEASVoucherData.TransVoucher")).ToArray();
        }

        /// <summary>
        /// The instant is passed quoted as a JSON string, so schedules are checked at that moment
        /// rather than at the clock's time.
        /// </summary>
        static void Run(JallevexHost.Platform platform, string instant)
        {
            platform.Call(Export, "ExecuteScheme", new[] { "1", "\"" + instant + "\"" });
        }

        /// <summary>What the run wrote to today's export log.</summary>
        static string ExportLog(Action run)
        {
            // The log name joins year, month and day without zero padding.
            string path = ExportVoucherLog.GetLogPath(string.Format("ExportVoucherLog{0}{1}{2}.txt", DateTime.Today.Year, DateTime.Today.Month, DateTime.Today.Day));
            // Only the bytes written after this point are returned, so earlier runs on the same
            // day do not appear in the result.
            long start = File.Exists(path) ? new FileInfo(path).Length : 0;
            run();
            byte[] bytes = File.Exists(path) ? File.ReadAllBytes(path) : new byte[0];
            return Encoding.UTF8.GetString(bytes, (int)start, (int)(bytes.Length - start));
        }

        [Fact]
        public void TheTimerExportsTheSectionsOfTheSchemesDueNow()
        {
            var platform = Load();
            while (DateTime.Now.Second > 50) Thread.Sleep(1000);
            // DayOrMonth 0 makes every section daily, and an ExportTime of now makes each one due
            // in this run.
            foreach (var time in Rows(2274290)) { time["DayOrMonth"] = 0; time["ExportTime"] = DateTime.Now; }

            string log = ExportLog(() => platform.Timer(Export, new List<int> { 1 }));

            // Before any export, the first statement looks up a user through jzUserRole.
            Assert.StartsWith("select Top 1 a.SysUserID from jzUserRole", HostData.Statements[0].Text);
            Assert.Equal(new[] { Toll, Cash, Deposit }, Exports());
            Assert.Contains("执行方案：FA01", log);
            Assert.All(new[] { "应收:凭证已生成", "收款:凭证已生成", "预收核销:未查询到数据", "保证金:凭证已生成" }, line => Assert.Contains(line, log));
        }

        [Fact]
        public void AtTheGivenInstantEachSectionTakesTheBillsOfItsPeriod()
        {
            var platform = Load();
            // At 10:00 on the last day of the month all three exports run.
            Run(platform, "2024-05-31T10:00:00");

            Assert.Equal(new[] { Toll, Cash, Deposit }, Exports());
            string sql = Host.Statements();
            // The sections' windows are the day before the instant, the instant's own day, the
            // whole previous month and the whole current month.
            Assert.Contains("a.ShouldTollDate = '2024-05-30'", sql);
            Assert.Contains("a.Date = '2024-05-31'", sql);
            Assert.Contains("a.IncomeDate >= '2024-04-01' and a.IncomeDate <= '2024-04-30'", sql);
            Assert.Contains("a.ReceivedDate >= '2024-05-01' and a.ReceivedDate <= '2024-05-31'", sql);
            Assert.Contains("left join jzAccountSubjectSet y on y.ID=5", sql);
            Assert.Contains("where parentID=1 union all select 1", sql);
        }

        [Fact]
        public void ASectionRunsOnlyInItsMinuteAndAMonthlyOneOnItsDay()
        {
            var platform = Load();
            // One minute after the scheduled minute nothing runs, and not even a statement is
            // recorded.
            Run(platform, "2024-05-31T10:01:00");
            Assert.Empty(HostData.Statements);

            // On day 30 only the two daily sections run, because the deposit section is monthly on
            // day 31.
            Run(Load(), "2024-05-30T10:00:00");
            Assert.Equal(new[] { Toll, Cash }, Exports());

            // Day 31 falls on the last day of a shorter month.
            Run(Load(), "2024-02-29T10:00:00");
            Assert.Equal(new[] { Toll, Cash, Deposit }, Exports());
            // The monthly window still covers the month before the instant, here January.
            Assert.Contains("a.IncomeDate >= '2024-01-01' and a.IncomeDate <= '2024-01-31'", Host.Statements());

            platform = Load();
            // ExportTime is set half an hour ahead, so nothing is due. ExcuteScheme gets only the
            // scheme ID and runs at the current time.
            foreach (var time in Rows(2274290)) { time["DayOrMonth"] = 0; time["ExportTime"] = DateTime.Now.AddMinutes(30); }
            platform.Call(Export, "ExcuteScheme", new[] { "1" });
            Assert.Empty(HostData.Statements);
        }

        [Fact]
        public void ReceivablesLeftToManualExportStayOut()
        {
            var platform = Load();
            // TempExportManu removes entity 604 from the receivable section and leaves only 601.
            Rows(2274288)[0]["TempExportManu"] = true;
            Run(platform, "2024-05-31T10:00:00");
            Assert.Equal(new[] { "YYEASVoucherData.TransVoucher 1 601:11,12", Cash, Deposit }, Exports());
            Assert.DoesNotContain("604 as EntityID", Host.Statements());

            platform = Load();
            // isNotAutoToll removes the whole receivable section.
            Rows(2274288)[0]["isNotAutoToll"] = true;
            Run(platform, "2024-05-31T10:00:00");
            Assert.Equal(new[] { Cash, Deposit }, Exports());
            Assert.DoesNotContain("601 as EntityID", Host.Statements());
        }

        [Fact]
        public void ASectionThatFailsIsLoggedWithTheOthersResults()
        {
            var platform = Load();
            var answer = HostData.Queries.Single(q => q.Match.StartsWith("601"));
            // Renaming RefID to BillID in the canned 601 answer makes the receivable section fail.
            // Its error is logged in place of a result line, while cash and deposit still export.
            foreach (var row in answer.Rows) { row["BillID"] = row["RefID"]; row.Remove("RefID"); }

            string log = ExportLog(() => Run(platform, "2024-05-31T10:00:00"));

            Assert.Equal(new[] { Cash, Deposit }, Exports());
            Assert.Contains("应收执行出错：", log);
            Assert.Contains("收款:凭证已生成", log);
            Assert.DoesNotContain("应收:", log);
        }

        /// <summary>
        /// Voucher files go to NCVoucher/Data under the parent of the test's base directory.
        /// </summary>
        static string NCData { get { return Path.Combine(Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory).FullName, "NCVoucher", "Data"); } }

        static List<XDocument> NCFiles(Action run)
        {
            // The folder is emptied first, so only the files from this run are read back.
            if (Directory.Exists(NCData)) foreach (string f in Directory.GetFiles(NCData)) File.Delete(f);
            run();
            return Directory.Exists(NCData) ? Directory.GetFiles(NCData).Select(XDocument.Load).ToList() : new List<XDocument>();
        }

        static string[] Details(XDocument doc)
        {
            return doc.Descendants("details").Elements("item").Select(i => (string)i.Element("accsubjcode") + " " + (string)i.Element("explanation") + " "
                + (string)i.Element("debitamount") + "/" + (string)i.Element("creditamount") + " " + string.Join(",", i.Descendants("pk_Checkvalue").Select(v => v.Value))).ToArray();
        }

        static int BillQueries(int orgID)
        {
            // Counts one organisation's bill queries, recognised by the organisation, isTrans=0
            // and in-out type 208.
            return HostData.Statements.Count(s => s.Text.Contains("w.OrganizationID=" + orgID + " and a.isTrans=0 and a.InOutTypeID=208"));
        }

        [Fact]
        public void TheNCTimerSavesAVoucherFileForEachDetailOrganisation()
        {
            var platform = Load();
            var files = NCFiles(() => platform.Timer(NC, new List<int> { 1 }));

            // Organisation 1 is not queried, while 2 and 3 are queried once each, which gives two
            // files.
            Assert.Equal(new[] { 0, 1, 1 }, new[] { BillQueries(1), BillQueries(2), BillQueries(3) });
            Assert.Equal(2, files.Count);
            // The east file is the one whose attachment value is "2".
            var east = files.Single(f => (string)f.Descendants("attachment").Single() == "2");
            Assert.Equal("C01", (string)east.Root.Attribute("orgcode"));
            Assert.Equal("2024", (string)east.Descendants("year").Single());
            Assert.Equal("05", (string)east.Descendants("period").Single());
            Assert.Equal("张会计", (string)east.Descendants("pk_prepared").Single());
            // Each bill is a debit on 6711 with department D01, and their sum, 120.50 + 79.50 =
            // 200.00, is credited once on 1411.
            Assert.Equal(new[] { "6711 报损BS0001 120.50/0.00 D01", "6711 报损BS0002 79.50/0.00 D01", "1411 仓库报损 0.00/200.00 " }, Details(east));
            var west = files.Single(f => f != east);
            Assert.Equal(new[] { "6711 报损BS0003 30.00/0.00 D01", "1411 仓库报损 0.00/30.00 " }, Details(west));
        }

        [Fact]
        public void AnOrganisationWithATemplateOfItsOwnOrChosenByCompanyCodeGetsItsVoucherOnce()
        {
            var platform = Load();
            // This gives organisation 3 a template of its own, and every entry of 2274489 is
            // copied to that template with its ID raised by 10. Organisation 3 is still queried
            // only once.
            var own = new Dictionary<string, object>(Rows(2274488)[0], StringComparer.OrdinalIgnoreCase) { ["ID"] = 3, ["Number"] = "NC03", ["OrganizationID"] = 3 };
            Rows(2274488).Add(own);
            foreach (var entry in Rows(2274489).ToList())
                Rows(2274489).Add(new Dictionary<string, object>(entry, StringComparer.OrdinalIgnoreCase) { ["ID"] = (int)entry["ID"] + 10, ["VoucherTemplateID"] = 3 });
            var files = NCFiles(() => platform.Timer(NC, new List<int> { 1 }));
            Assert.Equal(new[] { 1, 1 }, new[] { BillQueries(2), BillQueries(3) });
            Assert.Equal(2, files.Count);

            platform = Load();
            // A 2274564 row that links template 1 to organisation 3. After it, organisation 2 is
            // no longer queried and only one file is saved.
            Rows(2274564).Add(new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { ["ID"] = 1, ["VoucherTemplateID"] = 1, ["OrganizationID"] = 3 });
            files = NCFiles(() => platform.Timer(NC, new List<int> { 1 }));
            Assert.Equal(new[] { 0, 1 }, new[] { BillQueries(2), BillQueries(3) });
            Assert.Single(files);
        }

        [Fact]
        public void ATemplateThatFindsNoBillsGivesNoVoucherFile()
        {
            var platform = Load();
            // The JSON maps entity 648 to bill 51. No bill matches, so the result is Failed with
            // one exception and empty Data. The recorded query shows the ID filter and CheckID>0.
            var result = (Dictionary<string, object>)platform.Call("Jallevex.ExtendPort.Data.VoucherData.ExternalVoucherTrans", "TransVoucher", new[] { "1", "1", "{\"648\":[51]}" });

            Assert.Equal("Failed", result["Status"]);
            Assert.Equal("未找到凭证数据!", ((List<KeyValuePair<string, string>>)result["Exception"]).Single().Value);
            Assert.Empty((List<KeyValuePair<string, string>>)result["Data"]);
            Assert.Contains("w.OrganizationID=1 and a.isTrans=0 and a.InOutTypeID=208 and a.ID in (51) and a.CheckID>0", Host.Statements());
        }

        [Fact]
        public void AnExistingAccountMappingIsUpdatedAndANewOneAdded()
        {
            var platform = Load();
            // In a key, the first three parts are the organisation, map and type IDs and the fifth
            // is the BillID, as the last assertion checks. Bill 7's existing row is updated, and
            // bill 9 is added after bill 8.
            platform.Call(Mapping, "GenAccountData", new[] { "{'1_19_3_409_7':{'Account':'6001.11','VoucherItemRuleID':2},'1_19_3_409_9':{'Account':'6001.03','VoucherItemRuleID':0}}".Replace('\'', '"') });

            Assert.Equal(new object[] { 7, 8, 9 }, Rows(2274474).Select(r => r["BillID"]).ToArray());
            Assert.Equal(new object[] { "6001.11", 2 }, new[] { Rows(2274474)[0]["Account"], Rows(2274474)[0]["VoucherItemRuleID"] });
            Assert.Equal(new object[] { 1, 19, 3, "6001.03" }, new[] { "OrganizationID", "BaseDataAccountMapID", "BaseDataActTypeID", "Account" }.Select(c => Rows(2274474)[2][c]).ToArray());
        }

        [Fact]
        public void ABlankAccountRemovesAMappingOnlyWithoutARule()
        {
            var platform = Load();
            // A blank Account that has a rule keeps the row and only clears its account. The
            // second key has two extra parts and still matches bill 8.
            platform.Call(Mapping, "GenAccountData", new[] { "{'1_19_3_409_7':{'Account':'','VoucherItemRuleID':5},'1_19_3_409_8_2279424_4':{'Account':'','VoucherItemRuleID':1}}".Replace('\'', '"') });
            Assert.Equal(new object[] { 7, 8 }, Rows(2274474).Select(r => r["BillID"]).ToArray());
            Assert.Equal(5, Convert.ToInt32(Rows(2274474)[0]["VoucherItemRuleID"]));
            Assert.Equal("", Rows(2274474)[0]["Account"]);

            // When the rule is 0 as well, the blank Account removes both rows.
            platform.Call(Mapping, "GenAccountData", new[] { "{'1_19_3_409_7':{'Account':'','VoucherItemRuleID':0},'1_19_3_409_8_2279424_4':{'Account':'','VoucherItemRuleID':0}}".Replace('\'', '"') });
            Assert.Empty(Rows(2274474));
        }

        [Fact]
        public void ACostCentreMappingIsKeptOncePerOrganisationMapAndBill()
        {
            var platform = Load();
            string vt = "\\u000b";
            platform.Call(Mapping, "YuanYAccountData", new[] { ("{'1VT19VT7VT11,13VTCC02VT1栋101,1栋103':{'CostCenterID':'CC02','AccountEntityID':3},"
                + "'1VT19VT8VT14VTCC01VT2栋201':{'CostCenterID':'CC01','AccountEntityID':2},"
                + "'1VT19VT9VT15VT0VT3栋301':{'CostCenterID':'0','AccountEntityID':2},"
                + "'1VT19VT10VT16VTVT4栋401':{'CostCenterID':'','AccountEntityID':2}}").Replace("VT", vt).Replace('\'', '"') });

            var rows = Rows(2275672);
            // Keys whose cost centre is '0' or blank add no row, so only bills 7 and 8 are kept.
            // Their house IDs, house names, cost centres and entity IDs are taken from the key and
            // the value.
            Assert.Equal(new object[] { 7, 8 }, rows.Select(r => r["BillID"]).ToArray());
            Assert.Equal(new object[] { "11,13", "1栋101,1栋103", "CC02", 3 }, new[] { "ChildHouseID", "ChildHouse", "CostCenterID", "AccountEntityID" }.Select(c => rows[0][c]).ToArray());
            Assert.Equal(new object[] { "14", "2栋201", "CC01", 2 }, new[] { "ChildHouseID", "ChildHouse", "CostCenterID", "AccountEntityID" }.Select(c => rows[1][c]).ToArray());
        }
    }
}
