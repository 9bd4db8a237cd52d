/*
 * Calls RecPayBill.HQScanAttachmentKFT through a fresh Platform and checks the annex list held by
 * Host.Scan. Each test reloads recpaybill.json first, so AX000001 is held and earlier uploads are
 * gone. Every method answers with a success flag and a message, or the annex ID on upload.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Jallevex.ExtendPort.Data.Tests
{
    /// <summary>Attachments of work orders kept by the scan-attachment service (ScanConfig.xml), which holds AX000001 from recpaybill.json.</summary>
    [Collection("host")]
    public class RecPayBillScanTests
    {
        const string Scan = "Jallevex.ExtendPort.Data.RecPayBill.HQScanAttachmentKFT";
        /// <summary>
        /// Written with single quotes for readability; Call turns them into double quotes so the
        /// service receives valid JSON.
        /// </summary>
        const string Upload = "{ 'businessCode': 'SK0001', 'annexName': '收款回单', 'empNum': 'E001', 'uploadDate': '2024-05-20', 'fileBaseData': 'JVBERi0xLjQKJSVFT0YK++8=', 'fileExtension': 'pdf' }";

        static KeyValuePair<bool, string> Call(string method, string arg)
        {
            // Each call uses a new Platform, so the only state shared between calls is what Host
            // holds.
            return (KeyValuePair<bool, string>)new JallevexHost.Platform().Call(Scan, method, new[] { arg.Replace('\'', '"') });
        }

        [Fact]
        public void AnUploadedFileIsKeptWithTheSystemAndBusinessOfTheConfig()
        {
            Host.LoadData("recpaybill.json");
            var result = Call("UploadFile", Upload);

            // The newest annex is the one this upload created.
            var annex = Host.Scan.Annexes.Last();
            Assert.Equal(new KeyValuePair<bool, string>(true, annex.AnnexID), result);
            // systemCode, businessType and businessName come from the service's configuration, not
            // from the upload's fields.
            Assert.Equal(new[] { "PMS", "RecPayBill", "收付款工单", "收款回单" }, new[] { "systemCode", "businessType", "businessName", "annexName" }.Select(f => annex.Fields[f]).ToArray());
            Assert.Equal("JVBERi0xLjQKJSVFT0YK++8=", annex.Fields["fileBaseData"]);
        }

        [Fact]
        public void AnUploadWithAFieldMissingIsRefusedBeforeItIsSent()
        {
            Host.LoadData("recpaybill.json");
            // The count taken before the calls shows that neither refused upload reached the
            // service.
            int held = Host.Scan.Annexes.Count;
            Assert.Equal(new KeyValuePair<bool, string>(false, "上传失败,请确认参数项是否正确!"), Call("UploadFile", "{ 'businessCode': 'SK0001' }"));
            // The same upload with an empty annexName is refused with its own message.
            Assert.Equal(new KeyValuePair<bool, string>(false, "上传失败,文档名称为必填项!"), Call("UploadFile", Upload.Replace("收款回单", "")));
            Assert.Equal(held, Host.Scan.Annexes.Count);
        }

        [Fact]
        public void AHeldFileIsPreviewed()
        {
            Host.LoadData("recpaybill.json");

            // After the quote swap the argument is the JSON string "AX000001".
            var result = Call("PreviewFile", "'AX000001'");

            Assert.True(result.Key);
            Assert.Equal("收款回单", (string)JObject.Parse(result.Value)["annexName"]);
        }

        [Fact]
        public void AHeldFileIsDeletedOnceAndThenIsUnknown()
        {
            Host.LoadData("recpaybill.json");

            Assert.Equal(new KeyValuePair<bool, string>(true, "附件[AX000001]已删除"), Call("DeleteFile", "'AX000001'"));
            Assert.DoesNotContain(Host.Scan.Annexes, a => a.AnnexID == "AX000001");
            // A second delete of the same ID reports that the annex does not exist.
            Assert.Equal(new KeyValuePair<bool, string>(false, "附件[AX000001]不存在"), Call("DeleteFile", "'AX000001'"));
        }
    }
}
