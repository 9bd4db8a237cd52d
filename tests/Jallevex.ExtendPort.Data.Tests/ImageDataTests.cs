/*
 * Drives the plug-in's image-data methods through the host platform and checks what they return
 * and what the image service then holds. The constructor reloads images.json before every test and
 * stores the platform in a static field for Call and Refusal. Arguments are JSON text, so string
 * arguments carry their own quotes. Refusal unwraps the exception the platform raises and returns
 * the plug-in's message.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Jallevex.Host;
using Xunit;

namespace Jallevex.ExtendPort.Data.Tests
{
    /// <summary>Bill images in the image system (stubs/Host/data/images.json): scan, view, status, forbid, void, attachments.</summary>
    [Collection("host")]
    public class ImageDataTests
    {
        const string Image = "Jallevex.ExtendPort.Data.ShareCenter.ImageData";
        const int Bill = 2274448;

        /// <summary>
        /// Static because Call and Refusal are static; xUnit builds a new instance per test, so the
        /// constructor sets it again each time.
        /// </summary>
        static JallevexHost.Platform platform;

        static object Call(string method, params string[] args) { return platform.Call(Image, method, args); }

        static string Refusal(string method, params string[] args)
        {
            // The method is invoked by reflection, so a thrown error arrives wrapped; the inner
            // message is the plug-in's own.
            return Assert.Throws<TargetInvocationException>(() => Call(method, args)).InnerException.Message;
        }

        public ImageDataTests() { platform = Host.LoadData("images.json"); }

        [Fact]
        public void AScannedImageIsViewedAndSentBackForRescanOrMore()
        {
            Assert.Equal("0", Call("GetImageHomeUrl", "2274448", "5", "7", "\"张三\""));
            Assert.Equal("SCAN", Host.Image.Images["UORG1-2274448-FY001"].Status);

            Assert.EndsWith("/image/view/UORG1-2274448-FY001", (string)Call("ImageView", "2274448", "\"FY001\""));
            Assert.Equal(true, Call("ImageReScan", "2274448", "\"FY001\""));
            // A rescan and an appended scan move the same image from SCAN to RESCAN and then
            // SUPPLEMENT.
            Assert.Equal("RESCAN", Host.Image.Images["UORG1-2274448-FY001"].Status);
            Assert.Equal(true, Call("ImageAppendScan", "2274448", "\"FY001\""));
            Assert.Equal("SUPPLEMENT", Host.Image.Images["UORG1-2274448-FY001"].Status);
        }

        [Fact]
        public void ABillScannedBeforeKeepsItsStoredImageNumber()
        {
            // FY003 already has an image number in the data, which is used instead of a new one.
            Assert.EndsWith("/view/JALLEVEXOLD9-2274448-FY003", (string)Call("ImageView", "2274448", "\"FY003\""));
            Assert.Equal(true, Call("FobidImageUpload", "2274448", "\"FY003\""));
            Assert.True(Host.Image.Images["JALLEVEXOLD9-2274448-FY003"].Forbidden);

            // A void reaches the same image and forgets the stored number.
            Assert.Equal(true, Call("DestoryImage", "2274448", "\"FY003\""));
            Assert.DoesNotContain("JALLEVEXOLD9-2274448-FY003", Host.Image.Images.Keys);
            // The void also leaves entity 2274514 with no rows.
            Assert.Empty(HostData.Entities[2274514].Rows);
        }

        [Fact]
        public void AForbiddenImageTakesNoScan()
        {
            Assert.Equal(true, Call("FobidImageUpload", "2274448", "\"FY004\""));
            // A scan of a forbidden image throws rather than returning a flag.
            Assert.StartsWith("影像扫描失败", Refusal("GetImageHomeUrl", "2274448", "9", "7", "\"张三\""));
        }

        [Fact]
        public void TheImageOfAnAuditedBillIsNeitherVoidedNorSentBack()
        {
            Assert.Equal("影像废弃失败，单据已审核", Refusal("DestoryImage", "2274448", "\"FY002\""));
            Assert.Equal("影像退回失败，单据已审核", Refusal("ImageReScan", "2274448", "\"FY002\""));
            // FY002 is audited in the data, so both refusals come before any call to the image
            // service.
            Assert.Empty(Host.Image.Calls);
        }

        [Fact]
        public void TheBillsAttachmentsAreUnpackedForDownloadAndListedWithTheImageSystem()
        {
            // Writes the bill's attachment under ImageFiles in the output directory and lists its
            // URL with the image service.
            Call("NotifyTransFile", "2274448", "5");

            string url = Host.Image.Images["JALLEVEX2274448_FY001"].Files.Single();
            Assert.Equal("http://127.0.0.1/ImageFiles/71_invoice.pdf", url);
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ImageFiles", "71_invoice.pdf");
            Assert.Equal("%PDF-1.4 invoice 0001", File.ReadAllText(file));
        }

        [Fact]
        public void AnArchivedPdfIsDeletedOrItsDeletionQueued()
        {
            Assert.Equal("Y", Call("DetelePDFFile", "\"2274448\"", "\"5\""));
            Assert.Empty(HostData.Entities[2275314].Rows);

            // Reloads the data, then removes A100 from the service so that the delete fails.
            platform = Host.LoadData("images.json");
            Host.Image.Attachments.Remove("A100");
            Assert.StartsWith("返回信息附件A100不存在", (string)Call("DetelePDFFile", "\"2274448\"", "\"5\""));
            // The failed delete is kept as a DELETE request row for later.
            var queued = HostData.Entities[2275324].Rows.Last();
            Assert.Equal("DELETE", queued["RequestMethod"]);
            Assert.EndsWith("/image/api/attach/A100", (string)queued["RequestUrl"]);
        }
    }
}
