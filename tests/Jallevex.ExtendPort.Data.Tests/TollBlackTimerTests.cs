/*
 * Runs the toll blacklist timer over small inline data and checks the SQL it sends and the
 * blacklist rows it adds. Load builds the organisations, a current period, one existing blacklist
 * row and, when asked, the super-user role query. Profile 810 gives each organisation's month
 * count and profile 809 the toll item numbers. The canned #tempTollMonths query returns one
 * general, one meter and one temporary toll.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jallevex.Host;
using Xunit;

namespace Jallevex.ExtendPort.Data.Tests
{
    [Collection("host")]
    public class TollBlackTimerTests
    {
        const string Timer = "Jallevex.ExtendPort.Data.TollBlackTimer";

        /// <summary>
        /// Leaving out the jzUserRole query lets a test run without a super user.
        /// </summary>
        static JallevexHost.Platform Load(string profiles, bool superUser = true)
        {
            return Host.Load(@"{ 'entities': {
                '392': { 'rows': [ { 'ID': 1, 'Forbidden': false, 'isDetail': true }, { 'ID': 2, 'Forbidden': false, 'isDetail': true },
                                   { 'ID': 3, 'Forbidden': true, 'isDetail': true }, { 'ID': 4, 'Forbidden': false, 'isDetail': false } ] },
                '729': { 'rows': [ { 'ID': 1, 'OrganizationID': 1, 'SystemName': 'PMS', 'Year': 2024, 'Period': 5, 'isStart': false } ] },
                '2275526': { 'rows': [ { 'ID': 1, 'GeneralTollID': 3, 'MeterTollID': null, 'TempTollID': null, 'SysUserID': 1 } ] } },
              'profiles': " + profiles + @",
              'queries': [ " + (superUser ? "{ 'match': 'from jzUserRole', 'rows': [ { 'SysUserID': 6 } ] }," : "") + @"
                           { 'match': 'into #tempTollMonths', 'rows': [ { 'EntityID': 601, 'ID': 11 }, { 'EntityID': 602, 'ID': 12 }, { 'EntityID': 604, 'ID': 13 } ] } ],
              'actsets': " + Host.Actset() + " }");
        }

        [Fact]
        public void BlacklistsTheTollsThatTheQueryFindsAsTheSuperUser()
        {
            var host = Load("{ '810/1': '3', '809': 'A01' }");
            host.Timer(Timer, new List<int> { 1 });

            // The super user is looked up before anything else.
            Assert.StartsWith("select Top 1 a.SysUserID from jzUserRole", HostData.Statements[0].Text);
            var rows = HostData.Entities[2275526].Rows;
            Assert.Equal(4, rows.Count);
            // After the one existing row, entity 601 fills the general toll column, 602 the meter
            // toll column and 604 the temporary toll column.
            Assert.Equal(new object[] { 11, 12, 13 }, new[] { rows[1]["GeneralTollID"], rows[2]["MeterTollID"], rows[3]["TempTollID"] });
            Assert.All(rows.Skip(1), r => Assert.Equal(6, r["SysUserID"]));
        }

        [Fact]
        public void OnlyEnabledDetailOrganisationsWithAMonthCountAreChecked()
        {
            // Organisation 3 is forbidden and 4 is not a detail node, so only 1 is checked,
            // although all three have a month count.
            var host = Load("{ '810/1': '3', '810/3': '3', '810/4': '3', '809': 'A01' }");
            host.Timer(Timer, new List<int> { 1 });

            var blacklist = HostData.Statements.Where(s => s.Text.Contains("#tempTollMonths")).ToList();
            Assert.Single(blacklist);
            Assert.Contains("h.OrganizationID =1", blacklist[0].Text);
        }

        [Fact]
        public void TheQueryTakesTheCurrentPeriodTheMonthCountAndTheTollItems()
        {
            // Item numbers are comma-separated; the JSON escape puts a quote in the second number,
            // which the SQL doubles.
            var host = Load("{ '810/1': '3', '809': 'A01,A\\u002702' }");
            host.Timer(Timer, new List<int> { 1 });

            string sql = HostData.Statements[1].Text;
            Assert.Contains("and i.Number in ('A01','A''02')", sql);
            Assert.Contains("a.ShouldTollDate>='2024-05-01' and a.ShouldTollDate<'2024-06-01'", sql);
            Assert.Contains("b.TollMonths>=3", sql);

            // With a single item the filter uses equality instead of in.
            Load("{ '810/1': '3', '809': 'A01' }").Timer(Timer, new List<int> { 1 });
            Assert.Contains("and i.Number = 'A01'", HostData.Statements[1].Text);
        }

        [Fact]
        public void WithoutASuperUserTheAccountSetGivesNoContext()
        {
            var host = Load("{ '810/1': '3', '809': 'A01' }", superUser: false);
            // Without a super user the timer throws this message instead of running.
            var ex = Assert.Throws<Exception>(() => host.Timer(Timer, new List<int> { 1 }));
            Assert.Equal("找不到超级角色对应的用户，请检查用户配置", ex.Message);
        }
    }
}
