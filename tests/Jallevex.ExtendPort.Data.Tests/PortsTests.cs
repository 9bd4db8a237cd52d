/*
 * Covers client-facing ports on ports.json data: the call centre's unanswered calls read from a
 * SQL Server view, the settings for the call centre, call-recording FTP and guide map, TYC meter
 * readings, and the payroll item service. Load points the host's SQL Server at port 14330 before
 * loading the data, since the call-centre port connects there. Each test checks both the returned
 * object and what the host recorded, such as the statements run or the entries the salary service
 * holds.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Jallevex.ExtendPort.Data.SalaryPort;
using Jallevex.Host;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Jallevex.ExtendPort.Data.Tests
{
    /// <summary>
    /// The client's ports: the call centre's unanswered calls, the call-recording FTP and guide-map
    /// settings, TYC meter readings and the salary service (stubs/Host/data/ports.json).
    /// </summary>
    [Collection("host")]
    public class PortsTests
    {
        /// <summary>The call centre's database is the SQL Server stand-in on the port ITelConfig.xml names (IP 127.0.0.1,14330).</summary>
        static JallevexHost.Platform Load()
        {
            Host.SqlServerAt(14330);
            return Host.LoadData("ports.json");
        }

        [Fact]
        public void TheUnansweredCallsAreReadFromTheCallCentresView()
        {
            var platform = Load();
            // The result is a DictionaryEntry whose key reports success and whose value holds the
            // rows as a DataTable.
            var entry = (DictionaryEntry)platform.Call("Jallevex.ExtendPort.Data.ExtendTelViewPort", "GetNoAccptTels", new string[0]);

            Assert.Equal(true, entry.Key);
            var calls = (DataTable)entry.Value;
            Assert.Equal(new[] { "13800138000", "02088886666" }, calls.Rows.Cast<DataRow>().Select(r => (string)r["callingnumber"]));
            // Exactly one statement runs, naming the view from the settings.
            Assert.Equal("Select callstarttime,callendtime,callingnumber from JHWY_UNCALLDETALL", HostData.Statements.Single().Text);
        }

        [Fact]
        public void TheClientGetsTheCallCentreRecordingAndGuideMapSettings()
        {
            var platform = Load();
            var tel = (Hashtable)platform.Call("Jallevex.ExtendPort.Data.ExtendTelViewPort", "GetNoAccptTelsConfig", new string[0]);
            // Success comes back as an int, Type, IP and ViewName as strings.
            Assert.Equal(new object[] { 1, "0", "127.0.0.1,14330", "JHWY_UNCALLDETALL" }, new[] { tel["Success"], tel["Type"], tel["IP"], tel["ViewName"] });

            var ftp = (Hashtable)platform.Call("Jallevex.ExtendPort.Data.CallRecordFtpPort", "GetCallRecordConfig", new string[0]);
            Assert.Equal(new object[] { 1, "127.0.0.1", "2121", "/records" }, new[] { ftp["Success"], ftp["FtpServerIP"], ftp["Port"], ftp["Dir"] });

            var map = (Dictionary<string, string>)platform.Call("Jallevex.ExtendPort.Data.GuideMapPortConfig", "GetPortConfig", new string[0]);
            Assert.Equal("gcj02", map["CoordType"]);
            // No Message entry comes back alongside the settings.
            Assert.DoesNotContain("Message", map.Keys);
        }

        [Fact]
        public void ATycReadingIsAskedByTheBareMeterNumber()
        {
            var platform = Load();
            string reply = (string)platform.Call("Jallevex.ExtendPort.Data.TYCPower.TYCPowerPort", "GetMeterValue", new[] { "\"J-1001\"", "\"2024-05-20 00:00:00\"" });
            // 1000 at fitting on 1 January, 12.5 a day for 140 days.
            Assert.Equal(2750m, (decimal)JObject.Parse(reply)["data"]["Value"]);

            JObject unknown = JObject.Parse((string)platform.Call("Jallevex.ExtendPort.Data.TYCPower.TYCPowerPort", "GetMeterValue", new[] { "\"G-9\"", "\"2024-05-20\"" }));
            // For G-9 the message names 9, so the part after the dash is what is looked up.
            Assert.Equal("表号[9]不存在", (string)unknown["msg"]);
        }

        [Fact]
        public void PayrollItemsGoToTheSalaryServiceWithoutTheirBookkeeping()
        {
            var platform = Load();
            var item = new SalaryDataItem { emplid = "E0001", empl_rcd = "0", cal_id = "2024M05", pin_num = "30001", instance = "1", gp_amt = "350.00", operation = "A", EmployeeID = 9, Employee = "赵敏", DataID = 4 };
            // The same item is sent twice, and the request nests the serialized SalaryData as a
            // string under json_string.
            string json = JsonConvert.SerializeObject(new SalaryData { data = new[] { item, item } });
            string request = JsonConvert.SerializeObject(new { json_string = json });

            var reply = (Data.zsSalaryPort.responseData)platform.Call("Jallevex.ExtendPort.Data.zsSalaryPort.C_JK_WY_GP1", "wyGP1", new[] { request });
            var response = JsonConvert.DeserializeObject<SalaryResponse>(reply.json_string);

            // One refused item makes the whole response E; the duplicate is refused by its key
            // emplid/empl_rcd/cal_id/pin_num/instance.
            Assert.Equal("E", response.status);
            Assert.Equal(new[] { "S", "E" }, response.data.Select(d => d.item_status));
            Assert.Equal("[E0001/0/2024M05/30001/1]已存在", response.data[1].msg);
            JObject held = Host.Salary.Entries.Values.Single();
            // EmployeeID and Employee are not passed on to the salary service.
            Assert.Null(held["EmployeeID"]);
            Assert.Null(held["Employee"]);
        }
    }
}
