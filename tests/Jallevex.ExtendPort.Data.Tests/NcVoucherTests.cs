/*
 * Drives NCVoucherData.TransVoucher and NCVoucherTimer against data from nc.json, then reads the
 * vouchers Host.Nc received and the update statements run afterwards. Trans is the common entry:
 * it passes an entity ID, a JSON ID list and the transfer flag, and returns a Hashtable of counts,
 * voucher keys, XML and error messages. Tests edit the loaded scheme row or the canned bill rows
 * before calling, so each test must call Host.LoadData first. Lines turns a voucher's XML lines
 * into short strings, so a whole voucher can be compared in one assertion.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Jallevex.Host;
using Newtonsoft.Json.Linq;
using ServiceStandIns;
using Xunit;

namespace Jallevex.ExtendPort.Data.Tests
{
    /// <summary>NC vouchers of receipts, tolls and the other bills (stubs/Host/data/nc.json, NC scheme 1).</summary>
    [Collection("host")]
    public class NcVoucherTests
    {
        const string Data = "Jallevex.ExtendPort.Data.NC.NCVoucherData";
        const string Timer = "Jallevex.ExtendPort.Data.NCVoucherTimer";

        /// <summary>
        /// When isTrans is false the vouchers are only built and returned as XML, as
        /// WithoutTransferTheVouchersAreOnlyBuilt shows.
        /// </summary>
        static Hashtable Trans(JallevexHost.Platform platform, int entityID, bool isTrans = true)
        {
            return (Hashtable)platform.Call(Data, "TransVoucher", new[] { entityID.ToString(), "1", "[1,2]", isTrans ? "true" : "false" });
        }

        /// <summary>A voucher's lines as "借|贷 subject amount".</summary>
        static string[] Lines(NcLedgerVoucher voucher)
        {
            // A line that has a debitamount element is a debit, and any other line is a credit.
            // Amounts are parsed and printed with the invariant culture to two decimals, so 212
            // and 212.000 both read 212.00.
            return voucher.Lines.Select(l => l.Element("debitamount") != null
                ? "借 " + (string)l.Element("pk_accasoa") + " " + decimal.Parse((string)l.Element("debitamount"), CultureInfo.InvariantCulture).ToString("0.00", CultureInfo.InvariantCulture)
                : "贷 " + (string)l.Element("pk_accasoa") + " " + decimal.Parse((string)l.Element("creditamount"), CultureInfo.InvariantCulture).ToString("0.00", CultureInfo.InvariantCulture)).ToArray();
        }

        /// <summary>
        /// This is the first row of entity 2272994. It is the dictionary that HostData keeps, so an
        /// edit made here is seen by the next Trans call.
        /// </summary>
        static Dictionary<string, object> Scheme { get { return HostData.Entities[2272994].Rows[0]; } }

        static List<Dictionary<string, object>> Rows(int billType)
        {
            // Returns the canned answer to one bill type's query. Single throws if nc.json has
            // none or several, and edits to the returned rows change what the next call reads.
            return HostData.Queries.Single(q => q.Match == "select " + billType + " as BillType").Rows;
        }

        static IEnumerable<string> Updates()
        {
            // Only statements that start with "update" count as bill marks, so queries are
            // ignored.
            return HostData.Statements.Select(s => s.Text).Where(t => t.StartsWith("update"));
        }

        [Fact]
        public void ReceiptsBecomeBalancedVouchersInNcAndTheirBillsAreMarked()
        {
            // Three bill lines give two vouchers, one per bill number. SuccessNum counts lines and
            // VoucherNum counts vouchers.
            Hashtable result = Trans(Host.LoadData("nc.json"), 424);

            Assert.Equal(3, result["SuccessNum"]);
            Assert.Equal(0, result["ErrorNum"]);
            Assert.Equal(2, result["VoucherNum"]);
            Assert.Equal(new object[] { "SK001", "SK002" }, ((ArrayList)result["VoucherKey"]).ToArray());
            NcLedgerVoucher receipt = Host.Nc.Vouchers[0];
            Assert.Equal(new[] { "B0101", "2024", "5", "nc01", "0001" }, new[] { receipt.Book, receipt.Year, receipt.Period, receipt.Preparer, receipt.Number });
            // Two lines of bill SK001, the second with a late fee of 5.30: tax and late fee split off at 6%.
            Assert.Equal(new[] { "借 1001 212.00", "贷 6001 200.00", "贷 22210101 12.00", "借 1001 5.30", "贷 6051 5.00", "贷 22210102 0.30" }, Lines(receipt));
            // SK002 is negative: booked as a refund, on the refund subjects.
            Assert.Equal(new[] { "借 6001 -53.00", "贷 1001 -50.00", "贷 22210101 -3.00" }, Lines(Host.Nc.Vouchers[1]));
            // Every bill line is marked by its own id. The marks are joined into one string so
            // that Contains can search all of them.
            string marks = string.Join("\n", Updates());
            Assert.Contains("update jzCashJnl set IsTrans=1 where id = 1;", marks);
            Assert.Contains("update jzCashJnl set IsTrans=1 where id = 2;", marks);
            // jzCashJnl is split by year (2270483): the bills are marked in its other tables too.
            Assert.Contains("update jzCashJnl_PrevYear set IsTrans=1 where ID=2", marks);
            Assert.Contains("update jzCashJnl_2024 set IsTrans=1 where ID=2", marks);
        }

        [Theory]
        [InlineData(601, "jzGeneralToll", "借 1122 106.00|贷 6001 100.00|贷 22210101 6.00")]
        [InlineData(425, "jzBankJnl", "借 1002 106.00|贷 6001 100.00|贷 22210101 6.00")]
        [InlineData(993, "jzOtherCashJnl", "借 1001 80.00|贷 6051 80.00")]
        [InlineData(746, "jzPreJnl", "借 1001 318.00|贷 2203 300.00|贷 22210101 18.00")]
        [InlineData(544, "jzRefundment", "借 2203 106.00|贷 1001 100.00|贷 22210101 6.00")]
        [InlineData(747, "jzPreJnlGeneralTollItem", "借 2203 106.00|贷 1122 100.00|贷 22210101 6.00")]
        [InlineData(468, "jzForegift", "借 1001 2000.00|贷 2241 2000.00")]
        [InlineData(965, "jzForgiftRefund", "借 2241 2000.00|贷 1001 2000.00")]
        [InlineData(2270163, "jzOtherPay", "借 6602 500.00|贷 1001 500.00")]
        public void EachKindOfBillIsBookedOnItsSchemeSubjects(int entityID, string table, string lines)
        {
            // In nc.json each kind has one bill with ID 1, so it gives exactly one voucher and one
            // update on its own table.
            Hashtable result = Trans(Host.LoadData("nc.json"), entityID);

            Assert.Equal(1, result["VoucherNum"]);
            Assert.Equal(lines.Split('|'), Lines(Host.Nc.Vouchers.Single()));
            // Trim removes the spacing around the statement so the exact text can be compared.
            Assert.Equal(new[] { "update " + table + " set IsTrans=1 where id = 1;" }, Updates().Select(u => u.Trim()));
        }

        [Fact]
        public void TheSchemeGivesExplanationsAuxiliaryItemsAndCashFlows()
        {
            var platform = Host.LoadData("nc.json");
            // A name with an ampersand goes to NC as text in the voucher XML.
            foreach (var row in Rows(424).Where(r => (string)r["Customer"] == "张三")) row["Customer"] = "张&三";
            Trans(platform, 424);

            List<XElement> lines = Host.Nc.Vouchers[0].Lines;
            // The first line is explained by the bill number and customer, the second by house,
            // fee and period. Reading the element undoes the XML escaping, so the name compares
            // just as it was typed.
            Assert.Equal("SK001收张&三物业费", (string)lines[0].Element("explanation"));
            Assert.Equal("A-101物业费2024年5月", (string)lines[1].Element("explanation"));
            // Account item 1: the customer's number (entity 228) and a fixed department.
            Assert.Equal(new[] { "0004=C005", "0001=D01" }, lines[1].Element("ass").Elements("item").Select(i => (string)i.Element("pk_Checktype") + "=" + (string)i.Element("pk_Checkvalue")));
            // The first line gets no auxiliary items and no cash flow, while later lines take them
            // from the scheme.
            Assert.Empty(lines[0].Element("ass").Elements());
            Assert.Equal("C01", (string)lines[1].Element("cashFlow").Element("item").Element("pk_cashflow"));
            Assert.Equal("C03", (string)lines[4].Element("cashFlow").Element("item").Element("pk_cashflow"));
            Assert.Empty(lines[0].Element("cashFlow").Elements());
        }

        [Fact]
        public void WithoutTransferTheVouchersAreOnlyBuilt()
        {
            // Each voucher gives one ufinterface document with billtype vouchergl. Keys are still
            // returned, but nothing reaches Host.Nc and no update runs.
            Hashtable result = Trans(Host.LoadData("nc.json"), 424, isTrans: false);

            Assert.Equal(2, ((ArrayList)result["XML"]).Count);
            Assert.StartsWith("<?xml version='1.0' encoding='UTF-8'?><ufinterface account='01' billtype='vouchergl'", (string)((ArrayList)result["XML"])[0]);
            Assert.Equal(new object[] { "SK001", "SK002" }, ((ArrayList)result["VoucherKey"]).ToArray());
            Assert.Equal(0, result["SuccessNum"]);
            Assert.Empty(Host.Nc.Vouchers);
            Assert.Empty(Updates());
        }

        [Fact]
        public void AVoucherNcRefusesLeavesItsBillsUnmarked()
        {
            var platform = Host.LoadData("nc.json");
            Trans(platform, 424);
            // Clearing the statements means only the second run's updates are checked.
            HostData.Statements.Clear();

            // The first run's vouchers are still held by Host.Nc, so every voucher is refused. All
            // three bill lines then count as errors, and none of them is marked.
            Hashtable again = Trans(platform, 424);

            Assert.Equal(0, again["SuccessNum"]);
            Assert.Equal(3, again["ErrorNum"]);
            Assert.Equal(0, again["VoucherNum"]);
            Assert.Contains("凭证SK001已导入（凭证号0001），不允许重复导入", (string)again["ErrorMessage"]);
            Assert.Contains("凭证SK002已导入", (string)again["ErrorMessage"]);
            Assert.Empty(Updates());

            // A scheme that replaces (Replace) has NC take them again, under the same numbers.
            Scheme["Replace"] = true;
            Assert.Equal(2, Trans(platform, 424)["VoucherNum"]);
            Assert.Equal(new[] { "0001", "0002" }, Host.Nc.Vouchers.Select(v => v.Number));
        }

        [Fact]
        public void ASummarySchemeMergesTheBillsOfAnExportRuleGroup()
        {
            Host.LoadData("nc.json");
            // isSummary together with an export rule ID groups the bills of that rule before the
            // vouchers are built.
            Scheme["isSummary"] = true;
            Scheme["EASDataExportRuleID"] = 1;

            Hashtable result = Trans(new JallevexHost.Platform(), 424);

            // In the merged voucher the 6001 credits of 200 and -50 add up to 150 and the tax of
            // 12 and -3 to 9. The refund's debit of -53 stays as a line of its own.
            Assert.Equal(1, result["VoucherNum"]);
            Assert.Equal(3, result["SuccessNum"]);
            // Same month and organisation: one voucher; lines with the same explanation merge.
            Assert.Equal(new[] { "借 1001 212.00", "贷 6001 150.00", "贷 22210101 9.00", "借 1001 5.30", "贷 6051 5.00", "贷 22210102 0.30", "借 1001 -53.00" },
                Lines(Host.Nc.Vouchers.Single()));
        }

        [Fact]
        public void WithReceivablesACashLineCreditsArrearsPrepaymentsOrTheReceivable()
        {
            Host.LoadData("nc.json");
            Scheme["isRecToll"] = true;
            // Flags on the three bill rows choose the credit subject. Row 2's amounts are negated,
            // so the former -53 refund becomes a receipt of 53 that is credited to 2203.
            var rows = Rows(424);
            rows[0]["isToll"] = 1;
            rows[1]["TollTrans"] = true;
            rows[2]["isToll"] = 2;
            foreach (string column in new[] { "Amount", "TaxAmount", "JnlAmount" }) rows[2][column] = -(decimal)rows[2][column];

            Trans(new JallevexHost.Platform(), 424);

            Assert.Equal(new[] { "借 1001 212.00", "贷 112201 100.00", "贷 22210101 12.00", "贷 1122 100.00", "借 1001 5.30", "贷 6051 5.00", "贷 22210102 0.30" }, Lines(Host.Nc.Vouchers[0]));
            Assert.Equal(new[] { "借 1001 53.00", "贷 2203 50.00", "贷 22210101 3.00" }, Lines(Host.Nc.Vouchers[1]));
        }

        [Fact]
        public void TheTimerConvertsTheOpenPeriodOfEachDetailOrganisationOnce()
        {
            var platform = Host.LoadData("nc.json");
            Host.UseActset();
            // A second scheme on organisation 2, which the first scheme's tree already holds.
            HostData.Entities[2272994].Rows.Add(new Dictionary<string, object>(Scheme, System.StringComparer.OrdinalIgnoreCase) { ["ID"] = 2, ["OrganizationID"] = 2 });

            platform.Timer(Timer, new List<int> { 1 });

            var queries = HostData.Statements.Select(s => s.Text).Where(t => t.Contains(" as BillType")).ToList();
            // Although two schemes reach organisation 2, it is converted only once: there are 13
            // bill queries, all for the open month and all for organisation 2.
            Assert.Equal(13, queries.Count);
            Assert.All(queries, q => Assert.Contains("'2024-05-01' and ", q));
            Assert.All(queries, q => Assert.Contains("<'2024-06-01' and o.ID =2", q));
            Assert.Equal(10, Host.Nc.Vouchers.Count);
            Assert.Equal(9, Updates().Count());
        }

        [Fact]
        public void AKindThatFailsDoesNotStopTheOthers()
        {
            var platform = Host.LoadData("nc.json");
            Host.UseActset();
            // A non-numeric Amount makes bill type 601 fail. The timer still sends the other
            // kinds' nine vouchers and marks no jzGeneralToll bill.
            Rows(601)[0]["Amount"] = "n/a";

            platform.Timer(Timer, new List<int> { 1 });

            Assert.DoesNotContain(Updates(), u => u.Contains("jzGeneralToll"));
            Assert.Equal(9, Host.Nc.Vouchers.Count);
        }

        [Fact]
        public void TheLongArrearSettingsAreReadFromTheSystemProfiles()
        {
            var platform = Host.LoadData("nc.json");
            const string Func = "Jallevex.ExtendPort.Data.NC.NCFunc";
            // Profile 740 holds the arrear setting and 741 the numbers. A zero, a blank or a
            // missing profile gives 0 and an empty string.
            Assert.Equal(3, platform.Call(Func, "LongArrear", new string[0]));
            Assert.Equal("WY,SF", platform.Call(Func, "LongArrearNumber", new string[0]));

            HostData.Profiles["740"] = "0";
            HostData.Profiles["741"] = " ";
            Assert.Equal(0, platform.Call(Func, "LongArrear", new string[0]));
            Assert.Equal("", platform.Call(Func, "LongArrearNumber", new string[0]));
            HostData.Profiles.Clear();
            Assert.Equal(0, platform.Call(Func, "LongArrear", new string[0]));
            Assert.Equal("", platform.Call(Func, "LongArrearNumber", new string[0]));
        }
    }
}
