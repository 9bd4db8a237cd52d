/*
 * Tests that run the voucher builder over canned host data and check the entries, abstracts,
 * recorded bill IDs and SQL it produces for each template. Load gives a fresh Platform, and any
 * row edit is made on HostData after Load and before Build so that the build reads it. Build calls
 * the builder by type name and method name through Platform.Call, passing the template ID,
 * organisation 8 and a bills string. Entries flattens each entry to one comparable string, and Row
 * finds a query's result row to edit. The collection attribute keeps these tests from running in
 * parallel with others that share the host data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Jallevex.Common.Voucher;
using Jallevex.Host;
using JallevexHost;
using Xunit;

namespace Jallevex.ExtendPort.Data.Tests
{
    /// <summary>
    /// Voucher building for tolls, receipts, check sheets and deposits (VoucherData.GetVoucherData),
    /// on stubs/Host/data/vouchers-tolls.json: organisation 8, one template for each business type.
    /// </summary>
    [Collection("host")]
    public class VoucherTollTests
    {
        const string Rbl = "Jallevex.ExtendPort.Data.VoucherData.VoucherData";

        static Platform Load()
        {
            return Host.LoadData("vouchers-tolls.json");
        }

        static List<VoucherBill> Build(Platform platform, int template, string bills)
        {
            // All three arguments go as strings. The bills string is either a JSON object that
            // maps an entity ID to its bill IDs or, for templates 6 and 7, a plain JSON array of
            // IDs.
            return (List<VoucherBill>)platform.Call(Rbl, "GetVoucherData", new[] { template.ToString(), "8", bills });
        }

        static List<VoucherBill> Build(int template, string bills)
        {
            return Build(Load(), template, bills);
        }

        /// <summary>Each entry as "DC account amount", then its assistant items.</summary>
        static string[] Entries(VoucherBill voucher)
        {
            // DC is 0 for a debit and 1 for a credit, and amounts have two decimals. A null
            // VoucherItems list counts as empty, so "0 1122 106.00 客户:C001" has one item and "1
            // 6001.01 150.00" has none.
            return voucher.Entrys.Select(e => string.Format("{0} {1} {2:0.00}", e.DC, e.Account, e.Amount)
                + string.Concat((e.VoucherItems ?? new List<VoucherItem>()).Select(i => " " + i.ClassName + ":" + i.ItemNumber))).ToArray();
        }

        static Dictionary<string, object> Row(string match, int billID)
        {
            // The row dictionary is returned itself, not a copy, so a test that edits it changes
            // what the next build reads.
            return HostData.Queries.First(q => q.Match.Contains(match)).Rows.First(r => (int)r["BillID"] == billID);
        }

        [Fact]
        public void TheTollVoucherDebitsEachCustomersReceivableAndCreditsTheItemsIncomeAndTheTax()
        {
            VoucherBill voucher = Build(1, "{\"601\":[11,12]}").Single();

            // The debits of 106 and 53 total 159, which the credits balance as 150 income plus 9
            // tax. Each customer's receivable keeps its own item.
            Assert.Equal(new[] { "0 1122 106.00 客户:C001", "0 1122 53.00 客户:C002", "1 6001.01 150.00", "1 2221.01 9.00" }, Entries(voucher));
            Assert.Equal("202405应收物业费", voucher.Entrys[0].Abstract);
            Assert.Equal(new[] { 11, 12 }, voucher.lsBills[601].ToArray());
            // The first statement picks only checked bills among those requested, and the second
            // loads data filtered on BillID 7.
            Assert.Contains("and a.ID in (11,12) and a.CheckID>0", HostData.Statements[0].ToString());
            Assert.Contains("BaseDataActTypeID=1 and a.BillID in (7)", HostData.Statements[1].ToString());
        }

        [Fact]
        public void AnAbstractWithComparisonSignsIsKeptAsWritten()
        {
            var platform = Load();
            // "[期间]" becomes the period 202405, and the ">" and "<" pass through unchanged.
            HostData.Entities[2274489].Rows.Single(r => (int)r["ID"] == 11)["VoucherAbstract"] = "[期间]应收>0<1万";

            VoucherBill voucher = Build(platform, 1, "{\"601\":[11,12]}").Single();

            Assert.Equal("202405应收>0<1万", voucher.Entrys[0].Abstract);
        }

        [Fact]
        public void ABillWithAZeroAmountGivesNoEntryButIsStillAmongTheVouchersBills()
        {
            var platform = Load();
            var row = Row("601 as EntityID", 12);
            // With bill 12 at zero, only bill 11 posts: 106 = 100 + 6. Bill 12 is still listed, so
            // both bills are marked as part of the voucher.
            row["Amount"] = row["NoTaxAmount"] = row["TaxAmount"] = 0m;

            VoucherBill voucher = Build(platform, 1, "{\"601\":[11,12]}").Single();

            Assert.Equal(new[] { "0 1122 106.00 客户:C001", "1 6001.01 100.00", "1 2221.01 6.00" }, Entries(voucher));
            Assert.Equal(new[] { 11, 12 }, voucher.ListBills.ToArray());
        }

        [Fact]
        public void WithBillLinesTheCustomersShareOneEntryAndKeepTheirOwnLines()
        {
            var platform = Load();
            // With isHelpItem set, the two receivables merge into one entry of 106 + 53 = 159.
            // Each bill stays as a HelpItem line with its own number, amount and customer.
            HostData.Entities[2274488].Rows.Single(r => (int)r["ID"] == 1)["isHelpItem"] = true;

            VoucherBill voucher = Build(platform, 1, "{\"601\":[11,12]}").Single();

            VoucherEntry receivable = voucher.Entrys.Single(e => e.Account == "1122");
            Assert.Equal(159m, receivable.Amount);
            Assert.Equal(new[] { "YS0011 106.00 C001", "YS0012 53.00 C002" },
                receivable.HelpItems.Select(h => string.Format("{0} {1:0.00} {2}", h.BillNo, h.Amount, h.VoucherItems.Single().ItemNumber)).ToArray());
        }

        [Fact]
        public void ABankReceiptTakesItsFeeAndNetAmountOnceAndItsLinesMergeOnTheReceivable()
        {
            VoucherBill voucher = Build(2, "{\"425\":[22]}").Single();

            // The 200 receipt splits into 198 to the bank and a 2 fee, and that balances the 200
            // credit.
            Assert.Equal(new[] { "0 1002.01 198.00", "0 6603.01 2.00", "1 1122 200.00" }, Entries(voucher));
            Assert.Equal("银行转账收款SK0022", voucher.Entrys[0].Abstract);
        }

        [Fact]
        public void ReceiptsOfAKindNoEntryTakesAreLeftOutOfTheVoucher()
        {
            VoucherBill voucher = Build(2, "{\"424\":[21],\"425\":[22]}").Single();

            Assert.Equal(new[] { "0 1002.01 198.00", "0 6603.01 2.00", "1 1122 200.00" }, Entries(voucher));
            // Bill 21 under entity 424 yields no entry, so only 425 stays as a key of lsBills.
            Assert.Equal(new[] { 425 }, voucher.lsBills.Keys.ToArray());
            // One statement with "as BizTypeID" is counted for each of the two entity keys passed
            // in.
            Assert.Equal(2, HostData.Statements.Count(s => s.Text.Contains("as BizTypeID")));
        }

        [Fact]
        public void AnAdvanceOffsetMovesTheTollFromAdvanceReceiptsToTheReceivable()
        {
            VoucherBill voucher = Build(3, "{\"747\":[31]}").Single();

            Assert.Equal(new[] { "0 2203 106.00", "1 1122 106.00" }, Entries(voucher));
            Assert.Equal("预收冲抵张三物业费", voucher.Entrys[0].Abstract);
            // The filter is on x.CheckID, not a.CheckID as for tolls.
            Assert.Contains("and a.ID in (31) and x.CheckID>0", HostData.Statements[0].ToString());
        }

        [Fact]
        public void ACashReceiptLineOffsetsTheReceivable()
        {
            VoucherBill voucher = Build(4, "{\"607\":[41]}").Single();

            Assert.Equal(new[] { "0 2203 53.00", "1 1122 53.00" }, Entries(voucher));
            Assert.Equal(new[] { 41 }, voucher.lsBills[607].ToArray());
            // The full WHERE clause is pinned: rows with isTrans set are excluded and the
            // organisation is 8.
            Assert.Contains("where 1=1 and ISNULL(t1.isTrans,0)=0 and c.OrganizationID=8 and a.ID in (41) and x.CheckID>0", HostData.Statements[0].ToString());
        }

        [Fact]
        public void AnAdjustmentKeepsItsRaisesAndReductionsInEntriesOfTheirOwn()
        {
            VoucherBill voucher = Build(5, "{\"2271133\":[51]}").Single();

            // Raises and reductions stay apart instead of netting: 21.20 = 20 + 1.20 and -10.60 =
            // -10 - 0.60.
            Assert.Equal(new[] { "0 1122 21.20", "0 1122 -10.60", "1 6001.01 20.00", "1 6001.01 -10.00", "1 2221.01 1.20", "1 2221.01 -0.60" }, Entries(voucher));
            Assert.Equal("调账202405", voucher.Entrys[0].Abstract);
            Assert.Equal(new[] { 51 }, voucher.ListBills.ToArray());
        }

        [Fact]
        public void ReceiptsGroupedByBillAreAVoucherEach()
        {
            // A plain array of bill IDs yields one voucher for each bill, returned in the order
            // given.
            List<VoucherBill> vouchers = Build(6, "[61,62]");

            Assert.Equal(new[] { "0 1002.01 1000.00", "1 1122 1000.00" }, Entries(vouchers[0]));
            Assert.Equal(new[] { "0 1002.01 500.00", "1 1122 500.00" }, Entries(vouchers[1]));
            Assert.Equal("SKD062收乙公司款", vouchers[1].Entrys[0].Abstract);
            Assert.Equal(new[] { 61, 62 }, vouchers.Select(v => v.ListBills.Single()).ToArray());
        }

        [Fact]
        public void ALinkedTemplatesEntriesAreAddedToEachBillsVoucher()
        {
            var platform = Load();
            // Setting VoucherTemplateID on row 6 links template 7, so its entries are appended
            // after each bill's own entries.
            HostData.Entities[2274488].Rows.Single(r => (int)r["ID"] == 6)["VoucherTemplateID"] = 7;

            List<VoucherBill> vouchers = Build(platform, 6, "[61,62]");

            // The linked entries balance as 60 + 45 + 1 = 106 against the 106 credit.
            string[] linked = { "0 1002.01 60.00", "0 1002.01 45.00", "0 6603.01 1.00", "1 1001 106.00" };
            Assert.Equal(new[] { "0 1002.01 1000.00", "1 1122 1000.00" }.Concat(linked), Entries(vouchers[0]));
            Assert.Equal(new[] { "0 1002.01 500.00", "1 1122 500.00" }.Concat(linked), Entries(vouchers[1]));
            // The linked template gives no bills to reverse, so its handler reads the current month.
            string month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).ToString("yyyy-MM-dd");
            // The bank-detail query runs once for each of the two vouchers, so the count is 2.
            Assert.Equal(2, HostData.Statements.Count(s => s.Text.Contains("from jzSysCheckDetailBank") && s.Text.Contains("and a.Date >='" + month + "'")));
        }

        [Fact]
        public void ACheckSheetDebitsEachBankLineOnItsOwnAndCreditsTheCash()
        {
            VoucherBill voucher = Build(7, "[71]").Single();

            Assert.Equal(new[] { "0 1002.01 60.00", "0 1002.01 45.00", "0 6603.01 1.00", "1 1001 106.00" }, Entries(voucher));
            // Under key 0 the voucher records the bank line IDs 701 and 702, not the sheet ID 71.
            Assert.Equal(new[] { 701, 702 }, voucher.lsBills[0].ToArray());
            Assert.Contains("and b.ID in (71)", HostData.Statements[0].ToString());
        }

        [Fact]
        public void ADepositIsCreditedToTheCustomer()
        {
            VoucherBill voucher = Build(8, "{\"468\":[81]}").Single();

            // Here the customer item goes on the credit side. In the refund below it is on the
            // debit side.
            Assert.Equal(new[] { "0 1001 500.00", "1 2241.01 500.00 客户:C001" }, Entries(voucher));
            Assert.Equal("收张三装修押金", voucher.Entrys[1].Abstract);
        }

        [Fact]
        public void ADepositRefundIsDebitedToTheCustomer()
        {
            VoucherBill voucher = Build(9, "{\"965\":[91]}").Single();

            Assert.Equal(new[] { "0 2241.01 300.00 客户:C001", "1 1002.01 300.00" }, Entries(voucher));
            Assert.Contains("and a.ID in (91)", HostData.Statements[0].ToString());
        }

        [Fact]
        public void ATemplateOfABusinessTypeWithoutHandlerIsRefused()
        {
            var platform = Load();
            HostData.Entities[2274488].Rows.Single(r => (int)r["ID"] == 1)["VoucherBizTypeID"] = 99;

            // Platform.Call invokes by reflection, so the builder's exception arrives wrapped and
            // its message is read from InnerException.
            var ex = Assert.Throws<TargetInvocationException>(() => Build(platform, 1, "{\"601\":[11]}"));

            Assert.Equal("凭证业务类型异常", ex.InnerException.Message);
            // The empty statement list shows the business type is refused before any query runs.
            Assert.Empty(HostData.Statements);
        }
    }
}
