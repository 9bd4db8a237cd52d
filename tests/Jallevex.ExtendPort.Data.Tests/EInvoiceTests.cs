using System.Collections.Generic;
using System.Linq;
using Jallevex.Host;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Jallevex.ExtendPort.Data.Tests
{
    /// <summary>JnlDataTimer: queued invoice requests of receipts issued as blue e-invoices (stubs/Host/data/einvoice.json).</summary>
    [Collection("host")]
    public class EInvoiceTests
    {
        const string Timer = "Jallevex.ExtendPort.Data.JnlDataTimer";

        static Dictionary<string, object> Request(int id) { return HostData.Entities[2274080].Rows.Single(r => (int)r["ID"] == id); }

        static void Run()
        {
            Host.LoadData("einvoice.json");
            Host.UseActset();
        }

        [Fact]
        public void QueuedReceiptsAreInvoicedAndTheirRequestsClosed()
        {
            Run();
            new JallevexHost.Platform().Timer(Timer, new List<int> { 1 });

            JObject cash = Host.Zt.Invoices[0];
            Assert.Equal("XJ2405001_1", (string)cash["FPQQLSH"]);
            // Lines are merged by toll item and named by its invoice name: 2 x 300 of management, 56.5 of water.
            Assert.Equal(new[] { "物业管理服务|2|600", "自来水|1|56.5" }, cash["InvoiceItems"].Select(i => i["XMMC"] + "|" + i["XMSL"] + "|" + (decimal)i["XMJSHJ"]));
            Assert.Equal(656.5m, (decimal)cash["JSHJ"]);
            Assert.Equal("A-101 A-102 5月费用 2024-04-21-2024-05-31", (string)cash["BZ"]);
            Assert.Equal(new[] { "甲公司", "广州市天河路1号 020-88886666", "工商银行广州分行 3602000011112222", "GZ01", "issued" },
                new[] { "GMF_MC", "GMF_DZDH", "GMF_YHZH", "ORGCODE", "State" }.Select(k => (string)cash[k]));
            // This request's MD5 holds a byte below 0x10 written as one hex digit by the share centre's MD5Encode, which the platform refuses.
            JObject notice = Host.Zt.Notices[0];
            Assert.Equal(new[] { "13800138003", "fin@jia.example", "XJ2405001电子发票", "现金收款单流水号XJ2405001_1电子发票" }, new[] { "tel", "email", "title", "content" }.Select(k => (string)notice[k]));
            Assert.Equal(true, Request(1)["isCalled"]);
            Assert.StartsWith("OK_", (string)Request(1)["Description"]);

            // The advance receipt: its item is no toll item, so its own name stands; serial number suffix 3.
            JObject advance = Host.Zt.Invoices[1];
            Assert.Equal("YS2405009_3", (string)advance["FPQQLSH"]);
            Assert.Equal("预收物业费", (string)advance["InvoiceItems"][0]["XMMC"]);
            Assert.Equal("预收单流水号YS2405009_3电子发票", (string)Host.Zt.Notices[1]["content"]);

            // Receipt 2 has nothing to invoice: its request is closed with the reason; request 4 was done before.
            Assert.Equal(true, Request(3)["isCalled"]);
            Assert.StartsWith("数据被删除或发票号已存在(2-", (string)Request(3)["Description"]);
            Assert.Equal("OK_2024-05-19:10:00:00", Request(4)["Description"]);
            Assert.Equal(2, Host.Zt.Invoices.Count);
        }

        [Fact]
        public void ARefusedInvoiceLeavesItsRequestOpenWithTheReason()
        {
            Run();
            Host.Zt.Invoices.Add(new JObject { ["FPQQLSH"] = "XJ2405001_1" });
            new JallevexHost.Platform().Timer(Timer, new List<int> { 1 });

            Assert.Equal(false, Request(1)["isCalled"]);
            Assert.StartsWith("中天发票生成失败现金收款单流水号XJ2405001_1电子发票:[9004]流水号[XJ2405001_1]已开票-", (string)Request(1)["Description"]);
            Assert.Equal(true, Request(2)["isCalled"]);
        }

        [Fact]
        public void AReceiptWithoutOrganisationCodeWaitsForTheNextRun()
        {
            Run();
            HostData.Queries.Single(q => q.Match.Contains("PreJnlID")).Rows[0]["OrgCode"] = null;
            new JallevexHost.Platform().Timer(Timer, new List<int> { 1 });

            Assert.Equal(false, Request(2)["isCalled"]);
            Assert.Equal("", Request(2)["Description"]);
            Assert.DoesNotContain(Host.Zt.Invoices, i => ((string)i["FPQQLSH"]).StartsWith("YS"));
        }
    }
}
