/*
 * Runs CalcTollBaseRptData.CalcTollBaseRpt through the host and checks the SQL statements recorded
 * in HostData.Statements. It also checks how BaseFunc.GetViewSql rewrites table names to views.
 * Host.Load resets the host from inline JSON. Profile '637/1' decides whether the off-book tables
 * are built as well, and a 'queries' entry with an 'error' makes the matching statement fail. The
 * tests read statements by position, so the order of the calculation's steps is part of what they
 * check.
 */
using System.Linq;
using Jallevex.Core;
using Jallevex.Host;
using Xunit;

namespace Jallevex.ExtendPort.Data.Tests
{
    [Collection("host")]
    public class CalcTollBaseRptDataTests
    {
        const string Rbl = "Jallevex.ExtendPort.Data.CalcTollBaseRptData";

        [Fact]
        public void BuildsTheYearTablesThenFillsFeesAndReceiptsOfThePeriod()
        {
            // The arguments are organisation 1, year 2024 and period 5, and an empty return means
            // no step failed. Period 5 of 2024 gives the begin date 20240501 that is checked
            // below.
            var host = Host.Load("{ 'profiles': { '637/1': '0' } }");
            Assert.Equal("", host.Call(Rbl, "CalcTollBaseRpt", new[] { "1", "2024", "5" }));

            var texts = HostData.Statements.Select(s => s.Text).ToList();
            // The four statements are the two year tables, then the delete that clears the
            // period's rows so a rerun does not add them twice, then the fill script.
            Assert.Equal(4, texts.Count);
            Assert.Contains("Create Table  jzTollRpt2024", texts[0]);
            Assert.Contains("Create Table  jzRecRpt2024", texts[1]);
            Assert.Contains("delete from jzTollRpt2024 where OrganizationID=1 and Year=2024 and Period=5", texts[2]);
            Assert.Contains("SELECT @CurBeginDate='20240501'", texts[3]);
        }

        [Fact]
        public void AFailedFillIsReportedAndTheNextStepStillRuns()
        {
            var host = Host.Load("{ 'profiles': { '637/1': '0' }, 'queries': [ { 'match': 'delete from jzTollRpt2024', 'error': 'lock timeout' } ] }");

            // The failing delete's message comes back after a prefix that names organisation 1,
            // year 2024 and month 5, and Trim removes the whitespace around it. A count of 4 shows
            // that the fill script still ran after the failed step.
            Assert.Equal("计算1的2024年5月费用数据错误:lock timeout", ((string)host.Call(Rbl, "CalcTollBaseRpt", new[] { "1", "2024", "5" })).Trim());
            Assert.Equal(4, HostData.Statements.Count);
        }

        [Fact]
        public void AShareCentreOrganisationAlsoGetsTheOffBookTables()
        {
            var host = Host.Load("{ 'profiles': { '637/1': '1' } }");
            host.Call(Rbl, "CalcTollBaseRpt", new[] { "1", "2024", "5" });

            // With '637/1' set to '1', four more statements for the off-book tables follow the
            // first four, starting at index 4.
            Assert.Equal(8, HostData.Statements.Count);
            Assert.Contains("jzNOTransTollRpt2024", HostData.Statements[4].Text);
            // The off-book receipts clear their own table and keep the month's receipts; a rerun replaces the last-period rows.
            Assert.DoesNotContain("Delete from jzRecRpt2024", HostData.Statements[7].Text);
            Assert.Contains("Delete from jzNoTransRecRpt2024 where", HostData.Statements[7].Text);
            Assert.Contains("Delete from jzRecLastRpt2024 where", HostData.Statements[3].Text);
        }

        [Fact]
        public void ViewSqlPutsTheViewInPlaceOfEverySplitTable()
        {
            Host.Load(@"{ 'entities': {
                '10': { 'rows': [ { 'ID': 424, 'TableName': 'jzCashJnl' } ] },
                '2270483': { 'rows': [ { 'ID': 1, 'DataEntityID': 424 } ], 'relations': { 'DataEntityID': 10 } } } }");
            // jzCashJnl appears here with an alias, without one, and inside a subquery, and entity
            // 2270483 lists it as split. The expected SQL keeps the aliases, gives the bare name
            // 'as jzCashJnl' so column references still resolve, and leaves jzTollItem as it is.
            string sql = "select a.ID from jzCashJnl a left join jzCashJnl left join jzTollItem i on i.ID=a.ID where exists (select 1 from jzCashJnl c where c.ID=a.ID)";

            Assert.Equal("select a.ID from V_jzCashJnl a left join V_jzCashJnl as jzCashJnl  left join jzTollItem i on i.ID=a.ID where exists (select 1 from V_jzCashJnl c where c.ID=a.ID)",
                BaseFunc.GetViewSql(new ObjectContext(), sql));
        }
    }
}
