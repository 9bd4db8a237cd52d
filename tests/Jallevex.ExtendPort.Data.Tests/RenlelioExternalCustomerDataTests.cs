/*
 * Runs the RENLELIO customer command through platform.Cmd on renlelio.json. Each test checks both
 * the returned message and what reached Host.NcCustomer. An empty string means the command passed,
 * and any other text is the refusal. The arguments are entity 228, a customer row ID, an action
 * code and an empty string. Only action 2, the create, leads to a push.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Jallevex.ExtendPort.Data.Tests
{
    /// <summary>
    /// A customer's command checked and, on create, pushed to NC's customer interface
    /// (stubs/Host/data/renlelio.json): personal customers need a valid ID number, unit customers a
    /// tax number; the push goes to the enabled export type's Weburl with its user and password.
    /// </summary>
    [Collection("host")]
    public class RenlelioExternalCustomerDataTests
    {
        const string Data = "Jallevex.ExtendPort.Data.RENLELIOExternalCustomerData";

        [Fact]
        public void CreatingAPersonalCustomerPushesItToNcWithTheLastEightDigitsOfItsIdNumber()
        {
            var platform = Host.LoadData("renlelio.json");
            Assert.Equal("", platform.Cmd(Data, 228, 1, 2, ""));

            JObject sent = Host.NcCustomer.Customers["C001"];
            // A personal customer's taxpayer ID is taken from the last eight digits of its ID
            // number.
            Assert.Equal("01011234", (string)sent["taxpayerid"]);
            Assert.Equal("NC-ORG-02", (string)sent["pk_org"]);
            Assert.Equal("陈一", (string)sent["name"]);
            Assert.Equal(1, (int)sent["id"]);
            Assert.Equal("4", (string)sent["syscode"]);
            Assert.StartsWith("ncapi CUSTOMER WRITE", Host.NcCustomer.Calls.Single());
        }

        [Fact]
        public void AUnitCustomerNeedsItsTaxNumberAndOnlyACreateIsPushed()
        {
            var platform = Host.LoadData("renlelio.json");
            // Customer 4 is a unit customer without a tax number. It is refused on create (action
            // 2), but passes with action 4, which pushes nothing.
            Assert.Equal("客户类别为单位业主或单位租户时，纳税人识别号不能为空 ", platform.Cmd(Data, 228, 4, 2, ""));
            Assert.Equal("", platform.Cmd(Data, 228, 2, 3, ""));
            Assert.Equal("", platform.Cmd(Data, 228, 4, 4, ""));
            Assert.Empty(Host.NcCustomer.Calls);

            // Customer 2 does have its tax number, so its create is pushed and carries that
            // number.
            Assert.Equal("", platform.Cmd(Data, 228, 2, 2, ""));
            Assert.Equal("91440300MA5D0001X1", (string)Host.NcCustomer.Customers["C002"]["taxpayerid"]);
        }

        [Fact]
        public void AnInvalidIdNumberIsRefusedAndAnotherCustomerTypeNotPushed()
        {
            var platform = Host.LoadData("renlelio.json");
            Assert.Equal("身份证号码不符合规则，请重新输入", platform.Cmd(Data, 228, 3, 2, ""));
            // Customer 5 is of another type, so its create passes without a push.
            Assert.Equal("", platform.Cmd(Data, 228, 5, 2, ""));
            Assert.Empty(Host.NcCustomer.Calls);
        }

        [Fact]
        public void NcsRefusalIsReturned()
        {
            var platform = Host.LoadData("renlelio.json");
            platform.Cmd(Data, 228, 1, 2, "");
            // A second create with the same customer code is refused by the receiving side, and
            // that message is returned.
            Assert.Equal("客户编码C001已存在", platform.Cmd(Data, 228, 1, 2, ""));
        }
    }
}
