/*
 * Drives the invoice-PDF transfer through the host, first by a direct call to TransPDFService for
 * invoices 1 and 2, then by the NORMEDORDataTimer working the queued rows of entity 2275324. Each
 * test loads images.json first, so the entities and the image system's attachments start from that
 * data. The timer tests also call UseActset and answer the jzUserRole query with user 1 before the
 * timer runs. Outcomes are read back from the links in entity 2275314, from Host.Image.Attachments
 * and from the queue rows' IsTrans and RequestResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Jallevex.Host;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Jallevex.ExtendPort.Data.Tests
{
    /// <summary>Invoice PDFs archived with the image system, directly and from the retry queue (stubs/Host/data/images.json).</summary>
    [Collection("host")]
    public class InvoicePdfTests
    {
        /// <summary>
        /// Finds a queue row by its ID; Single throws when the ID is missing or repeated, so data
        /// that does not match images.json fails the test at once.
        /// </summary>
        static Dictionary<string, object> Queued(int id) { return HostData.Entities[2275324].Rows.Single(r => (int)r["ID"] == id); }

        [Fact]
        public void InvoicePdfsAreArchivedAndAFailedOneQueued()
        {
            var platform = Host.LoadData("images.json");
            // The invoice list goes in as a JSON string literal, hence the escaped quotes; the
            // empty return only says the call raised no error, and the outcome is checked after
            // the wait.
            Assert.Equal("", platform.Call("Jallevex.ExtendPort.Data.ShareCenter.NORMEDORHelperauto", "TransPDFService", new[] { "\"1,2\"" }));

            // The transfer runs on threads of its own, as the platform lets it.
            for (int i = 0; i < 100 && HostData.Changes.Count < 2; i++) Thread.Sleep(100);
            // The row with ID 1 is left out, and Single allows only one other row, so exactly one
            // new link was written.
            var link = HostData.Entities[2275314].Rows.Single(r => (int)r["ID"] > 1);
            Assert.Equal("1", link["VATInvoiceID"]);
            Assert.Equal("JLX-044031900111-00000001.pdf", Host.Image.Attachments[(string)link["YXAttachID"]]);
            // Invoice 2 failed, so it was queued with its download URL and request body; the
            // barcode inside RequestCotent matches the archived file name without .pdf.
            var queued = HostData.Entities[2275324].Rows.Single(r => (string)r["VATInvoiceID"] == "2");
            Assert.EndsWith("/einvoice/missing", (string)queued["DownLoadUrl"]);
            Assert.Equal("JLX-044031900111-00000002", (string)JObject.Parse((string)queued["RequestCotent"])["barcode"]);
        }

        [Fact]
        public void TheTimerWorksTheQueueAndKeepsWhatTheImageSystemRefuses()
        {
            Host.LoadData("images.json");
            Host.UseActset();
            HostData.Queries.Add(new QueryAnswer { Match = "from jzUserRole", Rows = { new Dictionary<string, object> { { "SysUserID", 1 } } } });
            // Without A100 the image system refuses queue row 3, which the last two assertions
            // check.
            Host.Image.Attachments.Remove("A100");

            new JallevexHost.Platform().Timer("Jallevex.ExtendPort.Data.ShareCenter.NORMEDORDataTimer", new List<int> { 1 });

            Assert.Equal(true, Queued(1)["IsTrans"]);
            Assert.Equal(true, Queued(2)["IsTrans"]);
            // Only the files from rows 1 and 2 remain, in this order, because A100 was removed
            // before the timer ran.
            Assert.Equal(new[] { "JLX-044031900111-00000003.pdf", "JLX-044031900111-00000004.pdf" }, Host.Image.Attachments.Values.ToArray());
            Assert.Equal(false, Queued(3)["IsTrans"]);
            Assert.Equal("附件A100不存在", Queued(3)["RequestResult"]);
        }

        [Fact]
        public void AQueuedDeletionRemovesTheArchivedPdfsLink()
        {
            Host.LoadData("images.json");
            Host.UseActset();
            HostData.Queries.Add(new QueryAnswer { Match = "from jzUserRole", Rows = { new Dictionary<string, object> { { "SysUserID", 1 } } } });

            new JallevexHost.Platform().Timer("Jallevex.ExtendPort.Data.ShareCenter.NORMEDORDataTimer", new List<int> { 1 });

            // With A100 left in place, row 3 succeeds with no message and its link to A100 is
            // deleted from entity 2275314.
            Assert.Null(Queued(3)["RequestResult"]);
            Assert.Equal(true, Queued(3)["IsTrans"]);
            Assert.DoesNotContain(HostData.Entities[2275314].Rows, r => (string)r["YXAttachID"] == "A100");
        }
    }
}
