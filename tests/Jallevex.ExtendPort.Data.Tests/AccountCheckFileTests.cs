/*
 * Drives the bank and mobile pay statement timers against a host loaded from accountcheck.json,
 * then checks what they write into the statement file entity 2274457 and the statement line entity
 * 2274458. Each test starts from Load and changes a few seeded rows or host settings. It then runs
 * a timer or calls a port method and reads the rows back. The host collection makes xUnit run
 * these tests one at a time with the other tests in that collection, since they share the host
 * data, the FTP files and the settings file on disk.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Jallevex.Host;
using Newtonsoft.Json.Linq;
using ServiceStandIns;
using Xunit;

namespace Jallevex.ExtendPort.Data.Tests
{
    /// <summary>
    /// Statement files taken from the FTP server and the payment provider's statement, kept as
    /// attachments and matched line by line to the receipts (stubs/Host/data/accountcheck.json).
    /// </summary>
    [Collection("host")]
    public class AccountCheckFileTests
    {
        const string FileTimer = "Jallevex.ExtendPort.Data.AccountCheckFileTimer";
        const string CmPayTimer = "Jallevex.ExtendPort.Data.CMPayAccountCheckFileTimer";
        /// <summary>
        /// Computed once from the local date when the class is first used; the file names the tests
        /// expect carry the day before today in yyyyMMdd form.
        /// </summary>
        static readonly string Yesterday = DateTime.Today.AddDays(-1).ToString("yyyyMMdd");

        /// <summary>The data with the test's account set; the FTP settings the timers keep for the process are read again.</summary>
        static JallevexHost.Platform Load()
        {
            var platform = Host.LoadData("accountcheck.json");
            Host.UseActset();
            // Without this, the login test that rewrites the settings file could run with a
            // password kept from an earlier test and never see its own change.
            FtpHelper._config = null;
            return platform;
        }

        /// <summary>
        /// Leaves out rows with ID 1 or below, so the seeded row is not counted and only rows added
        /// by the timer or by the test are returned.
        /// </summary>
        static List<Dictionary<string, object>> Files() { return HostData.Entities[2274457].Rows.Where(r => (int)r["ID"] > 1).ToList(); }
        static List<Dictionary<string, object>> Details() { return HostData.Entities[2274458].Rows.Where(r => (int)r["ID"] > 1).ToList(); }
        /// <summary>
        /// Single throws when no line or more than one line has transNo, so every use also checks
        /// that the line was written exactly once.
        /// </summary>
        static Dictionary<string, object> Detail(string transNo) { return Details().Single(r => (string)r["TransNo"] == transNo); }

        [Fact]
        public void TheBankFilesAndYesterdaysProviderStatementAreImportedAndMatched()
        {
            var platform = Load();
            platform.Timer(FileTimer, new List<int> { 1 });

            // The bank file from the FTP folder is recorded before the provider statement, and
            // both carry yesterday's date in their names.
            Assert.Equal(new object[] { "BANK" + Yesterday + ".xlsx", Yesterday + ".csv" }, Files().Select(r => r["FileName"]).ToArray());
            Assert.Equal(425, Detail("FT0001")["EntityID"]);
            Assert.Equal("核对无误!", Detail("FT0001")["Description"]);
            Assert.Equal("交易流水号[FT0002]在系统中不存在", Detail("FT0002")["Description"]);
            Assert.Equal(424, Detail("WFT0001")["EntityID"]);
            Assert.Equal("交易金额与对应的系统单据金额不一致!", Detail("WFT0002")["Description"]);
            // Each file is kept as an attachment of its file record, compressed as the platform keeps them.
            var entry = HostData.Entities[593].Rows.Single(r => (string)r["FileName"] == "BANK" + Yesterday + ".xlsx");
            // The file record and its attachment entry share one AccessoriesID, which links the
            // record to the kept file.
            Assert.Equal(Files()[0]["AccessoriesID"], entry["AccessoriesID"]);
            byte[] content = (byte[])HostData.Entities[597].Rows.Single(r => (int)r["AccessoriesEntryID"] == (int)entry["ID"])["BinaryData"];
            // Decompressing the stored bytes must give back exactly the file served by the FTP
            // host.
            Assert.Equal(Host.Ftp.Files["bank/BANK" + Yesterday + ".xlsx"].Data, Jallevex.Common.ZIP.DeCompress(content));
            Assert.Contains(Host.Requests, r => r.System == "paybill");
        }

        [Fact]
        public void FilesAlreadyImportedOrOlderThanLastMonthAreLeftAlone()
        {
            var platform = Load();
            // Giving the seeded file row yesterday's bank file name marks that file as already
            // imported.
            HostData.Entities[2274457].Rows[0]["FileName"] = "BANK" + Yesterday + ".xlsx";
            // This second file is named and stamped far older than last month, so it must be
            // skipped as well.
            Host.Ftp.Put("bank/BANK20200101.xlsx", Xlsx.Sheet(new[] { new[] { "交易流水号", "交易金额" }, new[] { "FT0001", "150.00" } }), new DateTime(2020, 1, 2));
            // With no trades the provider has no statement for yesterday, so no csv file can be
            // added.
            Host.PayBill.Trades.Clear();

            platform.Timer(FileTimer, new List<int> { 1 });

            Assert.Empty(Files());
            // No RETR request shows that neither file was even downloaded.
            Assert.DoesNotContain(Host.Requests, r => r.HttpMethod == "RETR");
        }

        [Fact]
        public void ATransactionImportedFromAnEarlierFileIsNotImportedAgain()
        {
            var platform = Load();
            // A line for FT0002 already held from file 1, with its own amount of 99.
            HostData.Entities[2274458].Rows.Add(new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { ["ID"] = 2, ["BandAccountCheckFileID"] = 1, ["TransNo"] = "FT0002", ["TransAmount"] = 99.0m, ["EntityID"] = 0, ["RefID"] = 0 });
            platform.Timer(FileTimer, new List<int> { 1 });
            // The timer must not add a second FT0002 line, while FT0001 is still matched as usual.
            Assert.Equal(1, HostData.Entities[2274458].Rows.Count(r => (string)r["TransNo"] == "FT0002"));
            Assert.Equal(425, Detail("FT0001")["EntityID"]);
        }

        [Fact]
        public void AReceiptAndADepositSharingATransactionAreMatchedTogether()
        {
            var platform = Load();
            // The entity 468 row gets the same transaction number as the entity 425 row, and their
            // amounts are set to 100 and 50, so both rows take part in matching FT0001.
            HostData.Entities[468].Rows[0]["TransNo"] = "FT0001";
            HostData.Entities[425].Rows[0]["Amount"] = 100.0m;
            HostData.Entities[468].Rows[0]["AmountReceived"] = 50.0m;

            platform.Timer(FileTimer, new List<int> { 1 });

            var lines = Details().Where(r => (string)r["TransNo"] == "FT0001").ToList();
            // One line is written per matched row, in the order 425 then 468, and each carries the
            // same success message.
            Assert.Equal(new object[] { 425, 468 }, lines.Select(r => r["EntityID"]).ToArray());
            Assert.All(lines, r => Assert.Equal("核对无误!", r["Description"]));
        }

        [Fact]
        public void AStatementRefusedByTheProviderImportsNothing()
        {
            var platform = Load();
            // A different key for the merchant makes the provider reject the signature.
            Host.PayBill.Merchants["755437000006"] = "another key";
            var result = (Hashtable)platform.Call(FileTimer, "GetPayBillData", new[] { "\"" + Yesterday + "\"" });
            // The call itself succeeds; the refusal appears only inside Data, as the provider's
            // FAIL reply.
            Assert.Equal(true, result["isOK"]);
            Assert.Equal("{\"result\":\"FAIL\",\"message\":\"签名错误\"}", result["Data"]);

            platform.Timer(FileTimer, new List<int> { 1 });
            Assert.DoesNotContain(Files(), r => (string)r["FileName"] == Yesterday + ".csv");
        }

        [Fact]
        public void TheProviderStatementAndThePortSettingsAreGivenToTheClient()
        {
            var platform = Load();
            var result = (Hashtable)platform.Call(FileTimer, "GetPayBillData", new[] { "\"" + Yesterday + "\"" });
            // The statement text uses CRLF line ends, and for this data it splits into five
            // pieces, the second starting with a backtick.
            string[] lines = ((string)result["Data"]).Split(new[] { "\r\n" }, StringSplitOptions.None);
            Assert.Equal(5, lines.Length);
            Assert.StartsWith("`", lines[1]);
            // The host records each provider call as the merchant id, a space and the date asked
            // for.
            Assert.Contains("755437000006 " + Yesterday, Host.PayBill.Calls);

            var config = (Dictionary<string, string>)platform.Call(FileTimer, "GetPortConfig", new string[0]);
            Assert.Equal("平台订单号", config["transNo_field"]);
            Assert.Equal("http://127.0.0.1:18080/paybill/gateway", config["Url"]);
        }

        [Fact]
        public void TheMobilePayStatementIsImportedAfterEarlierLinesAreMatchedAgain()
        {
            var platform = Load();
            platform.Timer(CmPayTimer, new List<int> { 1 });

            // The earlier line's receipt exists now.
            var earlier = HostData.Entities[2274458].Rows[0];
            // The earlier seeded line is matched again first, now that its receipt exists, and is
            // linked to entity 993 row 2.
            Assert.Equal(993, earlier["EntityID"]);
            Assert.Equal(2, earlier["RefID"]);
            Assert.Equal("CMPAY" + Yesterday + ".csv", Files().Single()["FileName"]);
            Assert.Equal(1, Detail("CM0001")["RefID"]);
            Assert.Equal(60.00m, Detail("CM0001")["TransAmount"]);
            Assert.Equal("交易流水号[CM0002]在系统中不存在", Detail("CM0002")["Description"]);
        }

        [Fact]
        public void TheMobilePayTimerReadsItsOwnFolderAfterTheBankTimer()
        {
            var platform = Load();
            platform.Timer(FileTimer, new List<int> { 1 });
            platform.Timer(CmPayTimer, new List<int> { 1 });

            Assert.Contains("CMPAY" + Yesterday + ".csv", Files().Select(r => r["FileName"]));
        }

        [Fact]
        public void AMobilePayLineHeldAlreadyIsOnlyLogged()
        {
            var platform = Load();
            // The seeded line now holds CM0002, so that statement line is only logged and just
            // CM0001 is added.
            HostData.Entities[2274458].Rows[0]["TransNo"] = "CM0002";
            platform.Timer(CmPayTimer, new List<int> { 1 });
            Assert.Equal(new object[] { "CM0001" }, Details().Select(r => r["TransNo"]).ToArray());
        }

        [Fact]
        public void TheFtpServerRefusingTheLoginStopsTheImport()
        {
            var platform = Load();
            string settings = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BankFileFtpConfig.xml");
            byte[] kept = File.ReadAllBytes(settings);
            var doc = new System.Xml.XmlDocument();
            doc.Load(settings);
            doc.SelectSingleNode("//CMPayFileConfig/FtpPassWord").InnerText = "wrong";
            doc.Save(settings);
            // The settings file is restored in finally, so a failing timer does not leave the
            // wrong password behind for later tests.
            try { platform.Timer(CmPayTimer, new List<int> { 1 }); }
            finally { File.WriteAllBytes(settings, kept); }
            Assert.Empty(Files());
            // The FTP host logged a 530 reply to the login.
            Assert.Contains(Host.Requests, r => r.System == "ftp" && r.Status == 530);
        }

        [Fact]
        public void ThePortSettingsOfTheStatementFilesAreGivenToTheClient()
        {
            var platform = Load();
            const string Port = "Jallevex.ExtendPort.Data.AccountCheckFtpPort";
            var bank = (Hashtable)platform.Call(Port, "GetBankFileConfig", new string[0]);
            // Success comes back as the int 1, not as a bool.
            Assert.Equal(1, bank["Success"]);
            Assert.Equal("18021", bank["Port"]);
            Assert.Equal("交易流水号", bank["TransNoField"]);
            Assert.Equal("cmpay", ((Hashtable)platform.Call(Port, "GetCMPayFileConfig", new string[0]))["Dir"]);
            Assert.Equal("M001", ((Hashtable)platform.Call(Port, "GetKFTPayFileConfig", new string[0]))["mch_id"]);
            Assert.Equal("http://127.0.0.1:18080/manage/", ((Hashtable)platform.Call(Port, "GetWebUrlConfig", new string[0]))["ManageUrl"]);
        }
    }
}
