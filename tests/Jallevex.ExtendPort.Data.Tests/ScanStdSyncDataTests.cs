using System.Collections.Generic;
using System.Linq;
using Jallevex.Host;
using Xunit;

namespace Jallevex.ExtendPort.Data.Tests
{
    /// <summary>
    /// Inspection checklists pulled from the TELTETOR scan-standard service
    /// (stubs/Host/data/scanstd.json, whose "outside" part gives the service's standards): each
    /// standard's space and work item become two levels of types (2275949), the standard a checklist
    /// of its project (2275950, by FMinuoOrgid) and its content the newest detail (2275951); after the
    /// first pull only standards changed since the newest detail are asked for.
    /// </summary>
    [Collection("host")]
    public class ScanStdSyncDataTests
    {
        const string Scan = "Jallevex.ExtendPort.Data.TELTETOR.ScanStdSyncData";

        static List<Dictionary<string, object>> Rows(int entity) { return HostData.Entities[entity].Rows; }

        static string Sync()
        {
            return ((KeyValuePair<bool, string>)Host.LoadData("scanstd.json").Call(Scan, "SyncScanStd", new string[0])).Value;
        }

        [Fact]
        public void ChangedStandardsBecomeChecklistsOfTheirProjectsUnderTheirSpaceAndWorkItem()
        {
            Assert.Equal("同步成功", Sync());

            Assert.Contains("&firstUse=1&udtime=", Host.ScanStandard.Calls[1]);
            var fire = Rows(2275950).Single(r => Equals(r["Number"], "CT-002"));
            Assert.Equal(2, fire["OrganizationID"]);
            var item = Rows(2275949).Single(r => Equals(r["ID"], fire["ScanStdTypeID"]));
            Assert.Equal("公区-消防", item["Number"]);
            Assert.Equal(1, item["ParentID"]);
            // The existing checklist's newest detail is overwritten.
            var detail = Rows(2275951).Single(r => Equals(r["ScanStdID"], 1));
            Assert.Equal("每日三次", detail["Content"]);
            Assert.Equal("拍照+签到", detail["CheckSetting"]);
            // A standard of an unknown project is kept without project; a standard with status 1 is forbidden.
            var pump = Rows(2275950).Single(r => Equals(r["Number"], "CT-003"));
            Assert.Equal(0, pump["OrganizationID"]);
            Assert.Equal(true, Rows(2275951).Single(r => Equals(r["ScanStdID"], pump["ID"]))["Forbidden"]);
            Assert.DoesNotContain(Rows(2275950), r => Equals(r["Number"], "CT-000"));
        }

        [Fact]
        public void WithoutDetailsTheFirstPullAsksForEverything()
        {
            Host.LoadData("scanstd.json");
            Rows(2275951).Clear();
            new JallevexHost.Platform().Call(Scan, "SyncScanStd", new string[0]);

            Assert.EndsWith("&firstUse=0", Host.ScanStandard.Calls[1]);
            Assert.Contains(Rows(2275950), r => Equals(r["Number"], "CT-000"));
        }

        [Fact]
        public void AProjectEntityWithoutTheFMinuoOrgidColumnStopsTheSync()
        {
            Host.LoadData("scanstd.json");
            foreach (var org in Rows(392)) org.Remove("FMinuoOrgid");
            var result = (KeyValuePair<bool, string>)new JallevexHost.Platform().Call(Scan, "SyncScanStd", new string[0]);

            Assert.False(result.Key);
            Assert.Equal("组织机构未找到自定义字段【MinuoOrgid】", result.Value);
            Assert.Empty(Host.ScanStandard.Calls);
        }
    }
}
