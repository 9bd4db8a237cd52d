/*
 * Tests that run the ledger and ESB voucher export plug-ins through a platform loaded from one
 * JSON data file, then inspect what the ledger and ESB received, the rows saved back to entities
 * and the SQL the host recorded. Call routes each plug-in method the way the platform would invoke
 * it, and the other helpers read results back. Each test calls Load first and only then edits
 * HostData or query answers, so the edits shape that run. Host state is shared, so the class sits
 * in the "host" collection, and xUnit does not run tests in one collection in parallel.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Jallevex.Host;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Jallevex.ExtendPort.Data.Tests
{
    /// <summary>
    /// Deposit vouchers exported to the EAS general ledger and the ESB, and the timer that runs the
    /// templates' export plug-ins (stubs/Host/data/vouchers-export.json).
    /// </summary>
    [Collection("host")]
    public class VoucherExportTests
    {
        /// <summary>
        /// Full type names of the plug-ins under test. Call and Timer take them as the name of what
        /// to run.
        /// </summary>
        const string Eas = "Jallevex.ExtendPort.Data.VoucherData.EASVoucherTrans";
        const string Esb = "Jallevex.ExtendPort.Data.VoucherData.ESBVoucherTrans";
        const string Timer = "Jallevex.ExtendPort.Data.VoucherData.VoucherAutoTransTimer";

        static JallevexHost.Platform Load()
        {
            return Host.LoadData("vouchers-export.json");
        }

        /// <summary>TransVoucher and CancelVoucher as the platform's voucher export runs them (IAutoVoucherExport); the other methods as its client calls them.</summary>
        static Dictionary<string, object> Call(JallevexHost.Platform platform, string rbl, string method, params string[] args)
        {
            // For TransVoucher the arguments are the template ID and the organisation. Eas runs
            // template 1 and Esb runs template 2, and the timer tests save VoucherTemplateID 1 for
            // the ledger path.
            if (method == "TransVoucher") return platform.Export(rbl, args);
            // CancelVoucher takes a JSON array of voucher IDs. For example, "[1]" parses to the
            // token 1, and the export receives {"cancel", "1"}.
            if (method == "CancelVoucher") return platform.Export(rbl, new[] { "cancel" }.Concat(Newtonsoft.Json.Linq.JArray.Parse(args[0]).Select(t => t.ToString())).ToArray());
            // Any other method returns an object that is cast to the result dictionary. A result
            // of another type throws InvalidCastException here.
            return (Dictionary<string, object>)platform.Call(rbl, method, args);
        }

        static List<KeyValuePair<string, string>> Errors(Dictionary<string, object> result)
        {
            // The "Exception" entry holds the run's errors as key/value pairs. The tests assert on
            // the Value of the single entry.
            return (List<KeyValuePair<string, string>>)result["Exception"];
        }

        /// <summary>Rows saved by the run: the data file's vouchers and links are IDs 1 and 2.</summary>
        static IEnumerable<Dictionary<string, object>> Added(int entityID)
        {
            // Rows with an ID above 2 are the ones the run created. The (int) unboxing throws if
            // an ID is stored as another numeric type.
            return HostData.Entity(entityID).Rows.Where(r => (int)r["ID"] > 2);
        }

        /// <summary>The vouchers the run imported into the ledger, after the one the data file gives it (记-0007).</summary>
        static List<ServiceStandIns.LedgerVoucher> Imported()
        {
            // Skip(1) drops the voucher the data file already places in the ledger, so only the
            // run's imports remain.
            return Host.EasGl.Vouchers.Skip(1).ToList();
        }

        static string Field(XElement row, string name)
        {
            // Matching on LocalName finds the element whatever XML namespace it carries. First
            // throws if the field is absent.
            return row.Elements().First(e => e.Name.LocalName == name).Value;
        }

        static void Answer(string match, params Dictionary<string, object>[] rows)
        {
            var answer = new QueryAnswer { Match = match };
            answer.Rows.AddRange(rows);
            // Inserting at index 0 puts this answer ahead of the data file's answers for the same
            // query.
            HostData.Queries.Insert(0, answer);
        }

        [Fact]
        public void TheLedgerExportSendsEachDepositAsAVoucherAndRecordsItsNumberAndBills()
        {
            var result = Call(Load(), Eas, "TransVoucher", "1", "41");

            Assert.Equal("OK", result["Status"]);
            // Organisation 41 has two deposits, so two vouchers reach the ledger under company
            // E41.
            Assert.Equal(new[] { "E41", "E41" }, Imported().Select(v => v.Company).ToArray());
            // Each saved voucher row keeps the ledger's number, in import order.
            Assert.Equal(Imported().Select(v => v.Number).ToArray(), Added(2274356).Select(r => r["VoucherNum"]).ToArray());
            Assert.Equal(new object[] { 1, 2 }, Added(2274357).Select(r => r["BillID"]).ToArray());
            // The run issues one update per voucher, so the two bills are marked in two
            // statements.
            Assert.Contains("update jzForegift set IsTrans=1 where id in (1);\nupdate jzForegift set IsTrans=1 where id in (2);", Host.Statements());
            // The template's debit entry (DC 0) reaches the ledger on the debit side.
            XElement bank = Imported()[0].Rows.Single(r => Field(r, "accountNumber") == "1002.01");
            // In order, the fields checked are entryDC 1, debit 500 and credit 0.
            Assert.Equal(new[] { "1", "500", "0" }, new[] { Field(bank, "entryDC"), Field(bank, "debitAmount"), Field(bank, "creditAmount") });
        }

        [Fact]
        public void AVoucherOfBillsOfTwoKindsMarksEachKindInItsOwnTable()
        {
            var platform = Load();
            // Entity 424 gets the table name jzCashJnl, so a link with that EntityID is marked in
            // that table.
            HostData.Entity(10).Rows.Add(HostData.ToRow(JObject.Parse("{ 'ID': 424, 'TableName': 'jzCashJnl' }")));
            var row = HostData.Queries.First(q => q.Match.EndsWith("c.OrganizationID=41")).Rows.Single(r => r["BillID"].ToString() == "2");
            // The template totals by BillID: deposit 1 and receipt 1 make one voucher.
            row["EntityID"] = 424;
            // With BillID 1 the receipt totals with deposit 1 instead of with bill 2.
            row["BillID"] = 1;

            Assert.Equal("OK", Call(platform, Eas, "TransVoucher", "1", "41")["Status"]);
            Assert.Single(Imported());
            Assert.Contains("update jzForegift set IsTrans=1 where id in (1);", Host.Statements());
            Assert.Contains("update jzCashJnl set IsTrans=1 where id in (1);", Host.Statements());
        }

        [Fact]
        public void TheEsbExportKeepsTheEsbsNumberAndVoucherID()
        {
            var result = Call(Load(), Esb, "TransVoucher", "2", "42");

            Assert.Equal("OK", result["Status"]);
            var taken = Host.Esb.Vouchers.Single();
            var saved = Added(2274356).Single();
            // The ESB assigns both the number and ExVchID, and the saved voucher row copies them.
            Assert.Equal(new object[] { taken.Number, taken.ExVchID }, new[] { saved["VoucherNum"], saved["ExVchID"] });
            Assert.Equal(3, Added(2274357).Single()["BillID"]);
            // The ESB path writes its update in a different statement form from the ledger path.
            Assert.Contains("UPDATE jzForegift SET IsTrans=1 WHERE ID in(3)", Host.Statements());
            // The ESB receives JSON data, and its first entry is the bank line debited 800.
            var bank = (JObject)taken.Data["entries"][0];
            Assert.Equal(new[] { "1002.01", "1", "800" }, new[] { (string)bank["accountNumber"], (string)bank["entryDC"], (string)bank["debitAmount"] });
        }

        [Theory]
        [InlineData(Eas, "2", "41", "OK", new[] { 1 })]
        [InlineData(Esb, "3", "42", "Failed", new int[0])]
        public void AVoucherThatIsRefusedIsReportedAndItsBillsStayUntransferred(string rbl, string bill, string org, string status, int[] transferred)
        {
            var platform = Load();
            // A bill with poundage deducted, which the template has no entry for: the voucher does not balance.
            var row = HostData.Queries.First(q => q.Match.EndsWith("c.OrganizationID=" + org)).Rows.Single(r => r["BillID"].ToString() == bill);
            row["Fee"] = 3.00m;
            // For example, an Amount of 500 becomes an ActualAmount of 497, and the template has
            // no line to carry the 3.
            row["ActualAmount"] = (decimal)row["Amount"] - 3.00m;

            // Each plug-in runs with its own template.
            var result = Call(platform, rbl, "TransVoucher", rbl == Eas ? "1" : "2", org);

            // Organisation 41 still reports OK because bill 1 goes through. Organisation 42 has
            // only bill 3, so nothing goes through and the status is Failed.
            Assert.Equal(status, result["Status"]);
            Assert.Contains("借贷不平衡", Errors(result).Single().Value);
            Assert.Equal(transferred.Cast<object>().ToArray(), Added(2274357).Select(r => r["BillID"]).ToArray());
            // Only bills that were transferred get an IsTrans=1 statement.
            Assert.Equal(transferred.Length, HostData.Statements.Count(s => s.Text.Contains("IsTrans=1")));
        }

        [Fact]
        public void ASaveThatFailsHereAfterTheLedgerTookTheVouchersIsReportedAsAFailure()
        {
            var platform = Load();
            // This answer makes the IsTrans update fail with the given error, and it runs after
            // the ledger import.
            HostData.Queries.Insert(0, new QueryAnswer { Match = "update jzForegift set IsTrans=1", Error = "lock request time out period exceeded" });

            // The error escapes Call as an exception instead of coming back in the result's
            // Exception entry.
            var error = Assert.Throws<System.Exception>(() => Call(platform, Eas, "TransVoucher", "1", "41"));

            Assert.Equal("lock request time out period exceeded", error.Message);
            // Both vouchers stay in the ledger even though the save here failed.
            Assert.Equal(2, Imported().Count);
        }

        [Fact]
        public void AFailedLoginStopsTheExportBeforeAnyVoucher()
        {
            var platform = Load();
            // A wrong password in the first row of this entity makes the service login fail.
            HostData.Entity(2274477).Rows[0]["Pwd"] = "wrong";

            var result = Call(platform, Eas, "TransVoucher", "1", "41");

            Assert.Equal("Failed", result["Status"]);
            Assert.Equal("登录失败登录EAS Web服务失败", Errors(result).Single().Value);
            // The failed login stops the run before importVoucher is ever called.
            Assert.DoesNotContain(Host.EasGl.Calls, c => c.Method == "importVoucher");
            Assert.Empty(Added(2274356));
        }

        [Fact]
        public void AWithdrawalDeletesWhatTheLedgerHoldsAndRefusesWhatItDoesNot()
        {
            var platform = Load();
            // Withdrawing voucher 1 removes it from the ledger and resets IsTrans through the link
            // table.
            var withdrawn = Call(platform, Eas, "CancelVoucher", "[1]");

            Assert.Equal("OK", withdrawn["Status"]);
            Assert.Empty(Host.EasGl.Vouchers);
            Assert.Contains("update a set IsTrans=0 from jzExTransBillls t left join jzForegift a on t.EntityID=468 and t.BillID=a.ID where t.EXVoucherID=1", Host.Statements());

            // The second withdrawal reaches the ledger, which no longer holds the voucher, so the
            // ledger's own message comes back.
            var notHeld = Call(platform, Eas, "CancelVoucher", "[1]");
            Assert.Equal("Failed", notHeld["Status"]);
            Assert.Equal(":10005未找到此凭证或凭证已被删除", Errors(notHeld).Single().Value);
            // The local delete ran only once, for the withdrawal the ledger accepted.
            Assert.Single(HostData.Statements, s => s.Text.Contains("delete from jzExVoucher where ID=1"));

            // A voucher of an earlier month of the current year is not withdrawn.
            platform = Load();
            // Reloading restores the ledger's voucher, and moving the voucher's Date back makes it
            // fall outside the current period.
            HostData.Queries.First(q => q.Match == "SELECT * FROM jzExVoucher WHERE ID IN (1)").Rows[0]["Date"] = new System.DateTime(2024, 4, 6);
            var earlier = Call(platform, Eas, "CancelVoucher", "[1]");
            Assert.Equal("凭证不在当期，不能撤回", Errors(earlier).Single().Value);
            // The ledger keeps the voucher when the period check refuses the withdrawal.
            Assert.Single(Host.EasGl.Vouchers);
        }

        [Fact]
        public void ACheckTakesTheLedgerNumberBackWhenTheAmountAgrees()
        {
            var platform = Load();
            Call(platform, Eas, "TransVoucher", "1", "41");
            // The first added voucher has ID 3, because the data file uses IDs 1 and 2.
            var sent = Added(2274356).First();
            string number = (string)sent["VoucherNum"];
            sent["VoucherNum"] = "";
            // The copy carries the blank number. An Amount of 500 equals the deposit the ledger
            // holds.
            var row = new Dictionary<string, object>(sent) { ["Amount"] = 500.00m };
            Answer("WHERE a.ID IN (3) group by", row);

            Assert.Equal("OK", Call(platform, Eas, "CheckVoucher", "[3]")["Status"]);
            // The check writes the ledger's number back onto the saved row.
            Assert.Equal(number, sent["VoucherNum"]);

            // The answer holds this same dictionary, so changing it alters the next query's
            // result. Then 499 no longer agrees with 500.
            row["Amount"] = 499.00m;
            var differs = Call(platform, Eas, "CheckVoucher", "[3]");
            Assert.Equal("Failed", differs["Status"]);
            Assert.StartsWith(":#0002", Errors(differs).Single().Value);
        }

        [Fact]
        public void AnEsbWithdrawalUndoesTheVoucherHereOnly()
        {
            var platform = Load();
            var result = Call(platform, Esb, "CancelVoucher", "[2]");

            Assert.Equal("OK", result["Status"]);
            // The ESB withdrawal resets the bill's isTrans and drops voucher row 2 without sending
            // the ESB any call.
            Assert.Equal(false, HostData.Entity(468).Rows.Single(r => (int)r["ID"] == 4)["isTrans"]);
            Assert.DoesNotContain(HostData.Entity(2274356).Rows, r => (int)r["ID"] == 2);
            Assert.Empty(Host.Esb.Calls);
        }

        static JallevexHost.Platform LoadWithAccountSet()
        {
            var platform = Load();
            // The account-set data is added after Load, so it is not reset before the timer runs.
            Host.UseActset();
            return platform;
        }

        [Fact]
        public void TheTimerSendsEachOrganisationThroughItsClosestTemplatesPlugIn()
        {
            // The timer receives a list of IDs, here just 1.
            LoadWithAccountSet().Timer(Timer, new List<int> { 1 });

            Assert.Equal(new[] { "E41", "E41" }, Imported().Select(v => v.Company).ToArray());
            Assert.Equal("E42", Host.Esb.Vouchers.Single().Company);
            // Organisation 41 gets two vouchers through the ledger and organisation 42 gets one
            // through the ESB.
            Assert.Equal(new object[] { 41, 41, 42 }, Added(2274356).Select(r => r["OrganizationID"]).ToArray());
        }

        [Fact]
        public void AForbiddenTemplateLeavesItsOrganisationToTheGroupsTemplate()
        {
            var platform = LoadWithAccountSet();
            // Forbidding template 2 leaves organisation 42 to template 1.
            HostData.Entity(2274488).Rows.Single(r => (int)r["ID"] == 2)["Forbidden"] = true;

            platform.Timer(Timer, new List<int> { 1 });

            Assert.Empty(Host.Esb.Calls);
            // All three vouchers now go through template 1 and the ledger, and organisation 42
            // keeps its own OrganizationID.
            Assert.Equal(new object[] { 1, 1, 1 }, Added(2274356).Select(r => r["VoucherTemplateID"]).ToArray());
            Assert.Equal(new object[] { 41, 41, 42 }, Added(2274356).Select(r => r["OrganizationID"]).ToArray());
        }
    }
}
