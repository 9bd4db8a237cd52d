/*
 * Runs ExternalJnl commands on bill entity 424 with inline bills. Approving, action 2, queues one
 * invoice task in entity 2274080 for a bill without an invoice number. Unapproving, action 3, is
 * refused while the bill carries a full invoice number.
 */
using Jallevex.Host;
using Xunit;

namespace Jallevex.ExtendPort.Data.Tests
{
    [Collection("host")]
    public class ExternalJnlTests
    {
        const string Data = @"{ 'entities': {
            '424': { 'rows': [ { 'ID': 1, 'Number': 'SK0001', 'InvoiceNumber': '' },
                               { 'ID': 2, 'Number': 'SK0002', 'InvoiceNumber': '04400123' },
                               { 'ID': 3, 'Number': 'SK0003', 'InvoiceNumber': ' 1234 ' } ] },
            '2274080': { 'rows': [] } } }";

        [Fact]
        public void ApproveQueuesOneAwaitingInvoiceTask()
        {
            var host = Host.Load(Data);
            Assert.Equal("", host.Cmd("Jallevex.ExtendPort.Data.ExternalJnl", 424, 1, 2, ""));
            // A second approval of the same bill adds no second task.
            Assert.Equal("", host.Cmd("Jallevex.ExtendPort.Data.ExternalJnl", 424, 1, 2, ""));

            var queue = HostData.Entities[2274080].Rows;
            Assert.Single(queue);
            Assert.Equal("SK0001", queue[0]["BillNo"]);
            // The task carries the bill number, DataEID -1 and a Description that starts with the
            // waiting-for-invoice marker.
            Assert.Equal(-1, queue[0]["DataEID"]);
            Assert.StartsWith("待开票-", (string)queue[0]["Description"]);
        }

        [Fact]
        public void UnapproveIsRefusedOnlyOnceAFullInvoiceNumberStands()
        {
            var host = Host.Load(Data);
            // Bill 2 holds an eight-digit number and is refused. Bill 3's padded four-digit number
            // does not block, and neither does bill 1's empty one.
            Assert.Equal("存在开票标记，不可以反审核！", host.Cmd("Jallevex.ExtendPort.Data.ExternalJnl", 424, 2, 3, ""));
            Assert.Equal("", host.Cmd("Jallevex.ExtendPort.Data.ExternalJnl", 424, 3, 3, ""));
            Assert.Equal("", host.Cmd("Jallevex.ExtendPort.Data.ExternalJnl", 424, 1, 3, ""));
        }

        [Fact]
        public void ABillWithAnInvoiceNumberIsNotQueued()
        {
            var host = Host.Load(Data);
            Assert.Equal("", host.Cmd("Jallevex.ExtendPort.Data.ExternalJnl", 424, 2, 2, ""));
            // A bill that already has an invoice number is approved without a task.
            Assert.Empty(HostData.Entities[2274080].Rows);
        }
    }
}
