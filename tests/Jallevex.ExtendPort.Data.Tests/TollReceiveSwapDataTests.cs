/*
 * Checks the toll receipt invoice swap handler. Saving caps a detail's invoice amount at what is
 * left on the receipt, and approving or unapproving writes or removes the invoice number in the
 * cash journal and its year tables. The data ties swaps in 2275103 to cash journal receipts and to
 * their details in 2275104, with split years 2023 to 2024 in 2270483.
 */
using Jallevex.Host;
using Xunit;

namespace Jallevex.ExtendPort.Data.Tests
{
    [Collection("host")]
    public class TollReceiveSwapDataTests
    {
        const string Rbl = "Jallevex.ExtendPort.Data.TollReceiveSwapData";
        const string Data = @"{ 'entities': {
            '10': { 'rows': [ { 'ID': 424, 'TableName': 'jzCashJnl' } ] },
            '2270483': { 'rows': [ { 'ID': 1, 'DataEntityID': 424, 'Beginyear': 2023, 'EndYear': 2024 } ], 'relations': { 'DataEntityID': 10 } },
            '424': { 'table': 'jzCashJnl', 'rows': [ { 'ID': 1, 'Date': '2024-05-18T00:00:00', 'InvoiceNumber': '' },
                                                     { 'ID': 2, 'Date': '2025-02-03T00:00:00', 'InvoiceNumber': '0440,0441' } ] },
            '2275103': { 'rows': [ { 'ID': 1, 'ReceiveType': 0, 'CashJnlID': 1, 'InvoiceNumber': '04400777' },
                                   { 'ID': 2, 'ReceiveType': 0, 'CashJnlID': 2, 'InvoiceNumber': '0441' },
                                   { 'ID': 3, 'ReceiveType': 0, 'CashJnlID': 1, 'InvoiceNumber': '04400778' } ],
                         'relations': { 'CashJnlID': 424 }, 'children': { '2275104': 'TollReceiveSwapID' } },
            '2275104': { 'rows': [ { 'ID': 1, 'TollReceiveSwapID': 1, 'DetailEntityID': 607, 'DetailID': 11, 'TaxAmount': 400.00 },
                                   { 'ID': 2, 'TollReceiveSwapID': 3, 'DetailEntityID': 607, 'DetailID': 11, 'TaxAmount': 400.01 } ] } },
          'queries': [ { 'match': 'from jzCashJnlGeneralTollItem', 'rows': [
            { 'DetailEntityID': 607, 'DetailID': 11, 'BillNo': 'YS0011 ', 'TollItem': 'Property fee', 'JnlAmount': 1000.00, 'Amount': 600.00 } ] } ] }";

        [Fact]
        public void SaveRefusesAnInvoiceAmountOverWhatIsLeftOnTheReceipt()
        {
            var host = Host.Load(Data);
            Assert.Equal("passed", host.Validate(Rbl, "save", 2275103, 1));
            // JnlAmount 1000.00 less Amount 600.00 leaves 400.00 to invoice; swap 1's 400.00
            // passes and swap 3's 400.01 is refused.
            Assert.Equal("refused: YS0011Property fee的发票金额400.01大于可开票金额400.00", host.Validate(Rbl, "save", 2275103, 3));
            // The query that sums other invoicing on the receipt leaves out the swap being saved.
            Assert.Contains("b.cashJnlId=1 and b.ID!=3", HostData.Statements[1].Text);
        }

        [Fact]
        public void ApproveWritesTheInvoiceNumberIntoTheYearTablesOfTheReceipt()
        {
            var host = Host.Load(Data);
            Assert.Equal("passed", host.Validate(Rbl, "approve", 2275103, 1));
            string update = HostData.Statements[1].Text;
            // Receipt 1 is dated in 2024, inside the split years, so its year table, the
            // previous-year table and the base table all take the number.
            Assert.Contains("update jzCashJnl_2024 set InvoiceNumber='04400777' where ID=1", update);
            Assert.Contains("update jzCashJnl_PrevYear set InvoiceNumber='04400777' where ID=1", update);
            Assert.Contains("update jzCashJnl set InvoiceNumber='04400777' where ID=1", update);
        }

        [Fact]
        public void UnapproveOutsideTheSplitYearsRemovesTheNumberFromTheBaseTableOnly()
        {
            var host = Host.Load(Data);
            // Receipt 2 is dated in 2025, after the split years, so only the base table has the
            // number removed, together with its trailing comma.
            Assert.Equal("passed", host.Validate(Rbl, "unapprove", 2275103, 2));
            string update = HostData.Statements[0].Text;
            Assert.Contains("update jzCashJnl set InvoiceNumber= Replace(InvoiceNumber,'0441,','') where ID=2", update);
            Assert.DoesNotContain("jzCashJnl_", update);
        }
    }
}
