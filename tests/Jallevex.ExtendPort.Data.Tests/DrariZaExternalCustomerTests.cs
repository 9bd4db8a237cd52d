/*
 * Tests the push of customers and houses to the Sige side. Each test reloads drariza.json and runs
 * a command through platform.Cmd, giving entity, record id, action and the URL, or calls
 * SyncCustomer. The tests then check the JSON the Sige side received, its call log and the mapping
 * rows. An empty string back means success; any other text is the error shown to the user. Master
 * reads the mapping table, so null means the record has no mapping.
 */
using System.Collections.Generic;
using System.Linq;
using Jallevex.Host;
using JallevexHost;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Jallevex.ExtendPort.Data.Tests
{
    /// <summary>
    /// Customers, move-ins and migrations pushed to the master-data (Sige) platform
    /// (stubs/Host/data/drariza.json): the commands on customers (228), move-in records (282) and
    /// migrations (292) push the customer with its house link, pushing the house first (ExternalHouse)
    /// when it has no master ID, and keep the master IDs in the mapping table (2274171).
    /// </summary>
    [Collection("host")]
    public class DrariZaExternalCustomerTests
    {
        const string Customer = "Jallevex.ExtendPort.Data.DrariZa.ExternalCustomer";
        const string House = "Jallevex.ExtendPort.Data.DrariZa.ExternalHouse";
        /// <summary>
        /// The address and the base code share one string split at '|'. BC001 comes back as
        /// baseCode in every pushed link.
        /// </summary>
        const string Url = "http://127.0.0.1:18080/sige/|BC001";
        /// <summary>
        /// Action codes given to the commands. The tests also pass 1 as a literal where Add is
        /// meant.
        /// </summary>
        const int Add = 1, Delete = 4, Edit = 5, Sync = 6;

        /// <summary>
        /// Returns the master ID mapped to one local record, or null when no mapping row exists.
        /// SingleOrDefault throws on a duplicate mapping, so each lookup also proves there is no
        /// duplicate.
        /// </summary>
        static object Master(int entity, int bill)
        {
            return HostData.Entities[2274171].Rows.SingleOrDefault(r => Equals(r["EntityID"], entity) && Equals(r["BillID"], bill))?["MasterID"];
        }

        [Fact]
        public void AMoveInPushesTheHouseFirstThenTheOwnerAndMapsBoth()
        {
            var platform = Host.LoadData("drariza.json");
            // Move-in 1's house has no master ID, so the house is pushed first, as master 50001.
            // The owner, customer 5, is then pushed with a link to it.
            Assert.Equal("", platform.Cmd(Customer, 282, 1, 1, Url));

            JObject house = Host.Sige.Houses["50001"];
            Assert.Equal("A-101", (string)house["houseCode"]);
            Assert.Equal(3001, (long)house["organId"]);
            Assert.Equal("A栋", (string)house["buildName"]);
            JObject link = Host.Sige.Links.Single();
            Assert.Equal(50001, (long)link["houseId"]);
            Assert.Equal(1000, (int)link["custType"]);
            Assert.Equal("1000", (string)link["custStatus"]);
            Assert.Equal("2024-03-01", (string)link["inDate"]);
            Assert.Equal("13800000005", (string)link["tel1"]);
            Assert.Equal(2, (int)link["sex"]);
            Assert.Equal("BC001", (string)link["baseCode"]);
            JObject main = Host.Sige.MainCustomers["70001"];
            Assert.Equal("张三", (string)main["custName"]);
            Assert.Equal("3001", (string)main["communityId"]);
            Assert.Equal("1", (string)main["custState"]);
            Assert.Equal("5", (string)main["eUserId"]);
            // Both new master IDs are kept: house 1 of entity 244 and customer 5 of entity 228.
            Assert.Equal(50001, Master(244, 1));
            Assert.Equal(70001, Master(228, 5));
        }

        [Fact]
        public void AMoveInWithALaterRecordSendsTheOwnerMovedOutAndADeleteOfAnUnsentOneNothing()
        {
            var platform = Host.LoadData("drariza.json");
            // Deleting a move-in that was never sent makes no call to the master side.
            Assert.Equal("", platform.Cmd(Customer, 282, 1, Delete, Url));
            Assert.Empty(Host.Sige.Calls);

            // Move-in 2 has a later record for its house, so the owner goes out as moved out:
            // status 1003 with both an in date and an out date.
            Assert.Equal("", platform.Cmd(Customer, 282, 2, 1, Url));
            JObject link = Host.Sige.Links.Single();
            Assert.Equal("1003", (string)link["custStatus"]);
            Assert.Equal("2023-01-01", (string)link["inDate"]);
            Assert.Equal("2024-03-01", (string)link["outDate"]);
            Assert.Equal(50000, (long)link["houseId"]);
        }

        [Fact]
        public void AMigrationOutIsSentOnCreateWithBothDatesAndAMigrationInOnlyOnEdit()
        {
            var platform = Host.LoadData("drariza.json");
            // Creating migration 1 sends a move-out link with portType 2, customer type 2000 and
            // the out date.
            Assert.Equal("", platform.Cmd(Customer, 292, 1, 1, Url));
            JObject moveOut = Host.Sige.Links.Single();
            Assert.Equal("70000", (string)moveOut["custId"]);
            Assert.Equal(2, (int)moveOut["portType"]);
            Assert.Equal(2000, (int)moveOut["custType"]);
            Assert.Equal("2024-04-30", (string)moveOut["outDate"]);

            // Creating migration 2 sends nothing, and Links stays at one. Only its edit sends the
            // move-in, with status 1000, to house 50001.
            Assert.Equal("", platform.Cmd(Customer, 292, 2, 1, Url));
            Assert.Single(Host.Sige.Links);
            Assert.Equal("", platform.Cmd(Customer, 292, 2, Edit, Url));
            Assert.Equal("1000", (string)Host.Sige.Links.Last()["custStatus"]);
            Assert.Equal(50001, (long)Host.Sige.Links.Last()["houseId"]);
        }

        [Fact]
        public void ANewCustomerIsCreatedAndOneAlreadySentOnlyRefreshesItsMainRecord()
        {
            var platform = Host.LoadData("drariza.json");
            // Customer 5 has no master ID, so the house link is updated first and then the main
            // record. The new ID 70001 is then mapped.
            Assert.Equal("", platform.Cmd(Customer, 228, 5, Add, Url));
            Assert.Equal(70001, Master(228, 5));
            Assert.Equal(new[] { "updateCustHouseInfo", "updateCustomer" }, Host.Sige.Calls.Select(c => c.Split(' ')[0]));

            // Customer 6 already maps to 70000, so only its main record is updated, with the
            // current name.
            Assert.Equal("", platform.Cmd(Customer, 228, 6, Add, Url));
            Assert.Equal("updateCustomer", Host.Sige.Calls.Last().Split(' ')[0]);
            Assert.Equal("李四", (string)Host.Sige.MainCustomers["70000"]["custName"]);
        }

        [Fact]
        public void ACustomerOfAProjectWithoutMasterIDIsRefusedBeforeAnyCall()
        {
            var platform = Host.LoadData("drariza.json");
            // The project check comes first, so Sige records no call at all.
            Assert.Equal("同步至主数据失败，项目ID和主数据项目ID映射数据未维护", platform.Cmd(Customer, 228, 7, Add, Url));
            Assert.Empty(Host.Sige.Calls);
        }

        [Fact]
        public void DeletingMarksTheMainRecordDeletedAndTheMasterSidesRefusalIsReturned()
        {
            var platform = Host.LoadData("drariza.json");
            // Delete sends custState 2 and leaves the mapping row in place.
            Assert.Equal("", platform.Cmd(Customer, 228, 6, Delete, Url));
            Assert.Equal("2", (string)Host.Sige.MainCustomers["70000"]["custState"]);
            Assert.Equal(70000, Master(228, 6));

            // With the customers cleared, the master side refuses. Its reply is returned after the
            // method name and a failure prefix.
            Host.Sige.Customers.Clear();
            Assert.Equal("updateCustomer同步操作主数据系统失败：客户70000不存在", platform.Cmd(Customer, 228, 6, Delete, Url));
        }

        [Fact]
        public void ASyncSendsEachCustomerWithEveryHouseLinkAndCountsTheSuccesses()
        {
            var platform = Host.LoadData("drariza.json");
            // Arguments: a JSON array of ids, action 6, the URL as a JSON string, and false. The
            // result is an empty error list, then ';', then the success count.
            Assert.Equal(";2", platform.Call(Customer, "SyncCustomer", new[] { "[5,6]", Sync.ToString(), "\"" + Url + "\"", "false" }));

            var links = Host.Sige.Links.Select(l => (string)l["custId"] + "/" + l["houseId"] + "/" + l["custType"]).ToList();
            // Customer 5 gets one link for each of its two houses. House 1 is pushed and mapped
            // along the way.
            Assert.Equal(new[] { "70001/50001/1000", "70001/50000/1000", "70000/50001/2000" }, links);
            Assert.Equal(50001, Master(244, 1));

            // Relations only: a customer never sent cannot have its houses linked.
            Assert.Equal("客户编号:C007，客户名称:王五,同步失败，原因：客户未同步，同步房屋关系失败;0",
                platform.Call(Customer, "SyncCustomer", new[] { "[7]", Sync.ToString(), "\"" + Url + "\"", "true" }));
        }

        [Fact]
        public void AHouseIsCreatedUpdatedAndDeletedWithItsMapping()
        {
            var platform = Host.LoadData("drariza.json");
            // The first edit creates the house and its mapping. The second finds the mapping and
            // updates, which the Sige side records as portType 2.
            Assert.Equal("", platform.Cmd(House, 244, 1, Edit, Url));
            Assert.Equal("", platform.Cmd(House, 244, 1, Edit, Url));
            Assert.Equal(2, (int)Host.Sige.Houses["50001"]["portType"]);

            // Deleting removes the house on the master side and drops its mapping row.
            Assert.Equal("", platform.Cmd(House, 244, 1, Delete, Url));
            Assert.False(Host.Sige.Houses.ContainsKey("50001"));
            Assert.Null(Master(244, 1));

            Assert.Equal("同步至主数据失败，项目ID和主数据项目ID映射数据未维护", platform.Cmd(House, 244, 3, Edit, Url));
        }
    }
}
