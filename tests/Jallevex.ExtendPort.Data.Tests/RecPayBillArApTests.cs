/*
 * Checks the BL transfer, which sends chosen or automatically picked deposits to Host.ArAp as
 * typed bills, and the timer that resends its work orders. Each test first reloads recpaybill.json
 * through the statically imported Load. It then calls the class named by BL or Timer by its full
 * name and reads the outcome from Host.ArAp and from rows fetched with Row. The xUnit collection
 * attribute keeps these tests from running at the same time as others that share the static host
 * data.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Jallevex.Host;
using Xunit;
using static Jallevex.ExtendPort.Data.Tests.RecPayBillTimerTests;

namespace Jallevex.ExtendPort.Data.Tests
{
    /// <summary>The BL transfer of deposits to the receivables and payables exchange as ufinterface XML (stubs/Host/data/recpaybill.json, scheme 4).</summary>
    [Collection("host")]
    public class RecPayBillArApTests
    {
        const string BL = "Jallevex.ExtendPort.Data.RecPayBill.TransBLRecBillData";
        const string Timer = "Jallevex.ExtendPort.Data.RecPayBill.RecPayBillTimer";

        [Fact]
        public void ChosenDepositsGoToTheExchangeAsBillsOfTheExportTypesBillType()
        {
            // The arguments are scheme 4, then 61, then a JSON array of deposit IDs. The result
            // has one line per bill, so it is trimmed and split on newlines before the lines are
            // compared.
            string result = (string)Load("recpaybill.json").Call(BL, "TransRecPayTransData", new[] { "4", "61", "[1,2]" });

            Assert.Equal(new[] { "单据YJ0001导入成功，1行，金额500.0", "单据YJ0002导入成功，1行，金额260.0" }, result.Trim().Split('\n').Select(l => l.Trim()).ToArray());
            XElement bill = Host.ArAp.Bills[0].Bill;
            Assert.Equal("F2", Host.ArAp.Bills[0].BillType);
            Assert.Equal("G01", (string)bill.Element("billhead").Element("pk_group"));
            Assert.Equal("500.0", (string)bill.Element("billhead").Element("bodys").Element("item").Element("money_de"));
            Assert.Equal(new object[] { true, true }, new[] { Row(468, 1)["isTrans"], Row(468, 2)["isTrans"] });
            // Two rows in entity 2275352, one for each of the two bills sent.
            Assert.Equal(2, HostData.Entities[2275352].Rows.Count);
        }

        [Fact]
        public void TheAutomaticTransferSendsTheApprovedDepositsOfItsSchemesSinceTheBeginDate()
        {
            Load("recpaybill.json").Call(BL, "AutoTransVoucherData", new string[0]);
            Assert.Equal(new[] { "YJ0001", "YJ0002" }, Host.ArAp.Bills.Select(b => b.ID).ToArray());

            // Loading again resets the data. Moving the begin-date parameter later than YJ0001's
            // date leaves only YJ0002 to send.
            Load("recpaybill.json");
            Row(2275351, 16)["ParmValue"] = "2024-05-22";
            new JallevexHost.Platform().Call(BL, "AutoTransVoucherData", new string[0]);
            Assert.Equal("YJ0002", Host.ArAp.Bills.Single().ID);
        }

        [Fact]
        public void ARefusedWorkOrderStaysOpenWithState3AndAnErrorMarksItWithState1()
        {
            Load("recpaybill.json");
            // A bill with the same ID already in the exchange makes the timer's send be refused.
            // The work order gets State 3 and the deposit is not marked.
            Host.ArAp.Bills.Add(new ServiceStandIns.ArApBill { BillType = "F2", ID = "YJ0001", Pk = "1001AR0" });
            new JallevexHost.Platform().Timer(Timer, new List<int> { 1 });
            Assert.Equal(3, Row(2275327, 3)["State"]);
            Assert.Equal("单据YJ0001已存在，不允许覆盖", Row(2275327, 3)["TransStatus"]);
            Assert.Equal(false, Row(468, 1)["isTrans"]);

            Load("recpaybill.json");
            // With the export type's Weburl pointed at a closed local port, the call throws. The
            // work order records State 1, yet the deposit is still marked as transferred.
            Row(2275340, 4)["Weburl"] = "http://127.0.0.1:1/arap/service";
            new JallevexHost.Platform().Timer(Timer, new List<int> { 1 });
            Assert.Equal(1, Row(2275327, 3)["State"]);
            Assert.StartsWith("调用传送接口异常", (string)Row(2275327, 3)["TransStatus"]);
            Assert.Equal(true, Row(468, 1)["isTrans"]);
        }
    }
}
