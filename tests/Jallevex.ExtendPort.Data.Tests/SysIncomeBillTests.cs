/*
 * Checks that the system income bill command refuses a change to a receipt or prepayment once its
 * income summary is approved. Entity 2275296 links cash journal 424 rows by cashjnlid and
 * prepayment 746 rows by prejnlid to summaries in 2275293, where a non-zero checkid marks
 * approval.
 */
using Xunit;

namespace Jallevex.ExtendPort.Data.Tests
{
    [Collection("host")]
    public class SysIncomeBillTests
    {
        const string Cmd = "Jallevex.ExtendPort.Data.SysIncome.SysIncomeBill";
        const string Data = @"{ 'entities': {
            '424': { 'rows': [ { 'ID': 1 }, { 'ID': 2 }, { 'ID': 3 } ] },
            '746': { 'rows': [ { 'ID': 5 } ] },
            '2275296': { 'rows': [ { 'ID': 1, 'cashjnlid': 1, 'sysincomemainid': 1 }, { 'ID': 2, 'cashjnlid': 2, 'sysincomemainid': 2 },
                                   { 'ID': 3, 'prejnlid': 5, 'sysincomemainid': 1 } ] },
            '2275293': { 'rows': [ { 'ID': 1, 'billno': 'SR2025-02', 'checkid': 7 }, { 'ID': 2, 'billno': 'SR2025-03', 'checkid': 0 } ] } } }";

        [Fact]
        public void RefusesAChangeOnceTheIncomeSummaryIsApproved()
        {
            var host = Host.Load(Data);
            // Receipt 1 and prepayment 5 both link to summary 1, whose checkid is 7, so both are
            // refused with that summary's bill number.
            Assert.Equal("该单据关联的系统收入汇总表[SR2025-02]已审核，不允许进行修改操作！", host.Cmd(Cmd, 424, 1, 3, ""));
            Assert.Equal("该单据关联的系统收入汇总表[SR2025-02]已审核，不允许进行修改操作！", host.Cmd(Cmd, 746, 5, 3, ""));
        }

        [Fact]
        public void AllowsABillWithAnUnapprovedSummaryOrNone()
        {
            var host = Host.Load(Data);
            // Receipt 2's summary has checkid 0 and receipt 3 has no link; an empty string means
            // the change is allowed.
            Assert.Equal("", host.Cmd(Cmd, 424, 2, 3, ""));
            Assert.Equal("", host.Cmd(Cmd, 424, 3, 3, ""));
        }
    }
}
