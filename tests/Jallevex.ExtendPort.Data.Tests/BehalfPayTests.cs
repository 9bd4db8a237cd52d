/*
 * Runs the agency payment bill's save, unapprove and delete checks through platform.Validate,
 * which answers "passed" or "refused: " followed by the reason. Row, brought in by using static
 * from RecPayBillTimerTests, is used to change a bill before a check is run again. The first test
 * also reads the single SQL statement the save check issues to compute the collected balance.
 */
using System.Linq;
using Jallevex.Host;
using Xunit;
using static Jallevex.ExtendPort.Data.Tests.RecPayBillTimerTests;

namespace Jallevex.ExtendPort.Data.Tests
{
    /// <summary>The agency payment's save, un-approve and delete checks (stubs/Host/data/recpaybill.json, entity 2275176, organisation 61).</summary>
    [Collection("host")]
    public class BehalfPayTests
    {
        const string Behalf = "Jallevex.ExtendPort.Data.BehalfPay.BehalfPaymentData";

        [Fact]
        public void APaymentWithinTheCollectedBalanceIsSaved()
        {
            Assert.Equal("passed", Host.LoadData("recpaybill.json").Validate(Behalf, "save", 2275176, 1));

            // The balance counts the collected items (1) from the day after the first approved payment.
            string sql = HostData.Statements.Single().Text;
            Assert.Contains("select @BeginDate='2024-05-11'", sql);
            Assert.Contains("WHERE ID IN (1)", sql);
            // The organisation's other payments are summed with this bill, ID 1, left out.
            Assert.Contains("WHERE a.OrganizationID=@OrgID AND a.ID<>1", sql);
            Assert.Contains("where b.ID=5", sql);
        }

        [Fact]
        public void TheBankRemarkIsRequiredAndShort()
        {
            var platform = Host.LoadData("recpaybill.json");
            // Bill 2 has no bank remark, and bill 3's remark is too long.
            Assert.Equal("refused: 必须录入银行付款备注", platform.Validate(Behalf, "save", 2275176, 2));
            Assert.Equal("refused: 银行付款备注不允许超过15个字", platform.Validate(Behalf, "save", 2275176, 3));

            // Setting row 0 of entity 414 to 0 turns the remark rule off, so bill 2 passes.
            HostData.Entities[414].Rows[0]["Value"] = "0";
            Assert.Equal("passed", platform.Validate(Behalf, "save", 2275176, 2));
        }

        [Fact]
        public void ATransferredPaymentIsNotChangedOrUnapproved()
        {
            var platform = Host.LoadData("recpaybill.json");
            // Bill 4 has already been transferred, so saving it is refused.
            Assert.Equal("refused: 单据已传送工单,不能修改", platform.Validate(Behalf, "save", 2275176, 4));
            // Bill 1 is not approved. Bill 5 is approved and is refused only once isTrans is set.
            Assert.Equal("refused: 该单据没有审核，不能反审核", platform.Validate(Behalf, "unapprove", 2275176, 1));
            Row(2275176, 5)["isTrans"] = true;
            Assert.Equal("refused: 该单据已传送,不能反审核", platform.Validate(Behalf, "unapprove", 2275176, 5));
        }

        [Fact]
        public void APaymentAboveTheBalanceIsRefusedUnlessItIsPrepaid()
        {
            var platform = Host.LoadData("recpaybill.json");
            // Collected 1000; other payments 600; this one 300 paid and 200 turned into income.
            Assert.Equal("refused: A01的代付金额与转收入金额不能大于余额", platform.Validate(Behalf, "save", 2275176, 6));

            // Paid 300 plus income 200 is 500, against 1000 less 600, which is 400, so bill 6 is
            // 100 over. With isPrePay set, it passes.
            Row(2275176, 6)["isPrePay"] = true;
            Assert.Equal("passed", platform.Validate(Behalf, "save", 2275176, 6));
        }

        [Fact]
        public void DeletingAPaymentClosesItsImageToUploads()
        {
            var platform = Host.LoadData("recpaybill.json");

            Assert.Equal("passed", platform.Validate(Behalf, "delete", 2275176, 1));
            // The image key holds organisation 61, entity 2275176 and the bill number. The delete
            // marks that image Forbidden.
            Assert.True(Host.Image.Images["URP61-2275176-DF0001"].Forbidden);

            // An image the service does not hold does not stop the delete.
            Assert.Equal("passed", platform.Validate(Behalf, "delete", 2275176, 2));
        }
    }
}
