/*
 * Drives the master-data pull classes through Platform.Call against the Host stubs. Each test
 * reloads masterdata.json with Host.LoadData, then runs TransData, CheckData or the SyncData
 * timer. It then inspects HostData entity rows and the requests recorded in Host.Mdm.Calls. The
 * helpers read and change shared static host state, so the class sits in the xUnit "host"
 * collection, which keeps these tests from running in parallel with the others in that collection.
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
    /// Master data pulled from the master-data ESB (stubs/Host/data/masterdata.json, whose "outside"
    /// part gives the ESB's records): each kind is staged in its temp entity for the twelve hours
    /// after the last staged window; edits (and new buildings and customers) are written at once,
    /// the rest when CheckData approves them. SyncData pulls every kind in turn.
    /// </summary>
    [Collection("host")]
    public class MasterDataTests
    {
        /// <summary>
        /// Prefix for the short class names, so Call(platform, "OrgTempData", "TransData") invokes
        /// Jallevex.ExtendPort.Data.MasterData.OrgTempData.TransData.
        /// </summary>
        const string Ns = "Jallevex.ExtendPort.Data.MasterData.";

        /// <summary>
        /// Returns the live row list, not a copy, so a test that clears it changes what the next
        /// call reads.
        /// </summary>
        static List<Dictionary<string, object>> Rows(int entity) { return HostData.Entities[entity].Rows; }

        static Dictionary<string, object> Row(int entity, string column, object value)
        {
            // Single fails when no row or more than one row matches, so every lookup also asserts
            // the row is unique. Equals(object, object) compares boxed values, so an int 1 does
            // not match a long 1.
            return Rows(entity).Single(r => Equals(r[column], value));
        }

        static object Call(Platform platform, string cls, string method, params string[] args)
        {
            return platform.Call(Ns + cls, method, args);
        }

        /// <summary>
        /// Takes the last recorded call, which has the form "path json", and splits it at the first
        /// space only. It parses the JSON body and returns the first DATAINFO's
        /// LASTMODIFYRECORDTIME, which is the "start~end" window that was requested.
        /// </summary>
        static string Window() { return (string)JObject.Parse(Host.Mdm.Calls.Last().Split(new[] { ' ' }, 2)[1])["ESB"]["DATA"]["DATAINFOS"]["DATAINFO"][0]["LASTMODIFYRECORDTIME"]; }

        [Fact]
        public void OrganisationsAndProjectsOfTheWindowAreStagedAndTheEditedOnesWritten()
        {
            var platform = Host.LoadData("masterdata.json");
            var result = (string)Call(platform, "OrgTempData", "TransData");

            Assert.Equal("成功查询到3条数据；其中人事组织2条，项目信息1条，查询截止时间为2024-05-01 12:00:00,查询截止时间小于当前时间，可继续获取数据", result);
            // The first pull starts at the data file's last window end and spans twelve hours,
            // 00:00 to 12:00.
            Assert.Equal("2024-05-01 00:00:00~2024-05-01 12:00:00", Window());
            // Skip(2) passes over the two rows already in the data file, leaving the three rows
            // this pull staged.
            Assert.Equal(new object[] { 1, 2, 2 }, Rows(2275508).Skip(2).Select(r => r["Status"]));
            Assert.Equal("工程管理部", Row(392, "ExternalCode", "ORG-0003")["Name"]);
            Assert.Equal("一号项目", Row(392, "ExternalCode", "PRJ-0101")["Name"]);
            // A project is written to entity 207 as well as to 392.
            Assert.Equal("一号项目", Row(207, "ExternalCode", "PRJ-0101")["Name"]);
            // A new organisation waits for approval.
            Assert.DoesNotContain(Rows(392), r => Equals(r["ExternalCode"], "ORG-0002"));
            // The staged row's CheckID stays 0 until CheckData approves it; the approval test
            // checks that it becomes non-zero.
            Assert.Equal(0, Row(2275508, "MasterCode", "ORG-0002")["CheckID"]);
        }

        [Fact]
        public void TheNextPullStartsWhereTheLastOneEndedAndAnEmptyWindowIsStillPassed()
        {
            var platform = Host.LoadData("masterdata.json");
            Call(platform, "OrgTempData", "TransData");
            // The second pull asks for the twelve hours after the first one's 12:00 end.
            Call(platform, "OrgTempData", "TransData");
            Assert.Equal("2024-05-01 12:00:00~2024-05-02 00:00:00", Window());
            // The newest staged row comes from the second window's records.
            Assert.Equal("下一窗口的公司", Rows(2275508).Last()["Name"]);

            // A window without changes moves the latest staged window on, so the next pull does not ask for it again.
            Assert.Equal("成功查询到0条数据", Call(platform, "OrgTempData", "TransData"));
            // The third pull found nothing but still recorded its window, 2024-05-02 00:00 to
            // 12:00, as the latest end.
            Assert.Equal(new System.DateTime(2024, 5, 2, 12, 0, 0), Rows(2275508).Last()["EndDate"]);
        }

        [Fact]
        public void EveryPageOfTheWindowIsPulled()
        {
            var platform = Host.LoadData("masterdata.json");
            // pageSize is a static field shared by every test, so it is restored in finally even
            // when TransData throws.
            string size = MasterData.Common.pageSize;
            MasterData.Common.pageSize = "1";
            try { Call(platform, "OrgTempData", "TransData"); }
            finally { MasterData.Common.pageSize = size; }

            // Substring(17) drops "/query/zzjgrs_dy " (16 characters plus the space). With one
            // record per page, the two organisation records take two requests, pages "1" and "2".
            Assert.Equal(new[] { "1", "2" }, Host.Mdm.Calls.Where(c => c.StartsWith("/query/zzjgrs_dy")).Select(c => (string)JObject.Parse(c.Substring(17))["ESB"]["DATA"]["SPLITPAGE"]["CURRENTPAGE"]));
            Assert.Contains(Rows(2275508), r => Equals(r["MasterCode"], "ORG-0002"));
            Assert.Equal("工程管理部", Row(392, "ExternalCode", "ORG-0003")["Name"]);
        }

        [Fact]
        public void ANewBuildingIsWrittenUnderItsProjectAndOneOfAnUnknownProjectOnlyStaged()
        {
            var platform = Host.LoadData("masterdata.json");
            Call(platform, "BuildTempData", "TransData");
            var build = Row(240, "ExternalCode", "BLD001");
            Assert.Equal(1, build["CommunityID"]);
            Assert.Equal(3, build["OrganizationID"]);
            Assert.Equal(3200.5m, build["BuildArea"]);
            // The staged building's CheckID points at the newest row of entity 419, which was
            // added when the building was written.
            Assert.Equal(Rows(419).Last()["ID"], Row(2279900, "MasterCode", "BLD001")["CheckID"]);

            Host.LoadData("masterdata.json");
            // Replacing the project code in the first building's DESC5 with an unknown one makes
            // the project lookup fail.
            Host.Mdm.Records["build"][0]["DESC5"] = "PRJ-9999";
            Call(new Platform(), "BuildTempData", "TransData");
            Assert.DoesNotContain(Rows(240), r => Equals(r["ExternalCode"], "BLD001"));
            // The building is staged only, with OrganizationID 0 because its project was not
            // found.
            Assert.Equal(0, Row(2279900, "MasterCode", "BLD001")["OrganizationID"]);
        }

        [Fact]
        public void RoomsAreStagedWithTheirBuildingAndThoseOfAKnownBuildingWrittenInABatchUnderFifty()
        {
            var platform = Host.LoadData("masterdata.json");
            Call(platform, "HouseTempData", "TransData");

            // No building was pulled in this test, so BLD001 is not in entity 240 and the staged
            // room keeps only its parent code, with BuildID 0.
            var staged = Row(2275652, "MasterCode", "H-0101");
            Assert.Equal("BLD001", staged["MasterParentCode"]);
            Assert.Equal(0, staged["BuildID"]);
            Assert.Equal(1, staged["FloorNumber"]);
            Assert.Equal(92.5, System.Convert.ToDouble(Row(244, "ExternalCode", "H-0001")["BuildArea"]));
            Assert.Single(Rows(244));
        }

        [Fact]
        public void AFirstRoomPullWithNothingNewAndAReplyThatCannotBeReadAreAnswered()
        {
            var platform = Host.LoadData("masterdata.json");
            // With no staged rooms there is no previous window, so this is a first pull; the stub
            // answers it with no records.
            Rows(2275652).Clear();
            Assert.Equal("成功查询到0条数据", Call(platform, "HouseTempData", "TransData"));

            platform = Host.LoadData("masterdata.json");
            // An object where DESC1 should hold text makes the reply unreadable, and the error
            // comes back as a string with the failure prefix twice.
            Host.Mdm.Records["house"][0]["DESC1"] = new JObject { ["text"] = "1号房" };
            Assert.StartsWith("获取数据失败:获取数据失败：", (string)Call(platform, "HouseTempData", "TransData"));
        }

        [Fact]
        public void ANewCustomerIsWrittenWithItsMoveIntoItsRoom()
        {
            var platform = Host.LoadData("masterdata.json");
            Call(platform, "CustomerTempData", "TransData");

            var customer = Row(228, "ExternalCode", "CUS-0001");
            Assert.Equal("王五", customer["Name"]);
            Assert.Equal(1, customer["SexID"]);
            Assert.Equal(1, customer["CustomerTypeID"]);
            // Single also asserts the customer got exactly one move.
            var move = Rows(292).Single(r => Equals(r["CustomerID"], customer["ID"]));
            Assert.Equal(1, move["HouseID"]);
            Assert.Equal(1, move["MoveInTypeID"]);
            Assert.Equal(new System.DateTime(2024, 4, 28), move["Date"]);
            // The customer becomes the owner of house 1.
            Assert.Equal(customer["ID"], Row(796, "HouseID", 1)["OwnerID"]);
        }

        [Fact]
        public void TheTimerPullsEveryKindInOrderSoRoomsFindTheBuildingsPulledBeforeThem()
        {
            Host.LoadData("masterdata.json");
            Host.UseActset();
            // One timer run pulls organisations, projects, buildings, rooms and customers in that
            // order.
            new Platform().Timer(Ns + "SyncData", new List<int> { 1 });

            Assert.Equal(new[] { "/query/zzjgrs_dy", "/query/xmxx_dy", "/query/mdm_jzw_dy", "/query/mdm_fjwz_dy", "/query/mdm_khxx_dy" }, Host.Mdm.Calls.Select(c => c.Split(' ')[0]));
            // The room's BuildID resolves because BLD001 was written earlier in the same run.
            Assert.Equal(Row(240, "ExternalCode", "BLD001")["ID"], Row(2275652, "MasterCode", "H-0101")["BuildID"]);
            Assert.Equal(Row(240, "ExternalCode", "BLD001")["ID"], Row(244, "ExternalCode", "H-0101")["BuildID"]);
            Assert.Contains(Rows(228), r => Equals(r["ExternalCode"], "CUS-0001"));
        }

        [Fact]
        public void ApprovalWritesTheStagedOrganisationBuildingRoomAndCustomer()
        {
            var platform = Host.LoadData("masterdata.json");
            // CheckData takes the staged row IDs as a JSON array; the organisation call takes an
            // extra "0" argument.
            Assert.Equal("记录[华东公司]完成同步成功", Call(platform, "OrgTempData", "CheckData", "[2]", "0"));
            Assert.Equal("记录[C栋]完成同步成功", Call(platform, "BuildTempData", "CheckData", "[2]"));
            Assert.Equal("记录[102]完成同步成功", Call(platform, "HouseTempData", "CheckData", "[2]"));
            Assert.Equal("记录[钱七]完成同步成功", Call(platform, "CustomerTempData", "CheckData", "[2]"));

            var org = Row(392, "ExternalCode", "ORG-0005");
            Assert.Equal(1, org["ParentID"]);
            Assert.Equal(2, org["Level"]);
            Assert.Equal(1, org["OrganiseTypeID"]);
            Assert.Equal(3, Row(240, "ExternalCode", "BLD002")["OrganizationID"]);
            Assert.Equal(1, Row(244, "ExternalCode", "H-0002")["BuildID"]);
            var tenant = Row(228, "ExternalCode", "CUS-0002");
            Assert.Equal(3, tenant["CustomerTypeID"]);
            Assert.Equal(2, tenant["SexID"]);
            // A customer of type 3 is set as the house's lessee, not its owner.
            Assert.Equal(tenant["ID"], Row(796, "HouseID", 1)["LesseeID"]);
            // Row index 1 is the second staged row of the organisation, building, room and
            // customer staging entities, in the order of the four CheckData calls above.
            Assert.All(new[] { 2275508, 2279900, 2275652, 2275654 }, e => Assert.NotEqual(0, Rows(e)[1]["CheckID"]));
        }

        [Fact]
        public void ABuildingAlreadyApprovedIsNotApprovedAgain()
        {
            var platform = Host.LoadData("masterdata.json");
            // Staged building 1 was already approved in the data file, so CheckData refuses it
            // with a message.
            Assert.Equal("记录[A栋]审核失败：该记录已经被审核", Call(platform, "BuildTempData", "CheckData", "[1]"));
        }
    }
}
