/*
 * Checks the vouchers that VoucherData.GetVoucherData builds for payment-family bills. Each test
 * loads vouchers-payments.json and calls the builder by type name through Platform.Call. It
 * flattens each entry with Entries and compares side, account, amount, summary and items. Most
 * tests also search the SQL the host recorded for the table, filters and audit condition of each
 * template's query. Tests that vary a case edit HostData rows or query answers after Load and
 * before Build, so the call reads the edited data. The "host" collection keeps these tests from
 * running in parallel with other tests that share HostData.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Jallevex.Common.Voucher;
using Jallevex.Host;
using JallevexHost;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Jallevex.ExtendPort.Data.Tests
{
    /// <summary>
    /// Vouchers of advance receipts and refunds, payments and payables, and OA expenses, built by
    /// VoucherData.GetVoucherData on stubs/Host/data/vouchers-payments.json (organisation 40; templates
    /// 1 advance receipt, 2 advance refund, 3 payment, 4 purchase payable, 5 expense claim, 6 loan).
    /// </summary>
    [Collection("host")]
    public class VoucherPaymentTests
    {
        /// <summary>
        /// Type name the platform resolves in Call and Create to reach the voucher builder.
        /// </summary>
        const string Rbl = "Jallevex.ExtendPort.Data.VoucherData.VoucherData";

        static Platform Load()
        {
            return Host.LoadData("vouchers-payments.json");
        }

        static List<VoucherBill> Build(Platform platform, int scheme, string bills)
        {
            // Every argument goes as a string: the template number, organisation 40, and the
            // bills. The bills are either a JSON array of bill IDs or a JSON object of bill-ID
            // arrays keyed by entity ID; the tests use both forms. The result is cast to a list,
            // and callers take Single(), so a second voucher fails the test.
            return (List<VoucherBill>)platform.Call(Rbl, "GetVoucherData", new[] { scheme.ToString(), "40", bills });
        }

        /// <summary>Each entry as "D|C account amount summary [class:number/name]...".</summary>
        static string[] Entries(VoucherBill voucher)
        {
            // DC 0 renders as debit and any other value as credit. The amount always shows two
            // decimals. Entries without items get no suffix instead of failing on null, as in "C
            // 2203 113.00 YS0001预收甲公司 往来单位:S001/甲公司" against "D 1002 113.00 收甲公司预收款".
            return voucher.Entrys.Select(e => (e.DC == 0 ? "D " : "C ") + e.Account + " " + e.Amount.ToString("0.00") + " " + e.Abstract
                + string.Concat((e.VoucherItems ?? new List<VoucherItem>()).Select(i => " " + i.ClassName + ":" + i.ItemNumber + "/" + i.ItemName))).ToArray();
        }

        static Dictionary<string, object> Row(int entityID, int id)
        {
            // Single throws when no row or several rows carry the ID, so a wrong ID fails the test
            // instead of silently editing nothing.
            return HostData.Entities[entityID].Rows.Single(r => (int)r["ID"] == id);
        }

        static QueryAnswer Answer(string match)
        {
            // Matches the whole Match text exactly, unlike the SQL checks below, which use
            // Contains.
            return HostData.Queries.Single(q => q.Match == match);
        }

        [Fact]
        public void AdvanceReceiptsDebitBankOrCashByTheirSettleTypeAndCreditTheAdvancesPerCustomer()
        {
            // Template 1 over bills 1 and 2 gives one voucher. Each bill's settle type picks its
            // debit: bank 1002 for the first and cash 1001 for the second. Each customer gets its
            // own 2203 credit carrying its item.
            var voucher = Build(Load(), 1, "[1,2]").Single();

            Assert.Equal(new[] {
                "D 1002 113.00 收甲公司预收款",
                "D 1001 50.00 收乙公司预收款",
                "C 2203 113.00 YS0001预收甲公司 往来单位:S001/甲公司",
                "C 2203 50.00 YS0002预收乙公司 往来单位:S002/乙公司" }, Entries(voucher));
            Assert.Equal(new[] { 1, 2 }, voucher.ListBills);
            // Header fields: entity, period, voucher word and company number.
            Assert.Equal(new object[] { 2270131, 202405, "记", "C40" }, new object[] { voucher.EntityID, voucher.Period, voucher.VoucherType, voucher.CompanyNum });
            string sql = Host.Statements();
            // The query carries account codes as literal Act columns and the item class as a
            // literal, next to the customer's number and name.
            Assert.Contains(",'1002' as Act1 ,'1001' as Act2 ,'2203' as Act3 ,'往来单位' as ItemClass1 ,r.Number as ItemNumber1,r.Name as ItemName1 from jzPreReceive a", sql);
            // Only untransferred, audited bills of organisation 40 among the requested IDs are
            // read.
            Assert.Contains("where 1=1 and a.IsTrans=0 and a.OrganizationID=40 and a.ID in (1,2) and a.CheckID>0", sql);
        }

        [Fact]
        public void AnAdvanceRefundIsBuiltFromTheRefundsListedUnderItsEntity()
        {
            // The object form keys the bill IDs by entity 544, and that key becomes the voucher's
            // EntityID.
            var voucher = Build(Load(), 2, "{\"544\":[1]}").Single();

            Assert.Equal(new[] { "D 2203 200.00 退王五预收TK0001", "C 1002 200.00 退款1-101" }, Entries(voucher));
            Assert.Equal(544, voucher.EntityID);
            Assert.Contains("from jzRefundment a", Host.Statements());
            // This query filters the organisation on alias c rather than a.
            Assert.Contains("where 1=1 and a.isTrans=0 and c.OrganizationID=40 and a.ID in (1) and a.CheckID>0", Host.Statements());
        }

        [Fact]
        public void PaymentsCreditTheBankAccountOfTheirSettleTypeInTheCheckDatesPeriod()
        {
            var voucher = Build(Load(), 3, "[1,2]").Single();

            Assert.Equal(new[] {
                "D 2202 113.00 付甲公司FK0001 往来单位:S001/甲公司",
                "D 2202 50.00 付乙公司FK0002 往来单位:S002/乙公司",
                "C 1002.01 113.00 付款FK0001银行转账",
                "C 1001.01 50.00 付款FK0002现金" }, Entries(voucher));
            // Date and period come from the 3 June check date, so the voucher falls in 202406,
            // while the receipts above stay in 202405.
            Assert.Equal(new DateTime(2024, 6, 3), voucher.Date);
            Assert.Equal(202406, voucher.Period);
            Assert.Equal(new[] { "张三", "张三", "李四" }, new[] { voucher.Creater, voucher.Poster, voucher.Checker });
            Assert.Contains("from jzPay a", Host.Statements());
            // The credits' sub-accounts 1002.01 and 1001.01 come from a mapping query filtered on
            // the same bill IDs.
            Assert.Contains("where BaseDataAccountMapID=2 and BaseDataActTypeID=1 and a.BillID in (1,2) and h.OrgID>0", Host.Statements());
        }

        [Fact]
        public void APurchasePayableSplitsTaxAndSkipsItsHeaderLineOfZeroAmounts()
        {
            var voucher = Build(Load(), 4, "[1]").Single();

            // 1000.00 net plus 130.00 tax at 13% gives the 1130.00 payable. The header line has
            // zero amounts and produces no entry.
            Assert.Equal(new[] { "D 1402 1000.00 采购水泥10", "D 2221 130.00 进项税13%", "C 2202 1130.00 应付甲公司CG0001 往来单位:S001/甲公司" }, Entries(voucher));
            Assert.Equal(new DateTime(2024, 6, 5), voucher.Date);
            Assert.Equal(202406, voucher.Period);
            // Purchase payables are filtered on IsTrans2 instead of IsTrans.
            Assert.Contains("where 1=1 and a.IsTrans2=0 and a.OrganizationID=40 and a.ID in (1) and a.CheckID>0", Host.Statements());
        }

        [Fact]
        public void AnExpenseClaimDebitsEachExpenseNetOfTaxAndCreditsTheBankOnce()
        {
            var voucher = Build(Load(), 5, "[1]").Single();

            // Expense debits of 100.00 and 50.00 net of tax, plus one 6.00 tax debit, add up to
            // the single 156.00 bank credit.
            Assert.Equal(new[] {
                "D 6602 100.00 赵六报销差旅费 职员:E05/赵六",
                "D 6602 50.00 赵六报销办公用品 职员:E05/赵六",
                "D 2221 6.00 BX0001进项税",
                "C 1002 156.00 BX0001报销付款" }, Entries(voucher));
            Assert.Equal(new DateTime(2024, 5, 15), voucher.Date);
            // The employee item sits in the second set of item columns.
            Assert.Contains(",'职员' as ItemClass2 ,e.Number as ItemNumber2,e.Name as ItemName2 from jzOACostCancel a", Host.Statements());
        }

        [Fact]
        public void APersonalLoanDebitsTheBorrowerAndCreditsCash()
        {
            var voucher = Build(Load(), 6, "[1]").Single();

            Assert.Equal(new[] { "D 1221 2000.00 赵六借款出差 职员:E05/赵六", "C 1001 2000.00 JK0001借款" }, Entries(voucher));
            Assert.Contains("from jzOABrowAmountBill a", Host.Statements());
            Assert.Contains("where 1=1 and a.OrganizationID=40 and a.isTrans=0 and a.ID in (1) and a.CheckID>0", Host.Statements());
        }

        /// <summary>An agency payment's query selects no toll item, so its summary leaves that field empty.</summary>
        [Fact]
        public void AnAgencyPaymentDebitsTheBankAndCreditsThePayableAndItsTax()
        {
            var voucher = Build(Load(), 7, "[1]").Single();

            // The 113.00 debit equals the 100.00 payable credit plus the 13.00 tax credit.
            Assert.Equal(new[] { "D 1002 113.00 DS0001银行转账代收", "C 2241 100.00 Voucher Org代收甲供电局", "C 2221 13.00 DS0001代收税额" }, Entries(voucher));
            Assert.Contains("from jzBehalfPayment a", Host.Statements());
        }

        /// <summary>
        /// The other handlers of these families, each on template 2 turned to its business type: it
        /// reads its own bills (audited ones unless it is a write-off or invoice handler) and fills its
        /// own summary fields.
        /// </summary>
        [Theory]
        [InlineData(29, 2270133, "from jzRefundReceive a", "退[往来单位][预收单号]", "PreRecBillNO=YS0001", "退甲公司YS0001", true, 202405)]
        [InlineData(30, 2279653, "from jzARCancelLog a", "[核销类型][源单]冲[目标单]", "CancelType=预收冲应收;SourceBillNO=预收单:YS0001;TargetBillNO=应收单:YS0009", "预收冲应收预收单:YS0001冲应收单:YS0009", false, 202405)]
        [InlineData(42, 2271227, "FROM jzInvoiceBillList a", "[客户]开票[发票号]", "Customer=王五;CommunityName=一区;CommunityNumber=Q01;House=1-101;InvoiceNum=FP0001", "王五开票FP0001", false, 202405)]
        [InlineData(26, 2270147, "from jzPrePay a", "预付[往来单位][成本类型]", "CostTypeName=工程款", "预付甲公司工程款", true, 202405)]
        [InlineData(31, 2279654, "from jzAPCancelLog a", "[核销类型][源单]冲[目标单]", "CancelType=预付冲应付;SourceBillNO=预付单:YF0001;TargetBillNO=应付单:YF0009", "预付冲应付预付单:YF0001冲应付单:YF0009", false, 202405)]
        [InlineData(28, 2279655, "from jzRefundPay a", "退[往来单位][预付单号]", "PrePayBillNo=YF0001", "退甲公司YF0001", true, 202405)]
        [InlineData(22, 2270091, "from jzPurchaseInvoice a", "[供应商]发票[发票]", "InvoiceNo=FP0002;SourceBill=;MaterialGroup=;BuyDescription=;WareHouse=;Material=;CurQty=0;TaxRate=0;MaterialClass=;SpecClass=", "甲公司发票FP0002", true, 202406)]
        [InlineData(2, 2279656, "from jzOATravelAmount a", "[出差人]差旅[事由]", "Content=北京出差", "赵六差旅北京出差", true, 202405)]
        [InlineData(3, 2279657, "from jzOACashExtra a", "[申请人]提现[提现用途][银行]", "ExtraContent=备用金;Bank=工行;BankAccount=6222", "赵六提现备用金工行", true, 202405)]
        [InlineData(4, 2279658, "from jzAPOtherPayCheck a", "付[往来单位][合同名称]", "RelatedOrg=甲公司;ProjectName=;BankNo=;ContractNo=;ContractName=物业合同", "付甲公司物业合同", true, 202405)]
        public void EachHandlerReadsItsOwnBillsAndFillsItsSummary(int bizType, int entityID, string table, string summary, string columns, string expected, bool audited, int period)
        {
            var platform = Load();
            // Points template 2 at the business type under test.
            Row(2274488, 2)["VoucherBizTypeID"] = bizType;
            // Adds a row keyed by the business type that carries the handler's entity ID.
            HostData.Entities[2274471].Rows.Add(HostData.ToRow(JObject.FromObject(new { ID = bizType, EntityID = entityID })));
            // Every entry of template 2 gets the summary pattern, so the debit and the credit
            // render the same text.
            foreach (var entry in HostData.Entities[2274489].Rows.Where(r => (int)r["VoucherTemplateID"] == 2)) entry["VoucherAbstract"] = summary;
            // The bill row shared by all cases: dated 20 May, checked 2 June, amount 80. Act3 and
            // Act1 supply the 2203 debit and 1002 credit expected below.
            var row = HostData.ToRow(JObject.FromObject(new
            {
                BillNO = "B0001", YearPeriod = 202405, Date = new DateTime(2024, 5, 20), CheckDate = new DateTime(2024, 6, 2), OrgName = "Voucher Org", DeptName = "财务部",
                RelatedOrgName = "甲公司", SettleTypeName = "银行转账", EmpName = "赵六", Description = "", OrganizationID = 40, BillID = 1, Amount = 80m, Act3 = "2203", Act1 = "1002"
            }));
            // Splits columns on ';' and then '=', so a value can hold neither character. Each pair
            // adds or overwrites a field, stored as a string.
            foreach (string[] pair in columns.Split(';').Select(c => c.Split('='))) row[pair[0]] = pair[1];
            // Inserted at index 0, ahead of the loaded answers, so this answer is the first one
            // met for the handler's table.
            HostData.Queries.Insert(0, new QueryAnswer { Match = table, Rows = { row } });

            var voucher = Build(platform, 2, "{\"" + entityID + "\":[1]}").Single();

            // Bracketed placeholders are filled from the row. For example, 退[往来单位][预收单号] with
            // RelatedOrgName 甲公司 and PreRecBillNO YS0001 gives 退甲公司YS0001.
            Assert.Equal(new[] { "D 2203 80.00 " + expected, "C 1002 80.00 " + expected }, Entries(voucher));
            // Every case expects 202405 except the purchase invoice, which expects 202406, the
            // month of its 2 June check date.
            Assert.Equal(period, voucher.Period);
            string sql = Host.Statements();
            Assert.Contains(table, sql);
            // Audited handlers must put the CheckID filter right after the ID list. The write-off
            // log and invoice handlers must have no CheckID filter anywhere in the SQL.
            Assert.Contains("a.ID in (1)" + (audited ? " and a.CheckID>0" : ""), sql);
            Assert.Equal(audited, sql.Contains("CheckID>0"));
        }

        [Theory]
        [InlineData(3, 12, "2024-05-20", "2024-05-28", 202405)]
        [InlineData(3, 1, "2024-06-03", "2024-05-28", 202405)]
        [InlineData(5, 12, "2024-06-02", "2024-06-02", 202406)]
        public void OnlyExportType12TakesTheDateAndPeriodFromACheckDateAfterTheBill(int scheme, int exportType, string checkDate, string date, int period)
        {
            var platform = Load();
            // Sets the export type on the template's row in entity 2274488.
            Row(2274488, scheme)["VoucherExportTypeID"] = exportType;
            // Every loaded answer row that has a CheckDate gets the case's date, whichever table
            // it answers.
            foreach (var row in HostData.Queries.SelectMany(q => q.Rows).Where(r => r.ContainsKey("CheckDate"))) row["CheckDate"] = DateTime.Parse(checkDate);

            var voucher = Build(platform, scheme, "[1,2]").Single();

            // Traces: type 12 with a 20 May check date keeps 28 May. Type 1 keeps 28 May despite a
            // 3 June check date. Type 12 on the expense claim with a 2 June check date moves the
            // voucher to 2 June and 202406.
            Assert.Equal(DateTime.Parse(date), voucher.Date);
            Assert.Equal(period, voucher.Period);
        }

        [Fact]
        public void APurchasePayableBuiltPerEntityKeepsItsBillsOwnPeriod()
        {
            // Built through entity 2274425 instead of an ID list, the payable keeps its own 31 May
            // and 202405, not the June check-date period of the list form above.
            var voucher = Build(Load(), 4, "{\"2274425\":[1]}").Single();

            Assert.Equal(new DateTime(2024, 5, 31), voucher.Date);
            Assert.Equal(202405, voucher.Period);
        }

        [Fact]
        public void TheOrganisationsOwnAccountMappingComesBeforeItsParentsAndWithoutOneTheAccountIsEmpty()
        {
            var platform = Load();
            var mappings = Answer("from jzBaseDataActMapData").Rows;
            // With the Level 100 mapping rows gone, the first credit falls back to 1002.99. The
            // second has no mapping left and gets an empty account instead of an error.
            mappings.RemoveAll(r => (int)r["Level"] == 100);

            var voucher = Build(platform, 3, "[1,2]").Single();

            Assert.Equal(new[] { "1002.99", "" }, voucher.Entrys.Where(e => e.DC == 1).Select(e => e.Account).ToArray());
        }

        [Fact]
        public void WithBillLinesEntriesOfOneAccountMergeAndKeepEachBillWithItsItemsUnderThem()
        {
            var platform = Load();
            // isHelpItem on template 3 turns on bill lines under entries.
            Row(2274488, 3)["isHelpItem"] = true;
            // Gives entry 31 a fixed summary, so both bills' payable lines share the same text.
            Row(2274489, 31)["VoucherAbstract"] = "付货款";

            var voucher = Build(platform, 3, "[1,2]").Single();

            var payable = voucher.Entrys.Single(e => e.Account == "2202");
            // 113 + 50 = 163 in one 2202 entry. Each bill stays below it as a help item with its
            // own amount and supplier.
            Assert.Equal(163m, payable.Amount);
            Assert.Equal(new[] { "FK0001 113.00 S001/甲公司", "FK0002 50.00 S002/乙公司" },
                payable.HelpItems.Select(h => h.BillNo + " " + h.Amount.ToString("0.00") + " " + h.VoucherItems.Single().ItemNumber + "/" + h.VoucherItems.Single().ItemName).ToArray());
        }

        [Fact]
        public void AmountsBeyondCentsAreRoundedAndTheLastCreditTakesTheDifference()
        {
            var platform = Load();
            var rows = Answer("from jzOABrowAmountBill a").Rows;
            rows[0]["Amount"] = 33.335m;
            // The copy keeps the case-insensitive key comparer and changes only the employee
            // fields, giving the same loan for a second borrower.
            rows.Add(new Dictionary<string, object>(rows[0], StringComparer.OrdinalIgnoreCase) { ["EmpName"] = "钱七", ["ItemNumber2"] = "E06", ["ItemName2"] = "钱七" });

            var voucher = Build(platform, 6, "[1]").Single();

            // 33.335 rounds to 33.34 on each debit. The credit is 66.68, the sum of the rounded
            // debits, not 2 × 33.335 = 66.67 rounded, so the voucher balances.
            Assert.Equal(new[] { "D 1221 33.34 赵六借款出差 职员:E05/赵六", "D 1221 33.34 钱七借款出差 职员:E06/钱七", "C 1001 66.68 JK0001借款" }, Entries(voucher));
        }

        [Fact]
        public void WithoutBillsTheCurrentMonthIsReadAndWithoutTheCheckRequirementUnauditedBillsToo()
        {
            var platform = Load();
            // With no receipt rows in the answer, nothing can be built.
            Answer("from jzPreReceive a").Rows.Clear();
            var builder = (Jallevex.ExtendPort.Data.VoucherData.VoucherData)platform.Create(Rbl);
            // Turning IsNeedCheck off drops the audit condition from the query.
            builder.IsNeedCheck = false;

            // An empty bill list means no ID filter. With no rows found, the result is null rather
            // than an empty list.
            Assert.Null(builder.GetVoucherData(1, 40, new ArrayList()));

            // Computed from today's date, so the check holds on any day: from the first of this
            // month up to, but not including, the first of next month.
            var month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            string sql = Host.Statements();
            Assert.Contains(string.Format("and a.OrganizationID=40 and a.Date >='{0:yyyy-MM-dd}' and a.Date<'{1:yyyy-MM-dd}'", month, month.AddMonths(1)), sql);
            Assert.DoesNotContain("CheckID>0", sql);
        }

        [Fact]
        public void ABusinessTypeWithoutAHandlerIsRefusedPerEntity()
        {
            var platform = Load();
            Row(2274488, 2)["VoucherBizTypeID"] = 99;

            // The exception thrown per entity reaches the test wrapped in
            // TargetInvocationException from the reflective call. Only the inner message is
            // compared.
            var ex = Assert.Throws<TargetInvocationException>(() => Build(platform, 2, "{\"544\":[1]}"));
            Assert.Equal("凭证业务类型异常", ex.InnerException.Message);
        }
    }
}
