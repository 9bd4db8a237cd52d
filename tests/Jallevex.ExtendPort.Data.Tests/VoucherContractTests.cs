/*
 * Builds vouchers through VoucherData.GetVoucherData with a template ID, organisation "1" and a
 * bill list. The bill list is either a JSON array of IDs or an object keyed by entity ID. Tests
 * change the template rows in entity 2274488 before building, which switches the business type,
 * export type or cancel template. They then check the entries, dates and periods and the SQL
 * recorded by Host.Statements().
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jallevex.Common.Voucher;
using Jallevex.Host;
using JallevexHost;
using Xunit;
using VoucherDataLogic = Jallevex.ExtendPort.Data.VoucherData.VoucherData;

namespace Jallevex.ExtendPort.Data.Tests
{
    /// <summary>
    /// Vouchers of contracts and warehouse bills built by VoucherData.GetVoucherData, on
    /// stubs/Host/data/vouchers-contracts.json (organisation 1; templates 1 contract payable, 2 cycle
    /// check, 3 contract cycle, 4 saturation, 11 warehouse receipt, 12 warehouse move).
    /// </summary>
    [Collection("host")]
    public class VoucherContractTests
    {
        const string Rbl = "Jallevex.ExtendPort.Data.VoucherData.VoucherData";

        static Platform Load()
        {
            return Host.LoadData("vouchers-contracts.json");
        }

        /// <summary>
        /// The bills string is passed as given; "[1,2]" lists IDs and "{\"2274448\":[3]}" lists IDs
        /// per entity.
        /// </summary>
        static List<VoucherBill> Build(Platform platform, int scheme, string bills)
        {
            return (List<VoucherBill>)platform.Call(Rbl, "GetVoucherData", new[] { scheme.ToString(), "1", bills });
        }

        static Dictionary<string, object> Template(int id)
        {
            return HostData.Entities[2274488].Rows.Single(r => (int)r["ID"] == id);
        }

        /// <summary>Each entry as "DC account amount abstract" and its assistant items.</summary>
        static string[] Entries(VoucherBill voucher)
        {
            // Entries with null VoucherItems get no item suffix, and amounts always show two
            // decimals.
            return voucher.Entrys.Select(e => string.Format("{0} {1} {2:0.00} {3}", e.DC, e.Account, e.Amount, e.Abstract)
                + string.Concat((e.VoucherItems ?? new List<VoucherItem>()).Select(i => " " + i.ClassName + ":" + i.ItemNumber + "/" + i.ItemName))).ToArray();
        }

        [Fact]
        public void AContractPayableMakesOneVoucherPerOrganisationInThePeriodOfItsApproval()
        {
            var vouchers = Build(Load(), 1, "[1,2]");

            Assert.Equal(new[] { 1, 2 }, vouchers.Select(v => v.OrgID).ToArray());
            // The debit of 339.00 equals the credits 319.00 + 20.00.
            Assert.Equal(new[] { "0 2241.01 339.00 冲暂估保洁合同", "1 2202 319.00 甲公司合同应付 供应商:S01/甲公司", "1 1123 20.00 甲公司预付冲销 供应商:S01/甲公司" }, Entries(vouchers[0]));
            Assert.Equal(new[] { "0 2241.01 113.00 冲暂估保洁合同", "1 2202 113.00 甲公司合同应付 供应商:S01/甲公司" }, Entries(vouchers[1]));
            // ListBills lists the bills that went into the voucher.
            Assert.Equal(new[] { 1, 2 }, vouchers[0].ListBills);
            Assert.All(vouchers, v => Assert.Equal(new DateTime(2024, 5, 20), v.Date));
            Assert.All(vouchers, v => Assert.Equal(202405, v.Period));
            Assert.Equal(2274448, vouchers[0].EntityID);
            Assert.Equal("凭证员", vouchers[0].Creater);
            string sql = Host.Statements();
            Assert.Contains(",'2241.01' as Act1 ,'2202' as Act2 ,'1123' as Act3 ,'供应商' as ItemClass1 ,r.Number as ItemNumber1,r.Name as ItemName1 from jzContractAP a", sql);
            Assert.Contains("where 1=1 and a.OrganizationID=1 and a.isTrans2=0 and ack.isTrans=1 and a.ID in (1,2) and a.CheckID>0", sql);
        }

        [Fact]
        public void AContractPayableWithACancelTemplateReversesTheCycleChecksOfItsBillInItsFirstVoucher()
        {
            var platform = Load();
            // Giving template 1 the cycle-check template 2 as its cancel template makes the first
            // voucher also reverse that template's cycle checks.
            Template(1)["VoucherTemplateID"] = 2;

            var vouchers = Build(platform, 1, "[1]");

            string sql = Host.Statements();
            // The cycle checks are found through the payable's cycle links, here cycle check 21.
            Assert.Contains("select b.ContractCycleID from jzContractAP a,jzContractAPCycle b where a.ID=b.ContractAPID and a.ID in(1)", sql);
            Assert.Contains("where 1=1 and ac.OrganizationID=1 and a.isTrans=0 and a.ID in (21) and a.CheckID>0", sql);
            // Skip(3) passes the payable's own three entries; the reversal follows with debit and
            // credit swapped relative to the plain cycle-check voucher.
            Assert.Equal(new[] { "1 6401 100.00 保洁合同第1期验收", "1 2221.01 6.00 保洁合同第1期验收", "0 2241.01 106.00 保洁合同第1期验收 供应商:S01/甲公司" },
                Entries(vouchers[0]).Skip(3).ToArray());
            Assert.Equal(2, Entries(vouchers[1]).Length);
        }

        [Fact]
        public void AContractCheckPayableComesThroughTheBillsOfItsEntity()
        {
            var platform = Load();
            // Business type 20 reads the bills named under their entity in the object form.
            Template(1)["VoucherBizTypeID"] = 20;

            var voucher = Build(platform, 1, "{\"2274448\":[3]}").Single();

            Assert.Equal(new[] { "0 2241.01 50.00 冲暂估绿化合同", "1 2202 40.00 乙公司合同应付 供应商:S02/乙公司", "1 1123 10.00 乙公司预付冲销 供应商:S02/乙公司" }, Entries(voucher));
            Assert.Equal(new DateTime(2024, 5, 12), voucher.Date);
            Assert.Contains("from jzContractAP a left join jzContractAPFromItem af on a.ID=af.ContractAPID", Host.Statements());
            Assert.Contains("and a.isTrans2=0 and a.ID in (3) and a.CheckID>0", Host.Statements());
        }

        [Fact]
        public void ABusinessTypeWithoutAHandlerStopsTheRunByEntity()
        {
            var platform = Load();
            // Business type 99 has no handler.
            Template(1)["VoucherBizTypeID"] = 99;

            var ex = Assert.ThrowsAny<Exception>(() => Build(platform, 1, "{\"2274448\":[1]}"));

            // The message may arrive wrapped when the call goes through reflection, so the inner
            // exception is used when there is one.
            Assert.Equal("凭证业务类型异常", (ex.InnerException ?? ex).Message);
            // No statement ran, so the error is raised before any SQL.
            Assert.Empty(HostData.Statements);
        }

        [Fact]
        public void ACycleCheckTakesThePeriodOfItsApprovalExceptForThePortReceiver()
        {
            var voucher = Build(Load(), 2, "[21]").Single();
            Assert.Equal(new[] { "0 6401 100.00 保洁合同第1期验收", "0 2221.01 6.00 保洁合同第1期验收", "1 2241.01 106.00 保洁合同第1期验收 供应商:S01/甲公司" }, Entries(voucher));
            Assert.Equal(new DateTime(2024, 5, 8), voucher.Date);
            Assert.Equal(202405, voucher.Period);

            var platform = Load();
            // With the port receiver export type the same cycle check is dated 2024-04-26 and
            // falls in 202404.
            Template(2)["VoucherExportTypeID"] = (int)Jallevex.Common.VoucherExportType.PortRecive;
            voucher = Build(platform, 2, "[21]").Single();
            Assert.Equal(new DateTime(2024, 4, 26), voucher.Date);
            Assert.Equal(202404, voucher.Period);
        }

        [Fact]
        public void CycleChecksOfPayableAndReceivableContractsAreReadApart()
        {
            Assert.Equal(new[] { 21 }, Build(Load(), 2, "[21]").Single().ListBills);
            Assert.Contains("and a.isTrans=0 and a.ID in (21) and a.CheckID>0 and t.IsArContract=0 and ac.IsWY=0", Host.Statements());

            var platform = Load();
            // Business type 19 reads receivable contracts (IsArContract=1) instead of payable
            // ones.
            Template(2)["VoucherBizTypeID"] = 19;
            Assert.Equal(new[] { 22 }, Build(platform, 2, "[22]").Single().ListBills);
            Assert.Contains("and a.isTrans=0 and a.ID in (22) and a.CheckID>0 and t.IsArContract=1 and ac.IsWY=0", Host.Statements());
        }

        [Fact]
        public void ContractCyclesAreEachAVoucherFromTheCurrentPeriodOfTheirSystem()
        {
            // Each cycle is its own voucher in the periods 202405 and 202406, and only cycles due
            // from 2024-05-01 are read.
            var vouchers = Build(Load(), 3, "[31,32]");
            Assert.Equal(new[] { 202405, 202406 }, vouchers.Select(v => v.Period).ToArray());
            Assert.All(vouchers, v => Assert.Equal(new[] { "0 6401 1060.00 保洁合同成本", "1 2241.01 1060.00 保洁合同成本 供应商:S01/甲公司" }, Entries(v)));
            Assert.Contains("and a.ID in (31,32) and a.DueDate >='2024-05-01' and t.IsArContract=0 and b.IsWY=0", Host.Statements());

            var platform = Load();
            Template(3)["VoucherBizTypeID"] = 33;
            // Business type 33 reads from 2024-04-01, and with bill 33 the result is null, not an
            // empty list.
            Assert.Null(Build(platform, 3, "[33]"));
            Assert.Contains("and a.ID in (33) and a.DueDate >='2024-04-01' and t.IsArContract=1 and b.IsWY=0", Host.Statements());
        }

        [Fact]
        public void ACostAllocationIsReadByItsOwnIDUnderAnApprovedContract()
        {
            var platform = Load();
            // Business type 15 filters on the allocation's own ID (b.ID), with only the contract's
            // (a) approval required.
            Template(3)["VoucherBizTypeID"] = 15;

            var voucher = Build(platform, 3, "[41]").Single();

            Assert.Equal(new[] { "0 6401 300.00 保洁合同成本", "1 2241.01 300.00 保洁合同成本 供应商:S01/甲公司" }, Entries(voucher));
            Assert.Equal(new DateTime(2024, 5, 15), voucher.Date);
            Assert.Contains("where 1=1 and a.OrganizationID=1 and b.isTrans=0 and b.ID in (41) and a.CheckID>0", Host.Statements());
        }

        [Fact]
        public void TheSaturationVoucherIsForTheMonthBeforeTheCurrentPeriod()
        {
            var voucher = Build(Load(), 4, "[51]").Single();

            // The voucher is dated 2024-05-31 and read from period 5, while the adjustment amount
            // comes from period 4.
            Assert.Equal(new[] { "0 1122 106.00 Org A2024年5期饱和度调整", "1 6051 106.00 Org A2024年5期饱和度调整" }, Entries(voucher));
            Assert.Equal(new DateTime(2024, 5, 31), voucher.Date);
            string sql = Host.Statements();
            Assert.Contains("'2024-05-31' as Date", sql);
            Assert.Contains("where OrganizationID=1 and Year=2024 and Period=4 and SaturateAdjustAmount>0", sql);
            Assert.Contains("where 1=1 and a.OrganizationID=1 and a.Year=2024 and a.Period=5 and a.isTrans=0 and a.ID in (51)", sql);
        }

        [Fact]
        public void WarehouseReceiptsOfAWarehouseMakeOneVoucherWithAPayablePerSupplier()
        {
            var voucher = Build(Load(), 11, "[11,12]").Single();

            // Two receipts of one warehouse make one voucher; the debits 300.00 + 39.00 = 339.00
            // match one payable per supplier, 113.00 + 226.00.
            Assert.Equal(new[] { "0 1403 300.00 A仓入库", "0 2221.01 39.00 A仓入库", "1 2202 113.00 A仓入库 供应商:S01/甲公司", "1 2202 226.00 A仓入库 供应商:S02/乙公司" }, Entries(voucher));
            Assert.Equal(new[] { 11, 12 }, voucher.ListBills);
            Assert.Equal(648, voucher.EntityID);
            Assert.Equal(new DateTime(2024, 5, 8), voucher.Date);
            Assert.Contains("where 1=1 and w.OrganizationID=1 and a.isTrans=0 and a.InOutTypeID=2 and a.ID in (11,12) and a.CheckID>0", Host.Statements());
        }

        [Theory]
        [InlineData(6, "a.InOutTypeID=2 and")]
        [InlineData(7, "a.InOutTypeID=4 and")]
        [InlineData(8, "a.InOutTypeID=204 and")]
        [InlineData(9, "a.InOutTypeID=3 and")]
        [InlineData(10, "a.InOutTypeID in (102,201,205) and")]
        [InlineData(11, "a.InOutTypeID in (103,202,209) and")]
        [InlineData(12, "a.InOutTypeID=208 and")]
        [InlineData(13, "a.InOutTypeID=1 and")]
        public void EachWarehouseBusinessTypeReadsItsOwnInOutTypes(int bizType, string filter)
        {
            var platform = Load();
            // Each warehouse business type swaps only the InOutTypeID filter in the same query.
            Template(11)["VoucherBizTypeID"] = bizType;

            Assert.NotEmpty(Build(platform, 11, "[11]"));

            Assert.Contains("where 1=1 and w.OrganizationID=1 and a.isTrans=0 and " + filter + " a.ID in (11)", Host.Statements());
        }

        [Fact]
        public void ExportType12PutsWarehouseDatesIntoTheCurrentScmPeriod()
        {
            Build(Load(), 11, "[11]");
            // By default the voucher date and period are the bill's own.
            Assert.Contains("year(a.Date)*100+MOnth(a.Date) as YearPeriod, a.Date as Date", Host.Statements());

            var platform = Load();
            Template(11)["VoucherExportTypeID"] = 12;
            Build(platform, 11, "[11]");
            // Export type 12 clamps dates into May 2024: earlier dates become 2024-05-01 and later
            // ones 2024-05-31.
            Assert.Contains("case when a.Date>='2024-05-01' and a.Date<'2024-06-01' then a.Date when a.Date<'2024-05-01' then '2024-05-01' else '2024-05-31' end as Date", Host.Statements());
        }

        [Fact]
        public void WithoutTheCheckFlagUnapprovedWarehouseBillsAreReadToo()
        {
            // Create gives the VoucherData instance, so IsNeedCheck can be set before calling the
            // typed overload directly.
            var data = (VoucherDataLogic)Load().Create(Rbl);
            data.IsNeedCheck = false;

            Assert.Single(data.GetVoucherData(11, 1, new ArrayList { 11 }));

            Assert.Contains("a.InOutTypeID=2 and a.ID in (11)", Host.Statements());
            Assert.DoesNotContain("CheckID>0", Host.Statements());
        }

        [Fact]
        public void AMoveBetweenCompaniesBooksTheOutSideAndTheInSideAndAMoveWithinOneOnlyItsOwn()
        {
            // A move from organisation 1 to another company gives one voucher per organisation.
            var vouchers = Build(Load(), 12, "[61]");

            Assert.Equal(new[] { 1, 2 }, vouchers.Select(v => v.OrgID).ToArray());
            Assert.Equal("0 1221.01 500.00 A仓调入B仓 内部单位:B01/Org B", Entries(vouchers[0])[0]);
            Assert.Equal(new[] { "0 1403 500.00 A仓调入B仓", "1 2241.02 500.00 A仓调入B仓" }, Entries(vouchers[1]));
            // The company item of a move's rule (business type 14) is the in-side organisation.
            Assert.Contains(",'内部单位' as ItemClass2 ,o2.Number as ItemNumber2,o2.Name as ItemName2", Host.Statements());
            Assert.Contains("where 1=1 and w.OrganizationID=1 and a.isTrans=0 and a.InOrOutID=3 and a.ID in (61) and a.CheckID>0", Host.Statements());

            var platform = Load();
            // OrgType 1 keeps the move inside one company, so only its own stock entry is booked.
            HostData.Queries.Single(q => q.Match == "a.InOrOutID=3").Rows[0]["OrgType"] = 1;
            var voucher = Build(platform, 12, "[61]").Single();
            Assert.Equal(1, voucher.OrgID);
            Assert.Equal(new[] { "0 1403 500.00 A仓调入B仓" }, Entries(voucher));

            // The in-side company placeholder reads the in-side organisation's account number (v2).
            platform = Load();
            // Clearing EntityID and setting the in-side company placeholder as NumberCol makes the
            // item read v2.AccountNumber for both number and name.
            HostData.Entity(2274480).Rows[1]["EntityID"] = 0;
            HostData.Entity(2274480).Rows[1]["NumberCol"] = "<转入公司编码>";
            Build(platform, 12, "[61]");
            Assert.Contains(",v2.AccountNumber as ItemNumber2,v2.AccountNumber as ItemName2", Host.Statements());
        }

        [Fact]
        public void AMovesStockAccountComesFromItsMaterialGroupWithItsDepartmentAsItem()
        {
            var vouchers = Build(Load(), 12, "[61]");

            // The stock account 1403.02 comes from the material group's account map
            // (BaseDataAccountMapID 13), with department 7 as its item.
            Assert.Equal("1 1403.02 500.00 A仓调入B仓 部门:D07/仓储部", Entries(vouchers[0])[1]);
            string sql = Host.Statements();
            Assert.Contains("where BaseDataAccountMapID=13 and BaseDataActTypeID=1 and a.BillID in (31) and h.OrgID>0", sql);
            Assert.Contains("select * from jzDepartment where id in (7)", sql);
        }
    }
}
