/*
 * Runs ParkRefundData.SyncParkRefundData on parking.json, checks which refunds reach Host.Park,
 * and checks how the rows of entity 2275708 change. A refund the operator takes is cleared:
 * isNeedSync becomes false and SyncBillNo is set. A refused or skipped refund stays pending but
 * gets a SyncDate, and the second test shows that this stamp decides its place in the next run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jallevex.Host;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Jallevex.ExtendPort.Data.Tests
{
    /// <summary>Parking-card refunds sent to the parking operator (stubs/Host/data/parking.json).</summary>
    [Collection("host")]
    public class ParkRefundDataTests
    {
        const string Park = "Jallevex.ExtendPort.Data.ShareCenter.ParkRefundData";

        /// <summary>
        /// Looks up a refund row by ID. Single throws if the ID is missing.
        /// </summary>
        static Dictionary<string, object> Refund(int id) { return HostData.Entities[2275708].Rows.Single(r => (int)r["ID"] == id); }

        [Fact]
        public void PendingRefundsAreSentAndOnlyTheTakenOnesCleared()
        {
            var platform = Host.LoadData("parking.json");
            platform.Call(Park, "SyncParkRefundData", new string[0]);

            JObject sent = Host.Park.Refunds.Single();
            Assert.Equal("TK0001", (string)sent["RefundBillNo"]);
            // The sent amount and the fee item numbers come from refund 1's row and its items.
            Assert.Equal(200m, (decimal)sent["SourceAmount"]);
            Assert.Equal("P01", (string)sent["TollItems"][0]["TollItemNumber"]);
            Assert.Equal(false, Refund(1)["isNeedSync"]);
            Assert.Equal("PR0001", Refund(1)["SyncBillNo"]);
            // The operator refused refund 2 (above its top-up): it stays pending, behind the others next time.
            Assert.Equal(true, Refund(2)["isNeedSync"]);
            Assert.NotNull(Refund(2)["SyncDate"]);
            // Refund 5 has no top-up: skipped, but stamped so it moves behind refunds not yet tried.
            Assert.NotNull(Refund(5)["SyncDate"]);
        }

        [Fact]
        public void ARunTriesTheFiveRefundsWaitingLongest()
        {
            Host.LoadData("parking.json");
            var rows = HostData.Entities[2275708].Rows;
            for (int id = 6; id <= 8; id++)
            {
                // Three pending copies of refund 2, each with a later TransTime, make more refunds
                // than one run will try.
                var copy = new Dictionary<string, object>(Refund(2), StringComparer.OrdinalIgnoreCase) { ["ID"] = id, ["TransTime"] = new DateTime(2024, 5, id) };
                rows.Add(copy);
            }
            var tried = new DateTime(2024, 5, 1);
            Refund(2)["SyncDate"] = tried;

            new JallevexHost.Platform().Call(Park, "SyncParkRefundData", new string[0]);

            // Refund 2 already has an earlier SyncDate, and that date is unchanged, so it was left
            // out of this run. Refunds 1, 6, 7 and 8, which had not been tried, were all stamped.
            Assert.Equal(tried, Refund(2)["SyncDate"]);
            Assert.All(new[] { 1, 6, 7, 8 }, id => Assert.NotNull(Refund(id)["SyncDate"]));
        }
    }
}
