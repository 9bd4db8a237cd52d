/*
 * Exercises the BriteLin meter port and its read timer against britelin.json. Host.BriteLin plays
 * the meter platform's side: its Rooms, Tokens and Recharges are set up by tests and checked
 * afterwards. Reads and top-ups are called through the platform by house ID and return a Hashtable
 * with status and msg. Stored readings land in entity 2274824 and top-up logs in entity 2274825.
 * Load reads the data and switches the host to Actset; a test that calls it again starts from the
 * file's data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jallevex.Host;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Jallevex.ExtendPort.Data.Tests
{
    /// <summary>BriteLin meters: readings, top-ups and supply state (stubs/Host/data/britelin.json).</summary>
    [Collection("host")]
    public class BriteLinTests
    {
        /// <summary>
        /// Full type name of the port, handed to platform.Call with a method name.
        /// </summary>
        const string Port = "Jallevex.ExtendPort.Data.QuariTro.BriteLinPort";

        /// <summary>
        /// Single throws unless the house has exactly one consumption row.
        /// </summary>
        static Dictionary<string, object> Consumption(int houseID) { return HostData.Entities[2274824].Rows.Single(r => (int)r["HouseID"] == houseID); }

        static JallevexHost.Platform Load()
        {
            var platform = Host.LoadData("britelin.json");
            Host.UseActset();
            return platform;
        }

        [Fact]
        public void TheReadTimerStoresEveryTaggedRoomsElectricityAndWater()
        {
            Load();
            new JallevexHost.Platform().Timer("Jallevex.ExtendPort.Data.QuariTro.BriteLinReadTimer", new List<int> { 1 });

            // Room A-101 had no row: it gets one for its lessee; the platform keeps no account for it, so residue x price stands in.
            var a101 = Consumption(1);
            Assert.Equal(new object[] { 11, 120.5m, 78.33m, "1", 35.2m, 40m }, new[] { a101["CustomerID"], a101["ElecValue"], a101["ElecAccount"], a101["OnOffState"], a101["WaterValue"], a101["WaterAccount"] });
            var a102 = Consumption(2);
            // A-102 is stored with OnOffState "0" and A-101 with "1". QueryElecCurState later
            // reports state 1 for house 2 and 0 for house 1.
            Assert.Equal(new object[] { 8m, 5.2m, "0", 12m, 3.5m }, new[] { a102["ElecValue"], a102["ElecAccount"], a102["OnOffState"], a102["WaterValue"], a102["WaterAccount"] });
            // R103 is not on the platform and A-104 has no tag: neither gets a row.
            Assert.Equal(2, HostData.Entities[2274824].Rows.Count);
        }

        [Fact]
        public void AReadingOfOneRoomComesBackAndIsStored()
        {
            var platform = Load();
            // Reads house 1's water meter through its room tag R101; the reading is returned and
            // also written to the consumption row.
            var read = (System.Collections.Hashtable)platform.Call(Port, "ReadWaterValue", new[] { "1" });
            Assert.Equal(new object[] { 1, 35.2m, 40m, "R101" }, new[] { read["status"], read["readvalue"], read["accountvalue"], read["roomtag"] });
            Assert.Equal(35.2m, Consumption(1)["WaterValue"]);

            // House 3 maps to R103, which the platform does not know, so the message wraps the
            // platform's own error text.
            read = (System.Collections.Hashtable)platform.Call(Port, "ReadElecValue", new[] { "3", "\"\"", "true" });
            Assert.Equal(0, read["status"]);
            Assert.Equal("获取电表读数失败:房间[R103],描述:[6]房间[R103]不存在", read["msg"]);
            // House 4 has no room tag, and the message comes from the port, not the platform.
            read = (System.Collections.Hashtable)platform.Call(Port, "ReadElecValue", new[] { "4" });
            Assert.Equal("房间不存在或映射关系不存在", read["msg"]);

            // A water meter that gives no reading reads 0.
            Host.BriteLin.Rooms["R102"].WaterRead = null;
            read = (System.Collections.Hashtable)platform.Call(Port, "ReadWaterValue", new[] { "2" });
            Assert.Equal(new object[] { 1, 0m }, new[] { read["status"], read["readvalue"] });
        }

        [Fact]
        public void AnExpiredTokenFailsOneReadAndIsRenewedForTheNext()
        {
            var platform = Load();
            // The first read obtains a token; clearing Tokens leaves the port with one the
            // platform no longer accepts.
            platform.Call(Port, "ReadElecValue", new[] { "1" });
            Host.BriteLin.Tokens.Clear();

            var failed = (System.Collections.Hashtable)platform.Call(Port, "ReadElecValue", new[] { "1" });
            Assert.Contains("无效的TOKEN", (string)failed["msg"]);
            // The failed read fetched a new token, so the next read succeeds.
            Assert.Single(Host.BriteLin.Tokens);
            Assert.Equal(1, ((System.Collections.Hashtable)platform.Call(Port, "ReadElecValue", new[] { "1" }))["status"]);
        }

        [Fact]
        public void AnElectricityTopUpIsLoggedWithTheBalanceBeforeAndAfter()
        {
            var platform = Load();
            // Arguments: house ID, "0", amount 100, then the JSON-quoted order and transaction
            // numbers.
            var result = (System.Collections.Hashtable)platform.Call(Port, "RoomReChargeElec", new[] { "1", "0", "100", "\"CZ1\"", "\"T1\"" });

            Assert.Equal(1, result["status"]);
            // The platform account of R101 becomes 100. The log still takes the stored 78.33 as
            // the balance before and adds 100 to get 178.33.
            Assert.Equal(100m, Host.BriteLin.Rooms["R101"].ElecAccount);
            var log = HostData.Entities[2274825].Rows.Single();
            // The customer is the house's lessee; after = (78.33 + 100) / 0.65.
            Assert.Equal(new object[] { 11, 1, 120.5m, 78.33m, true, 274.35m, 178.33m }, new[] { log["CustomerID"], log["ReChargeType"], log["BeforeValue"], log["BeforeAccount"], log["IsRecharge"], log["AfterValue"], log["AfterAccount"] });

            // The same order and transaction again, as a repeated payment callback sends it, is answered from its log row.
            result = (System.Collections.Hashtable)platform.Call(Port, "RoomReChargeElec", new[] { "1", "0", "100", "\"CZ1\"", "\"T1\"" });
            Assert.Equal(new object[] { 1, "充值成功" }, new[] { result["status"], result["msg"] });
            // The repeated call did not reach the platform, which still holds one recharge.
            Assert.Single(Host.BriteLin.Recharges);
            Assert.Equal(true, HostData.Entities[2274825].Rows.Single()["IsRecharge"]);
        }

        [Fact]
        public void ARefusedTopUpIsLoggedAsFailedAndTheSameOrderKeepsItsLogRow()
        {
            var platform = Load();
            var result = (System.Collections.Hashtable)platform.Call(Port, "RoomReChargeElec", new[] { "2", "0", "50", "\"CZ2\"", "\"T2\"" });
            Assert.Equal(0, result["status"]);
            Assert.Equal("充值失败:房间[R102],描述:[6]房间[R102]已拉闸，须先合闸才可充值", result["msg"]);

            Host.BriteLin.Rooms["R102"].SwitchedOn = true;
            // With the same order CZ2 after the switch is closed, the failed log row is updated in
            // place, so there is still one row.
            platform.Call(Port, "RoomReChargeElec", new[] { "2", "0", "50", "\"CZ2\"", "\"T2\"" });
            var log = HostData.Entities[2274825].Rows.Single();
            Assert.Equal(new object[] { true, "充值成功", 1 }, new[] { log["IsRecharge"], log["errDesc"], log["ReChargeType"] });
            // The platform takes a trace number once.
            Assert.Equal(0, ((System.Collections.Hashtable)platform.Call(Port, "RoomReChargeWater", new[] { "2", "0", "50", "\"CZ3\"", "\"T2\"" }))["status"]);
        }

        [Fact]
        public void ATopUpNeedsACustomerARoomTagAndAnAmountAboveZero()
        {
            var platform = Load();
            // House 3 lacks the customer or room mapping, and an amount of 0 is refused. Neither
            // call reaches the platform, which records no recharge.
            Assert.Equal("客户、房间不存在或映射关系不存在", ((System.Collections.Hashtable)platform.Call(Port, "RoomReChargeWater", new[] { "3", "0", "50", "\"CZ4\"", "\"T4\"" }))["msg"]);
            Assert.Equal("充值金额需大于零", ((System.Collections.Hashtable)platform.Call(Port, "RoomReChargeWater", new[] { "1", "0", "0", "\"CZ5\"", "\"T5\"" }))["msg"]);
            Assert.Empty(Host.BriteLin.Recharges);
        }

        [Fact]
        public void TheSupplyStateIsTheRoomsSwitch()
        {
            var platform = Load();
            var state = (System.Collections.Hashtable)platform.Call(Port, "QueryElecCurState", new[] { "2" });
            Assert.Equal(new object[] { 1, 1 }, new[] { state["status"], state["state"] });
            Assert.Equal(0, ((System.Collections.Hashtable)platform.Call(Port, "QueryElecCurState", new[] { "1" }))["state"]);
        }

        [Fact]
        public void ABatchReadStoresOnlyRoomsWithoutOrWithAnOlderStoredReading()
        {
            var platform = Load();
            // The JSON-quoted organisation list keeps its brackets and becomes the IN list of the
            // room query.
            platform.Call(Port, "ReadValueByelecALL", new[] { "\"(3)\"" });
            Assert.EndsWith("AND A.OrganizationID IN (3)", HostData.Statements.Last().Text);
            Assert.Equal(120.5m, Consumption(1)["ElecValue"]);
            // A-102's stored reading (09:00) is newer than the platform's (08:30).
            Assert.Equal(9.5m, Consumption(2)["ElecValue"]);

            Load();
            // The database finds no room under the condition that stands in for a malformed list.
            HostData.Queries.Insert(0, new QueryAnswer { Match = " AND 1=0", Columns = { "ID", "FitmentDescription" } });
            var result = (System.Collections.Hashtable)platform.Call(Port, "ReadValueBywaterALL", new[] { "\"3;drop table x\"" });
            Assert.EndsWith(" AND 1=0", HostData.Statements.Last().Text);
            Assert.Equal(0, result["status"]);
            // After reloading, house 1 again has no consumption row, and the failed batch read
            // adds none.
            Assert.DoesNotContain(HostData.Entities[2274824].Rows, r => (int)r["HouseID"] == 1);
        }
    }
}
