/*
 * Tests the WeChat notices that SendMsg saves and pushes from the wechat.json data. That data
 * already holds notice 1, so a new notice takes ID 2. Pushes are picked out of the recorded
 * statements by their text prefix. Their parameters carry the company number, link ID and message
 * ID, and their text carries the message. A notice found saved earlier the same day for the
 * customer stops SaveSendMsg before it saves or pushes anything.
 */
using System.Collections.Generic;
using System.Linq;
using Jallevex.Host;
using Xunit;

namespace Jallevex.ExtendPort.Data.Tests
{
    /// <summary>
    /// WeChat notices on bills (stubs/Host/data/wechat.json): SendMsg saves a notice row (entity
    /// 2275694) and pushes it through the property-management module's NoteCheckData, whose answer
    /// marks the row sent (0) or failed (-1); RetryPushMsg pushes a saved notice again.
    /// </summary>
    [Collection("host")]
    public class WeChatSendMsgTests
    {
        const string SendMsg = "Jallevex.ExtendPort.Data.WeChatSendMsg.SendMsg";

        static List<Dictionary<string, object>> Notices() { return HostData.Entities[2275694].Rows; }

        /// <summary>
        /// Filtered by text prefix, so other SQL recorded in the same run doesn't count.
        /// </summary>
        static List<Statement> Pushes() { return HostData.Statements.Where(s => s.Text.StartsWith("NoteCheckData.PusWeChatMsg")).ToList(); }

        [Fact]
        public void AMonthlyFeeNoticeIsSavedAndPushedWithTheCustomersTotalForTheDay()
        {
            var platform = Host.LoadData("wechat.json");
            // Arguments: entity 601, bill 11 and notice kind 2.
            platform.Call(SendMsg, "SaveSendMsg", new[] { "601", "11", "2" });

            var notice = Notices().Single(r => (int)r["ID"] == 2);
            Assert.Equal(0, notice["Status"]);
            Assert.Equal(601, notice["EntityID"]);
            Assert.Equal(5, notice["CustomerID"]);
            Statement push = Pushes().Single();
            Assert.Equal("CO-01", push.Parameters["CompanyNumber"]);
            Assert.Equal(7, push.Parameters["LinksID"]);
            Assert.Equal(2, push.Parameters["MsgID"]);
            // The fee is the customer's total for the day with the 元 unit.
            Assert.Contains("\"fee\":\"1234.50元\"", push.Text);
            Assert.Contains("clientcode=WX-C005", push.Text);
            // The duplicate check compares PreparerDate with a date and needs a day difference of
            // 0.
            Assert.Contains("DATEDIFF(day,'", HostData.Statements[1].Text);
            Assert.Contains("',PreparerDate)=0", HostData.Statements[1].Text);
        }

        [Fact]
        public void ASavedNoticeIsPushedAgainOnRetry()
        {
            var platform = Host.LoadData("wechat.json");
            platform.Call(SendMsg, "RetryPushMsg", new[] { "1" });

            Assert.Equal(0, Notices()[0]["Status"]);
            Statement push = Pushes().Single();
            Assert.Equal(1, push.Parameters["MsgID"]);
            // The retry reuses the saved notice's link 8 and its own message text.
            Assert.Equal(8, push.Parameters["LinksID"]);
            Assert.Contains("物业报修受理提醒", push.Text);
        }

        [Fact]
        public void ANoticeOfTheSameKindAlreadySavedTodayIsNotSentAgain()
        {
            var platform = Host.LoadData("wechat.json");
            // An answer row for customer 5 makes an earlier notice of the same day exist.
            HostData.Queries.Insert(0, new QueryAnswer { Match = "from JzCommunityPushMsg where CustomerID=5", Rows = { new Dictionary<string, object> { { "ID", 1 } } } });
            platform.Call(SendMsg, "SaveSendMsg", new[] { "601", "11", "3" });

            Assert.Single(Notices());
            Assert.Empty(Pushes());
        }

        [Fact]
        public void ANoticeTheCompanyCannotTakeStaysFailedUntilARetryGoesThrough()
        {
            var platform = Host.LoadData("wechat.json");
            platform.Call(SendMsg, "SaveSendMsg", new[] { "705", "1", "1" });
            var notice = Notices().Single(r => (int)r["ID"] == 2);
            // A push to company CO-02 fails, and the notice is marked -1.
            Assert.Equal(-1, notice["Status"]);
            Assert.Contains("\"EndDate\":\"2024-06-30\"", Pushes()[0].Text);
            Assert.Equal("CO-02", Pushes()[0].Parameters["CompanyNumber"]);

            // Mapping profile 456/3 to CO-01 lets the retry go through, and the notice's Status
            // turns to 0.
            HostData.Profiles["456/3"] = "CO-01";
            platform.Call(SendMsg, "RetryPushMsg", new[] { "2" });
            Assert.Equal(0, notice["Status"]);
        }

        [Fact]
        public void ANoticeForAMissingBillSavesNothing()
        {
            var platform = Host.LoadData("wechat.json");
            platform.Call(SendMsg, "SaveSendMsg", new[] { "601", "99", "2" });
            // Bill 99 exists in neither entity, so neither call saves or pushes a notice.
            platform.Call(SendMsg, "SaveSendMsg", new[] { "506", "99", "0" });

            Assert.Single(Notices());
            Assert.Empty(Pushes());
        }
    }
}
