/*
 * Runs the BriteLin note code inside the host and checks what it wrote. Each test loads
 * britelin.json and turns on the action set. It then either runs the note timer or calls SendMsg,
 * GetSendNum or SendMsgFromLog on the note data class. Results are read from the log rows, the
 * recorded SQL statements and the SMS send statements. Log and Sms read static HostData filled by
 * Load, so every test loads first. The class joins the "host" collection, whose tests xUnit runs
 * one at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jallevex.Host;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Jallevex.ExtendPort.Data.Tests
{
    /// <summary>BriteLin balance reminders by SMS: the note schemes, their log and the timer (stubs/Host/data/britelin.json).</summary>
    [Collection("host")]
    public class BriteLinNoteTests
    {
        /// <summary>
        /// Full type name of the note data class, passed to platform.Call as the target of every
        /// method call below.
        /// </summary>
        const string Note = "Jallevex.ExtendPort.Data.QuariTro.BriteLinNoteData";

        /// <summary>
        /// Rows of the reminder log. The assertions read IsSend, IsCancel, MsgTime and the scheme,
        /// room and customer of each row. Rows are live dictionaries, so a test can change one
        /// before a run.
        /// </summary>
        static List<Dictionary<string, object>> Log { get { return HostData.Entities[2274828].Rows; } }
        /// <summary>
        /// Text of every recorded statement that starts with the SendSms call, in recording order.
        /// One text is one message, so Single() asserts that exactly one was sent.
        /// </summary>
        static List<string> Sms { get { return HostData.Statements.Select(s => s.Text).Where(t => t.StartsWith("SMSSentor.SendSms")).ToList(); } }

        /// <summary>
        /// The returned platform is the one used for direct method calls; the timer tests build a
        /// new Platform after loading instead.
        /// </summary>
        static JallevexHost.Platform Load()
        {
            var platform = Host.LoadData("britelin.json");
            Host.UseActset();
            return platform;
        }

        [Fact]
        public void TheTimerCancelsExpiredRemindersAndSendsTheSchemesNewOnes()
        {
            Load();
            // The timer gets scheme 1 in its id list. It cancels queued reminders older than the
            // scheme's days, then sends to the customers in range.
            new JallevexHost.Platform().Timer("Jallevex.ExtendPort.Data.QuariTro.BriteLinNoteTimer", new List<int> { 1 });

            // The queued reminder of 1 May is older than the scheme's 3 days.
            Assert.Equal(true, Log[0]["IsCancel"]);
            // A cancelled reminder is not also marked sent.
            Assert.Equal(false, Log[0]["IsSend"]);
            var sent = Log[1];
            // Boxed values are compared with Equals, so the types must match as well: the reading
            // must be the decimal 8.0m, not the int 8.
            Assert.Equal(new object[] { 1, 2, 12, true, 8.0m }, new[] { sent["PowerNoteID"], sent["HouseID"], sent["CustomerID"], sent["IsSend"], sent["ReadValue"] });
            Assert.Equal("SMSSentor.SendSms 13800138002 1: 乙商户您好，金桐园区A-102截至2024年5月20日8时30分剩余电量8.00度，账户余额5.2元，请及时充值。", Sms.Single());
        }

        [Fact]
        public void AQueuedReminderWithinTheSchemesDaysIsSentAgain()
        {
            Load();
            // Moving the queued reminder to yesterday puts it inside the scheme's 3 days, so the
            // timer sends it again instead of cancelling it.
            Log[0]["MsgTime"] = DateTime.Now.AddDays(-1);
            // With the answer to the reading-detail query removed, the message below carries
            // neither the reading time nor the balance.
            HostData.Queries.RemoveAll(q => q.Match.Contains("jzPowerHouseWaterElec where"));
            new JallevexHost.Platform().Timer("Jallevex.ExtendPort.Data.QuariTro.BriteLinNoteTimer", new List<int> { 1 });

            Assert.Equal(new object[] { false, true }, new[] { Log[0]["IsCancel"], Log[0]["IsSend"] });
            Assert.Equal("SMSSentor.SendSms 13800138002 1: 乙商户您好，金桐园区A-102剩余电量8.00度，请及时充值。", Sms.Single());
        }

        [Fact]
        public void OutsideTheSendingHoursRemindersAreOnlyQueuedUnlessForced()
        {
            var platform = Load();
            var scheme = HostData.Entities[2274826].Rows[0];
            // A window that opens two hours from now leaves the current time outside the sending
            // hours.
            scheme["BegTime"] = DateTime.Now.AddHours(2);
            scheme["EndTime"] = DateTime.Now.AddHours(3);

            // The second argument "false" does not force sending: the reminder is only logged
            // unsent, and the result reports it as generated.
            string result = (string)platform.Call(Note, "SendMsg", new[] { "1", "false" });
            Assert.Contains("[13800138002]提示信息已生成", result);
            Assert.Equal(false, Log.Last()["IsSend"]);
            Assert.Empty(Sms);

            // "true" forces the same call to send despite the window, so the newest log row is
            // marked sent.
            platform.Call(Note, "SendMsg", new[] { "1", "true" });
            Assert.Equal(true, Log.Last()["IsSend"]);
            Assert.Single(Sms);
        }

        [Fact]
        public void TheSchemeGivesTheReadingRangeTheRoomsAndTheResendDays()
        {
            var platform = Load();
            var scheme = HostData.Entities[2274826].Rows[0];
            scheme["MinValue"] = 5m;
            scheme["MaxValue"] = 20m;
            // Ties scheme 1 to room 2 only. The reading range and this room list then both appear
            // in the counting SQL.
            HostData.Entities[2279953].Rows.Add(new Dictionary<string, object> { { "ID", 1 }, { "PowerNoteID", 1 }, { "HouseID", 2 } });

            // No customer in the data fits these limits, so the count is 0. The checks below read
            // the SQL, which is the last statement recorded.
            Assert.Equal(0, platform.Call(Note, "GetSendNum", new[] { "1" }));
            string sql = HostData.Statements.Last().Text;
            Assert.Contains("where 1=1  and ElecValue>= 5 and ElecValue <=20 and HouseID In (2)", sql);
            // The resend rule: a customer is counted only when its last SendTime is at least 3
            // days old.
            Assert.Contains("d.SendTime<=DateAdd(day,-3,getdate())", sql);

            scheme["Forbidden"] = true;
            // A forbidden scheme is refused even when sending is forced.
            Assert.Equal("方案无效", platform.Call(Note, "SendMsg", new[] { "1", "true" }));
        }

        [Fact]
        public void GetSendNumCountsTheCustomersToRemind()
        {
            var platform = Load();
            Assert.Equal(1, platform.Call(Note, "GetSendNum", new[] { "1" }));
            // An unknown scheme id gives a count of 0 rather than an error.
            Assert.Equal(0, platform.Call(Note, "GetSendNum", new[] { "9" }));
        }

        [Fact]
        public void SendMsgFromLogSendsOnlyQueuedRemindersAndKeepsTheSentOnes()
        {
            var platform = Load();
            // Copies of row 1 keep every field. Copy 2 has a landline number and copy 3 is
            // cancelled, so neither may be sent.
            Log.Add(new Dictionary<string, object>(Log[0], StringComparer.OrdinalIgnoreCase) { ["ID"] = 2, ["Mobile"] = "020-1234" });
            Log.Add(new Dictionary<string, object>(Log[0], StringComparer.OrdinalIgnoreCase) { ["ID"] = 3, ["IsCancel"] = true });

            // The ids are passed as a JSON array string. The result is a Hashtable holding status
            // and msg.
            var result = (Hashtable)platform.Call(Note, "SendMsgFromLog", new[] { "[1,2,3]" });

            Assert.Equal(1, result["status"]);
            Assert.Single(Sms);
            // The landline number is skipped and stays queued; the cancelled one is not sent.
            Assert.Equal(new object[] { true, false, false }, Log.Select(r => r["IsSend"]).ToArray());
        }

        [Fact]
        public void ASenderFailureStopsTheRestButTheSentAreLogged()
        {
            var platform = Load();
            Log.Add(new Dictionary<string, object>(Log[0], StringComparer.OrdinalIgnoreCase) { ["ID"] = 2, ["Mobile"] = "13900139000" });
            // Inserted at the front so this error answer matches the second number's send
            // statement before any other answer.
            HostData.Queries.Insert(0, new QueryAnswer { Match = "SMSSentor.SendSms 13900139000", Error = "gateway busy" });

            var result = (Hashtable)platform.Call(Note, "SendMsgFromLog", new[] { "[1,2]" });

            // A failed send gives status 0 and a message naming the number. Row 1, sent before the
            // failure, stays marked sent.
            Assert.Equal(0, result["status"]);
            Assert.Contains("号码[13900139000]发送失败", (string)result["msg"]);
            Assert.Equal(new object[] { true, false }, Log.Select(r => r["IsSend"]).ToArray());
        }
    }
}
