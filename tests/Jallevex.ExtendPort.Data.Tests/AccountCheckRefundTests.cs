/*
 * Drives the refund class through platform.Call with JSON-quoted string arguments, then checks the
 * Hashtable it returns and the rows it leaves in HostData and Host.Kft. Each test calls
 * Host.LoadData first. The shared "host" collection keeps these tests from running in parallel
 * with others over the same static data. An optional second argument names where the refund came
 * from (refundReq, core, claim, ticket) and picks the record that gets the refund mark. With only
 * the order number, just the log row is written.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jallevex.Host;
using Xunit;

namespace Jallevex.ExtendPort.Data.Tests
{
    /// <summary>Refunds asked of the payment platform, their log and the refund marks on the paid records (stubs/Host/data/accountcheck.json).</summary>
    [Collection("host")]
    public class AccountCheckRefundTests
    {
        /// <summary>
        /// Full type name passed to platform.Call, followed by the method name and the JSON-encoded
        /// string arguments.
        /// </summary>
        const string Refund = "Jallevex.ExtendPort.Data.AccountCheck.PayRefundKFT";

        /// <summary>
        /// Finds the row with the given ID in an entity's table. Single throws when the ID is
        /// missing or repeated, so a bad lookup fails the test.
        /// </summary>
        static Dictionary<string, object> Row(int entity, int id) { return HostData.Entities[entity].Rows.Single(r => (int)r["ID"] == id); }
        /// <summary>
        /// Rows of entity 2274817, which these tests read as the refund log: one row per refund
        /// asked, keyed by OrderNoOriginal and TransNoOriginal.
        /// </summary>
        static List<Dictionary<string, object>> Log() { return HostData.Entities[2274817].Rows; }

        [Fact]
        public void ARefundByOrderNumberIsLoggedAndMarkedOnTheRecordItCameFrom()
        {
            var platform = Host.LoadData("accountcheck.json");
            // The arguments are JSON literals, hence the escaped quotes. The second one picks the
            // record the refund is marked on.
            var result = (Hashtable)platform.Call(Refund, "RefundByOrderNo", new[] { "\"PO0002\"", "\"refundReq\"" });

            Assert.Equal(1, result["status"]);
            // On success, msg carries the platform's transaction number for the order: CH0002 for
            // PO0002.
            Assert.Equal("CH0002", result["msg"]);
            Assert.Equal(1, Host.Kft.Orders.Single(o => o.OrderNo == "PO0002").RefundStatus);
            var log = Log().Single(r => (string)r["OrderNoOriginal"] == "PO0002");
            Assert.Equal("CH0002", log["TransNoOriginal"]);
            Assert.Equal(true, log["IsSuccess"]);
            // The log records which form and entity asked: 2273681 and 2272842 here, against
            // 2275218 when no source is given.
            Assert.Equal(2273681, log["UIRequest"]);
            Assert.Equal(2272842, log["EntityRequest"]);
            // The paid row of entity 2272842 gets RefundSource 3, the refund number and the user
            // ID.
            var paid = Row(2272842, 1);
            Assert.Equal(3, paid["RefundSource"]);
            Assert.Equal("CH0002", paid["RefundNo"]);
            Assert.Equal(1, paid["RefundUserID"]);
        }

        [Fact]
        public void ACoreRefundByTransactionNumberMarksTheScanRequestFirst()
        {
            var platform = Host.LoadData("accountcheck.json");
            var result = (Hashtable)platform.Call(Refund, "RefundByTransNo", new[] { "\"CH0001\"", "\"core\"" });

            Assert.Equal(1, result["status"]);
            // The core source marks the row of entity 2274100: isSuccess turns false, isCorrent
            // true, and RefundNo takes the transaction number.
            var scan = Row(2274100, 1);
            Assert.Equal(false, scan["isSuccess"]);
            Assert.Equal(true, scan["isCorrent"]);
            Assert.Equal("CH0001", scan["RefundNo"]);
            // The log is keyed by the platform's order number as well.
            Assert.Equal("PO0001", Log().Single(r => (string)r["TransNoOriginal"] == "CH0001")["OrderNoOriginal"]);
            // The ticket row of entity 2272928 keeps an empty RefundNo, so only the named source's
            // record changes.
            Assert.Equal("", Row(2272928, 1)["RefundNo"]);
        }

        [Fact]
        public void TheSourcelessFormsRefundWithoutMarkingAnyRecord()
        {
            var platform = Host.LoadData("accountcheck.json");
            // Only one argument is given, so no source is named.
            var result = (Hashtable)platform.Call(Refund, "RefundByOrderNo", new[] { "\"PO0002\"" });
            Assert.Equal(1, result["status"]);
            Assert.Equal(2275218, Log().Single(r => (string)r["OrderNoOriginal"] == "PO0002")["UIRequest"]);
            // No paid row gets a refund number.
            Assert.Equal("", Row(2272842, 1)["RefundNo"]);
        }

        [Fact]
        public void ARefusedRefundIsLoggedWithTheReasonAndMarksNothing()
        {
            var platform = Host.LoadData("accountcheck.json");
            var result = (Hashtable)platform.Call(Refund, "RefundByOrderNo", new[] { "\"PO0003\"", "\"claim\"" });

            Assert.Equal(0, result["status"]);
            // A refusal comes back as status 0 with a message built from the platform's reason.
            Assert.Equal("状态:退款失败,描述:订单PO0003已申请退款", result["msg"]);
            var log = Log().Single(r => (string)r["OrderNoOriginal"] == "PO0003");
            Assert.Equal(false, log["IsSuccess"]);
            // IsNeedQuery stays false, so a refused refund is not queued for RefundQueryAll.
            Assert.Equal(false, log["IsNeedQuery"]);
            // errInfo keeps the reason text with a numeric prefix in front of it.
            Assert.Equal("409订单PO0003已申请退款", log["errInfo"]);
            // The core record keeps RefundSource 0, so nothing is marked.
            Assert.Equal(0, Row(2274100, 1)["RefundSource"]);
        }

        [Fact]
        public void ARefundInProcessIsQueuedAndTheQueryOfOldRequestsFinishesIt()
        {
            var platform = Host.LoadData("accountcheck.json");
            // DelayedRefund makes the platform answer that the refund is still in process.
            Host.Kft.Orders.Single(o => o.OrderNo == "PO0001").DelayedRefund = true;
            var result = (Hashtable)platform.Call(Refund, "RefundByOrderNo", new[] { "\"PO0001\"", "\"core\"" });
            // An in-process refund reports status 0 but logs IsNeedQuery true, which is what
            // RefundQueryAll looks for.
            Assert.Equal(0, result["status"]);
            Assert.Equal(true, Log().Single(r => (string)r["OrderNoOriginal"] == "PO0001")["IsNeedQuery"]);

            // Only requests older than three days are queried again: the data's one of 2024-05-31, for a ticket.
            var all = (Hashtable)platform.Call(Refund, "RefundQueryAll", new string[0]);
            // RefundQueryAll answers with counts of successful and failed queries.
            Assert.Equal(1, all["success"]);
            Assert.Equal(0, all["fail"]);
            var old = Row(2274817, 1);
            Assert.Equal(true, old["IsSuccess"]);
            Assert.Equal(false, old["IsNeedQuery"]);
            // RequestDate is left as loaded; only the outcome fields change.
            Assert.Equal(new DateTime(2024, 5, 31, 10, 0, 0), old["RequestDate"]);
            var ticket = Row(2272928, 1);
            // Finishing the old request marks its ticket record with RefundSource 2 and the
            // platform's refund number.
            Assert.Equal(2, ticket["RefundSource"]);
            Assert.Equal("CH0004", ticket["RefundNo"]);
            // The platform's order ends with RefundStatus 8 after the query.
            Assert.Equal(8, Host.Kft.Orders.Single(o => o.OrderNo == "PO0001").RefundStatus);
        }

        [Fact]
        public void AnUnknownOrderGetsTheReasonBack()
        {
            var platform = Host.LoadData("accountcheck.json");
            var result = (Hashtable)platform.Call(Refund, "RefundByTransNo", new[] { "\"CH9999\"", "\"ticket\"" });
            // An unknown transaction number fails, and the platform's reason is returned in msg.
            Assert.Equal(0, result["status"]);
            Assert.Equal("状态:退款失败,描述:订单CH9999不存在", result["msg"]);
        }
    }
}
