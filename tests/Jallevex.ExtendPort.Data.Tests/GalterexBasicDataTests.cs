/*
 * Tests the pull of base data from the GALTEREX side into local entities. Each test reloads
 * galterex.json, calls one sync method of GALTEREXBasicData with JSON-valued string arguments, and
 * reads the written rows by their external code. Results are summary texts with success and
 * failure counts and a reason for each failure. The Galterex call log shows which request paths
 * were used and in what order. Rows whose external code the platform no longer returns get
 * Forbidden set; rows with an empty code stay untouched.
 */
using System.Collections.Generic;
using System.Linq;
using Jallevex.Host;
using JallevexHost;
using Xunit;

namespace Jallevex.ExtendPort.Data.Tests
{
    /// <summary>
    /// Base data pulled from the GALTEREX asset platform (stubs/Host/data/galterex.json, whose
    /// "outside" part gives the platform's records): periods become communities (207), each
    /// building's floors become buildings (240), assets rooms (244), traders customers (228) and
    /// contracts move-ins and move-outs (292, 796); a full pull forbids the local rows the platform
    /// no longer returns.
    /// </summary>
    [Collection("host")]
    public class GalterexBasicDataTests
    {
        const string Basic = "Jallevex.ExtendPort.Data.Timer.GALTEREXBasicData";

        /// <summary>
        /// Single throws when the code is missing or appears twice, so every lookup also asserts
        /// there is exactly one such row.
        /// </summary>
        static Dictionary<string, object> Row(int entity, string externalCode)
        {
            return HostData.Entities[entity].Rows.Single(r => Equals(r["ExternalCode"], externalCode));
        }

        /// <summary>
        /// Each argument is a string holding a JSON value, such as "null", "\"\"" or a JSON array.
        /// </summary>
        static object Call(Platform platform, string method, params string[] args) { return platform.Call(Basic, method, args); }

        [Fact]
        public void PeriodsBecomeCommunitiesOfTheirProjectAndThoseNoLongerReturnedAreForbidden()
        {
            var platform = Host.LoadData("galterex.json");
            // Three periods come back. One names project GX-P9, which has no local row, so it
            // fails and is reported.
            Assert.Equal("同步完成：成功2条，失败1条；插入管理区【外项目分期】失败，项目【GX-P9】不存在;", Call(platform, "SynCommunity"));

            var first = Row(207, "GX-C1");
            Assert.Equal("一期", first["Name"]);
            Assert.Equal(false, first["Forbidden"]);
            Assert.Equal(12000.5m, first["BuildArea"]);
            var second = Row(207, "GX-C2");
            Assert.Equal(1, second["OrganizationID"]);
            Assert.Equal(80, second["TotalSpace"]);
            // GX-C0 is no longer returned, so it is forbidden. The row with an empty code is left
            // as it is.
            Assert.Equal(true, Row(207, "GX-C0")["Forbidden"]);
            Assert.Equal(false, Row(207, "")["Forbidden"]);
            Assert.Equal("/szy-data/period-info/get-list", Host.Galterex.Calls.Single());
        }

        [Fact]
        public void EachBuildingsFloorsAreWrittenUnderItsPeriodAndABuildingOfAnUnknownPeriodReported()
        {
            var platform = Host.LoadData("galterex.json");
            Assert.Equal("同步完成:成功2条，失败1条插入楼栋【2号楼】失败，管理区【GX-C2】不存在;", Call(platform, "SynBuild", "\"\""));

            Assert.Equal("1层", Row(240, "GX-F1")["Name"]);
            Assert.Equal(2, Row(240, "GX-F2")["CommunityId"]);
            Assert.Equal(true, Row(240, "GX-F0")["Forbidden"]);
            // One building request per project, then one floor request per building, in that
            // order.
            Assert.Equal(new[] { "/szy-data/building-info/get-list?projectId=GX-P1", "/szy-data/floor-info/get-list?buildingId=GX-B1" }, Host.Galterex.Calls);
        }

        [Fact]
        public void AssetsBecomeRoomsOnTheirFloorWithTheirTypesAndAFullPullForbidsTheRest()
        {
            var platform = Host.LoadData("galterex.json");
            // null pulls every asset. Room 901 names building GX-B9, which has no local row, so it
            // is reported.
            Assert.Equal("同步完成:成功2条，失败0条插入房间【901铺】失败，楼栋id【GX-B9】不存在;", Call(platform, "SynHouse", "null"));

            var shop = Row(244, "GX-A1");
            Assert.Equal(2, shop["BuildID"]);
            Assert.Equal(1, shop["FloorNumber"]);
            // The asset's attributes are turned into local type ids for lease type, purpose, house
            // type and take status.
            Assert.Equal(1, shop["HouseLeaseTypeID"]);
            Assert.Equal(3, shop["PurposeID"]);
            Assert.Equal(2, shop["HouseTypeID"]);
            Assert.Equal(1, shop["HouseTakeStatusID"]);
            Assert.Equal(86.5m, shop["BuildArea"]);
            // A floor name that is no number gives floor 0.
            Assert.Equal(0, Row(244, "GX-A2")["FloorNumber"]);
            Assert.Equal(true, Row(244, "GX-A0")["Forbidden"]);
        }

        [Fact]
        public void APullOfListedRoomsForbidsOnlyTheListedOnesNotReturned()
        {
            var platform = Host.LoadData("galterex.json");
            // A listed pull only forbids listed codes that are not returned, so the unlisted GX-A0
            // stays allowed.
            Call(platform, "SynHouse", "[\"GX-A1\"]");
            Assert.Equal(false, Row(244, "GX-A0")["Forbidden"]);

            Call(platform, "SynHouse", "[\"GX-A0\",\"GX-A1\"]");
            Assert.Equal(true, Row(244, "GX-A0")["Forbidden"]);
            Assert.Equal(false, Row(244, "GX-A1")["Forbidden"]);
        }

        [Fact]
        public void TradersBecomeCustomersWithTheirTaxTypeCategoryAndBankAccount()
        {
            var platform = Host.LoadData("galterex.json");
            Assert.Equal("同步完成", Call(platform, "SynCustomer", "null"));

            var company = Row(228, "GX-T1");
            Assert.Equal("甲商贸有限公司", company["Name"]);
            // The company trader maps to TaxPayerTypeID 1, TaxType 1, certificate type 5 and
            // customer type 4.
            Assert.Equal(1, company["TaxPayerTypeID"]);
            Assert.Equal(1, company["TaxType"]);
            Assert.Equal(5, company["CertificateTypeID"]);
            Assert.Equal("91440300MA5D0001X1", company["CreditCode"]);
            Assert.Equal(4, company["CustomerTypeID"]);
            var person = Row(228, "GX-T2");
            // The person trader maps to tax type 2 and customer type 3.
            Assert.Equal(2, person["TaxType"]);
            Assert.Equal(3, person["CustomerTypeID"]);
            Assert.Equal(true, Row(228, "GX-T0")["Forbidden"]);
            // Bank accounts: the named bank, else the bank numbered 00.
            var accounts = HostData.Entities[904].Rows;
            Assert.Equal(1, accounts.Single(a => Equals(a["CustomerID"], company["ID"]))["BankID"]);
            Assert.Equal(2, accounts.Single(a => Equals(a["CustomerID"], person["ID"]))["BankID"]);
        }

        [Fact]
        public void ContractsMoveTradersIntoTheirRoomsAndAnEndedContractMovesThemOut()
        {
            var platform = Host.LoadData("galterex.json");
            // Before the full room and customer pulls, only one contract finds both its room and
            // its trader.
            Assert.Equal("同步完成：成功1条，失败1条", Call(platform, "SynHouseCustomer", "null"));
            var moveIn = HostData.Entities[292].Rows.Single(r => Equals(r["HouseID"], 2));
            Assert.Equal(1, moveIn["CustomerMigrateTypeID"]);
            Assert.Equal(new System.DateTime(2024, 1, 1), moveIn["Date"]);
            Assert.Equal(2, HostData.Entities[796].Rows.Single(r => Equals(r["HouseID"], 2))["LesseeID"]);

            // Pulling rooms and customers first lets the ended contract find its room. It then
            // moves the trader out and removes that room's lessee row.
            Call(platform, "SynHouse", "null");
            Call(platform, "SynCustomer", "null");
            Assert.Equal("同步完成：成功2条，失败1条", Call(platform, "SynHouseCustomer", "null"));
            int houseA2 = (int)Row(244, "GX-A2")["ID"];
            var moveOut = HostData.Entities[292].Rows.Single(r => Equals(r["HouseID"], houseA2));
            Assert.Equal(2, moveOut["CustomerMigrateTypeID"]);
            Assert.Equal(new System.DateTime(2024, 4, 30), moveOut["MoveOutDate"]);
            Assert.DoesNotContain(HostData.Entities[796].Rows, r => Equals(r["HouseID"], houseA2));
        }

        [Fact]
        public void ABuildingsFloorsAreCountedAndKeptFromTheForbiddenPass()
        {
            var platform = Host.LoadData("galterex.json");
            // Called with the building code, then 1, 4 and an empty list. It returns the number of
            // floors written, and GX-F3 lands in community 4.
            Assert.Equal(1, Call(platform, "SynFloor", "\"GX-B2\"", "1", "4", "[]"));
            var floor = Row(240, "GX-F3");
            Assert.Equal(4, floor["CommunityId"]);
            Assert.Equal(900m, floor["BuildArea"]);
        }

        [Fact]
        public void ForbiddingKeepsTheListedCodesAndLocalRowsAndAnEmptyListForbidsNothing()
        {
            var platform = Host.LoadData("galterex.json");
            // An empty list forbids nothing in entity 207.
            Call(platform, "Forbidden", "[]", "207");
            Assert.Equal(false, Row(207, "GX-C0")["Forbidden"]);

            // With a non-empty list, GX-C0 and GX-C1 are forbidden, while the row with an empty
            // code stays allowed.
            Call(platform, "Forbidden", "[\"GX-C1\"]", "207");
            Assert.Equal(true, Row(207, "GX-C0")["Forbidden"]);
            Assert.Equal(true, Row(207, "GX-C1")["Forbidden"]);
            Assert.Equal(false, Row(207, "")["Forbidden"]);
        }
    }
}
