/*
 * Calls HLifeEInvoiceRecBillData and HLifeRefund through the Load, Cmd and Row helpers imported
 * from RecPayBillTimerTests, then inspects the receipts and refunds Host.HLife received. Cmd
 * passes an entity ID and two numbers, and returns an empty string on success or a failure
 * message. Only the command value 2 pushes anything; the values 1 and 3 leave Host.HLife empty.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static Jallevex.ExtendPort.Data.Tests.RecPayBillTimerTests;

namespace Jallevex.ExtendPort.Data.Tests
{
    /// <summary>Receipts and advance-receipt refunds pushed to the HLife platform (stubs/Host/data/recpaybill.json, HLifeAccount.xml).</summary>
    [Collection("host")]
    public class RecPayBillHLifeTests
    {
        const string Receipt = "Jallevex.ExtendPort.Data.RecPayBill.HLifeEInvoiceRecBillData";
        const string Refund = "Jallevex.ExtendPort.Data.RecPayBill.HLifeRefund";

        [Fact]
        public void AnApprovedReceiptIsPushedWithItsFeesAndWhatIsStillOwed()
        {
            // Entity 424's receipt is sent as propertyFees plus one item per fee. Each item's
            // arrear is what the toll still owes after every receipt made against it.
            Assert.Equal("", Load("recpaybill.json").Cmd(Receipt, 424, 1, 2, ""));

            JObject receipt = Host.HLife.Receipts.Single();
            JObject fees = (JObject)receipt["propertyFees"];
            Assert.Equal("C_SK0001", (string)fees["jallevexPaySn"]);
            Assert.Equal(10, (int)fees["paymentId"]);
            Assert.Equal("13800000001", (string)fees["payerMobile"]);
            JObject item = (JObject)receipt["propertyFeesItemList"].Single();
            Assert.Equal("G_YS0011", (string)item["billNo"]);
            Assert.Equal("华南花园", (string)item["community"]);
            // Toll 400, paid 300 here and 50 on another receipt.
            Assert.Equal(50m, decimal.Parse((string)item["arrear"], System.Globalization.CultureInfo.InvariantCulture));
        }

        [Fact]
        public void AnAdvanceReceiptIsPushedAsFeesOfItsHouseAndOtherCommandsPushNothing()
        {
            var platform = Load("recpaybill.json");
            platform.Cmd(Receipt, 746, 1, 2, "");
            JObject receipt = Host.HLife.Receipts.Single();
            Assert.Equal("P_YS0001", (string)receipt["propertyFees"]["jallevexPaySn"]);
            Assert.Equal(18, (int)receipt["propertyFees"]["paymentId"]);
            // The advance receipt's item has bill type 3 and an arrear of 0, because nothing is
            // owed on a prepayment.
            Assert.Equal(new[] { "PreJnl1", "3", "0" }, new[] { "billNo", "billType", "arrear" }.Select(k => (string)receipt["propertyFeesItemList"][0][k]).ToArray());

            // The same receipt under command 1, and the refund under command 3, push nothing, so
            // only the one receipt above stays.
            platform.Cmd(Receipt, 424, 1, 1, "");
            platform.Cmd(Refund, 544, 1, 3, "");
            Assert.Single(Host.HLife.Receipts);
            Assert.Empty(Host.HLife.Refunds);
        }

        [Fact]
        public void ARefundIsPushedByItsAdvanceReceiptsNumber()
        {
            // The refund of entity 544 is sent under its advance receipt's number, YS0001, with
            // the amount to pay back.
            Assert.Equal("", Load("recpaybill.json").Cmd(Refund, 544, 1, 2, ""));

            JObject refund = Host.HLife.Refunds.Single();
            Assert.Equal("YS0001", (string)refund["jallevexPaySn"]);
            Assert.Equal(200m, (decimal)refund["payBackAmount"]);
        }

        [Fact]
        public void ARefundThePlatformRefusesIsReportedAsFailed()
        {
            var platform = Load("recpaybill.json");
            // A zero amount on row 1 of entity 552 makes the platform refuse the refund. The call
            // then returns the failure message and Host.HLife keeps no refund.
            Row(552, 1)["Amount"] = 0.0;

            Assert.StartsWith("推送退款单到合生活上失败", platform.Cmd(Refund, 544, 1, 2, ""));
            Assert.Empty(Host.HLife.Refunds);
        }
    }
}
