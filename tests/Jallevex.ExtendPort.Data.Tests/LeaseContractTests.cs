/*
 * Calls each TransLeaseContract method with a bill ID and a quoted user name on lease.json data,
 * then reads what the OA side recorded: uploaded files in Host.Oa.Files, started flows in
 * Host.Oa.Flows and every request in Host.Oa.Calls. The flow's data field holds the approval form
 * as XML, which Form parses and Value and Parties query by column name. The cases are the four
 * bill kinds, a skipped approved bill, an unknown OA user that stops before any upload, and a
 * second send of one contract that OA refuses.
 */
using System.Collections;
using System.Linq;
using System.Text;
using System.Xml;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Jallevex.ExtendPort.Data.Tests
{
    /// <summary>
    /// Lease bills sent to the OA system for approval (stubs/Host/data/lease.json): a new contract
    /// (705), a change (2270507), a renewal (2270504) and a termination (2270500) each start a flow of
    /// its template, with the approval form as XML and the attachments (entries 593, contents 597)
    /// uploaded first.
    /// </summary>
    [Collection("host")]
    public class LeaseContractTests
    {
        const string Lease = "Jallevex.ExtendPort.Data.Lease.TransLeaseContract";

        /// <summary>
        /// Reloads lease.json on every call and passes the user as a JSON string literal; the cast
        /// throws if the method returns anything but a Hashtable.
        /// </summary>
        static Hashtable Send(string method, int bill, string user = "zhangsan")
        {
            return (Hashtable)Host.LoadData("lease.json").Call(Lease, method, new[] { bill.ToString(), "\"" + user + "\"" });
        }

        static XmlDocument Form(JObject flow)
        {
            var doc = new XmlDocument();
            doc.LoadXml((string)flow["data"]);
            return doc;
        }

        static string Value(XmlDocument form, string column)
        {
            // The XPath starts at the root formExport element; a missing column makes
            // SelectSingleNode return null and InnerText throw, not an assertion fail.
            return form.SelectSingleNode("formExport/values/column[@name='" + column + "']/value").InnerText;
        }

        static string[] Parties(XmlDocument form)
        {
            // Only the first subForm is read, and each row becomes role and unit name joined by a
            // colon.
            return form.SelectNodes("(//subForm)[1]/values/row").Cast<XmlNode>()
                .Select(r => r.SelectSingleNode("column[@name='合同各方']/value").InnerText + ":" + r.SelectSingleNode("column[@name='单位名称']/value").InnerText).ToArray();
        }

        [Fact]
        public void ANewContractStartsTheNewTemplatesFlowWithItsAttachmentsUploaded()
        {
            Hashtable result = Send("TransLeaseContractNew", 1);

            Assert.Equal("1", result["status"]);
            // Files are expected in upload order, the contract PDF before the payment schedule,
            // and got IDs 7001 and 7002.
            Assert.Equal(new[] { "租赁合同.pdf", "付款计划.docx" }, Host.Oa.Files.Values.Select(f => f.FileName));
            Assert.Equal("%PDF-1.4 lease contract HT2024001", Encoding.UTF8.GetString(Host.Oa.Files[7001].Content));
            Assert.Equal("application/vnd.openxmlformats-officedocument.wordprocessingml.document", Host.Oa.Files[7002].ContentType);
            // formContentAtt must list the uploaded file IDs as numbers, while the form's
            // attachment column repeats them comma-joined.
            JObject flow = Host.Oa.Flows[9001];
            Assert.Equal("HT_NEW", (string)flow["templateCode"]);
            Assert.Equal("租赁合同新签审批", (string)flow["subject"]);
            Assert.Equal(new long[] { 7001, 7002 }, flow["formContentAtt"].Select(t => (long)t));
            var form = Form(flow);
            // The applicant column holds -8801 from the data, not the user name passed in.
            Assert.Equal("-8801", Value(form, "申请人"));
            Assert.Equal("HT2024001", Value(form, "外部合同编号"));
            // The business type is 1 for a new contract, 2 for a change, 3 for a renewal and 4 for
            // a termination, as the four tests check.
            Assert.Equal("1", Value(form, "合同审批单业务类型"));
            Assert.Equal("物业事业部", Value(form, "申请部门"));
            Assert.Equal("7001,7002", Value(form, "附件"));
            Assert.Equal("收入", Value(form, "资金流向"));
            Assert.Equal(new[] { "甲方:甲物业公司", "乙方:张三" }, Parties(form));
        }

        [Fact]
        public void AChangeGoesWithItsDateAndTheContractsAttachments()
        {
            Assert.Equal("1", Send("TransLeaseContractChange", 1)["status"]);

            JObject flow = Host.Oa.Flows.Values.Single();
            Assert.Equal("HT_CHANGE", (string)flow["templateCode"]);
            var form = Form(flow);
            Assert.Equal("BG001", Value(form, "外部合同编号"));
            Assert.Equal("2024-05-10", Value(form, "申请日期"));
            Assert.Equal("2", Value(form, "合同审批单业务类型"));
            Assert.Equal("租金调整", Value(form, "合同内容概要"));
            // The party numbers count only the parties written.
            Assert.Equal(new[] { "甲方:甲物业公司", "乙方:张三", "丁方:丁担保公司" }, Parties(form));
            // Only the contract's two files are uploaded; the change bill adds none of its own.
            Assert.Equal(2, Host.Oa.Files.Count);
        }

        [Fact]
        public void ARenewalGoesAsItsRenewedContractNumberWithBothBillsAttachments()
        {
            Assert.Equal("1", Send("TransLeaseContractHold", 1)["status"]);

            var form = Form(Host.Oa.Flows.Values.Single());
            // The contract number is the renewed one with a -XQ suffix, and the attachments are
            // the contract's two plus the renewal's 7003.
            Assert.Equal("HT2024001-XQ", Value(form, "外部合同编号"));
            Assert.Equal("3", Value(form, "合同审批单业务类型"));
            Assert.Equal("7001,7002,7003", Value(form, "附件"));
            Assert.Equal("续签协议.pdf", Host.Oa.Files[7003].FileName);
        }

        [Fact]
        public void ATerminationTakesItsContentFromTheContractAndOneWithoutContractIsSkipped()
        {
            Assert.Equal("1", Send("TransLeaseContractStop", 1)["status"]);
            var form = Form(Host.Oa.Flows.Values.Single());
            Assert.Equal("HT_STOP", (string)Host.Oa.Flows.Values.Single()["templateCode"]);
            Assert.Equal("ZZ001", Value(form, "外部合同编号"));
            // The summary column comes from the contract, not the termination bill.
            Assert.Equal("A-101商铺租赁", Value(form, "合同内容概要"));
            Assert.Equal("4", Value(form, "合同审批单业务类型"));

            // Bill 2 has no contract, so the result is an empty Hashtable and OA receives no
            // request.
            Assert.Empty(Send("TransLeaseContractStop", 2));
            Assert.Empty(Host.Oa.Calls);
        }

        [Fact]
        public void AnApprovedBillIsSkippedAndAnUnknownOaUserStopsBeforeTheUpload()
        {
            // Bill 2 is already approved, so it is skipped with an empty result before any OA
            // request.
            Assert.Empty(Send("TransLeaseContractNew", 2));
            Assert.Empty(Host.Oa.Calls);

            // An unknown OA user yields status 0 and this message before anything is uploaded or
            // started.
            Hashtable result = Send("TransLeaseContractNew", 1, "wangwu");
            Assert.Equal("0", result["status"]);
            Assert.Equal("获取OA系统用户失败", result["msg"]);
            Assert.Empty(Host.Oa.Files);
            Assert.Empty(Host.Oa.Flows);
        }

        [Fact]
        public void TheOasRefusalIsReturnedWithTheContract()
        {
            // Both calls share one loaded platform, unlike Send, so the first flow still exists
            // when the second is made.
            var platform = Host.LoadData("lease.json");
            platform.Call(Lease, "TransLeaseContractNew", new[] { "1", "\"zhangsan\"" });
            var again = (Hashtable)platform.Call(Lease, "TransLeaseContractNew", new[] { "1", "\"zhangsan\"" });

            Assert.Equal("0", again["status"]);
            Assert.Equal("合同推送失败，合同HT2024001已在审批中", again["msg"]);
            // OA refused the duplicate, so only the first flow exists and the message names the
            // contract number.
            Assert.Single(Host.Oa.Flows);
        }
    }
}
