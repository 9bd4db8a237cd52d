/*
 * Posts matched bank statement lines through TransferToJnl and takes them back through
 * CancelTransfer and CancelRedFlush. Each is called with a JSON array of line IDs and answers with
 * one text carrying a message per line. Load empties the static BankTransferConfig.Configs after
 * loading the data. The tests then check the receipts, advance receipts, deposits and A/R receipts
 * written, the tolls marked received, and the CompareStatus of each line in entity 2279502: 0
 * unmatched, 1 matched, 2 posted. The deposit tests call CreateForegift on an instance directly
 * and save the context themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jallevex.Core;
using Jallevex.ExtendPort.Data.BankTransfer;
using Jallevex.Host;
using Xunit;

namespace Jallevex.ExtendPort.Data.Tests
{
    /// <summary>Matched bank statement lines posted to receipts, deposits and A/R receipts, and taken back (stubs/Host/data/banktransfer.json).</summary>
    [Collection("host")]
    public class BankTransferPostingTests
    {
        const string Compare = "Jallevex.ExtendPort.Data.BankTransfer.BankTransferCompareData";

        /// <summary>
        /// Loads banktransfer.json, then clears the static configuration list.
        /// </summary>
        static JallevexHost.Platform Load()
        {
            var platform = Host.LoadData("banktransfer.json");
            BankTransferConfig.Configs.Clear();
            return platform;
        }

        /// <summary>
        /// SingleOrDefault gives null for a deleted row, which the take-back tests assert.
        /// </summary>
        static Dictionary<string, object> Row(int entity, int id) { return HostData.Entities[entity].Rows.SingleOrDefault(r => (int)r["ID"] == id); }
        static List<Dictionary<string, object>> Rows(int entity) { return HostData.Entity(entity).Rows; }

        [Fact]
        public void AMatchedLineIsPostedToAReceiptAnAdvanceReceiptADepositAndAnARReceipt()
        {
            var platform = Load();
            string result = (string)platform.Call(Compare, "TransferToJnl", new[] { "[1]" });

            Assert.Contains("生成现金收款单", result);
            // Cash receipt 31 is in the loaded data, so the only other row is the new receipt.
            var cash = Rows(424).Single(r => (int)r["ID"] != 31);
            Assert.Equal(200m, cash["Amount"]);
            Assert.Equal("BK20240530001", cash["TransNo"]);
            Assert.Equal(new DateTime(2024, 5, 30), cash["Date"]);
            Assert.Equal(1, cash["SettleAccountID"]);
            Assert.Equal(1, cash["CurrencyID"]);
            var item = Rows(607).Single(r => (int)r["ID"] == 2);
            // The toll item (entity 607, row 2) points to the new cash receipt and carries its
            // tax.
            Assert.Equal(cash["ID"], item["CashJnlID"]);
            Assert.Equal(11.32m, item["TaxAmount"]);
            // Toll 11 is marked received once the line is posted.
            Assert.Equal(true, Row(601, 11)["Received"]);
            // The match row of entity 2279503 is linked to the new receipt.
            Assert.Equal(cash["ID"], Row(2279503, 1)["CashjnlID"]);

            var pre = Rows(746).Single(r => (int)r["ID"] != 41);
            Assert.Equal(60m, pre["Amount"]);
            Assert.Equal("2024050042", pre["BillNo"]);
            Assert.Equal(3.40m, Rows(922).Single()["TaxAmount"]);
            // The advance receipt sums the tax of its item lines.
            Assert.Equal(3.40m, pre["TaxAmount"]);
            Assert.Equal(6m, pre["TaxRate"]);
            // Deposit 81 and its detail 811 already exist. The new deposit's detail points back at
            // it through ForegiftID.
            var deposit = Rows(468).Single(r => (int)r["ID"] != 81);
            Assert.Equal(40m, deposit["AmountReceived"]);
            Assert.Equal(deposit["ID"], Rows(963).Single(r => (int)r["ID"] != 811)["ForegiftID"]);
            var receipt = Rows(2270132).Single(r => (int)r["ID"] != 51);
            Assert.Equal(50m, receipt["Amount"]);
            // A/R row 61 is paid down to a zero balance.
            Assert.Equal(0m, Row(2279501, 61)["Balance"]);
            Assert.Equal(receipt["ID"], Row(2279506, 1)["RecBillID"]);
            // The posted line moves to CompareStatus 2.
            Assert.Equal(2, Row(2279502, 1)["CompareStatus"]);
        }

        [Fact]
        public void OnlyMatchedLinesWhoseTollsAreStillOpenArePosted()
        {
            var platform = Load();
            string result = (string)platform.Call(Compare, "TransferToJnl", new[] { "[2,3]" });
            Assert.Contains("BK20240530002,付款方韩梅,金额80.00 未完成对账，不能销账", result);
            Assert.Contains("BK20240528001,付款方李雷,金额100.00 已完成销账，不能重复销账", result);

            // The toll was received meanwhile: the line stays matched.
            HostData.Queries[1].Rows[0]["ReceivedAmount"] = 150.0m;
            // Posting now fails because the open amount no longer agrees with the match.
            result = (string)platform.Call(Compare, "TransferToJnl", new[] { "[1]" });
            Assert.Contains("流水号：BK20240530001,对账金额有误，请重新对账", result);
            Assert.Equal(1, Row(2279502, 1)["CompareStatus"]);
            Assert.Equal(false, Row(601, 11)["Received"]);
        }

        /// <summary>
        /// Profile 783 and the AutoCheck flag in entity 2279507 decide the settle type written on
        /// the line and its cash receipt. Source 6 with AutoCheck gives 5. Source 1 gives 6 with
        /// AutoCheck and 5 without.
        /// </summary>
        [Theory]
        [InlineData("6", true, "5")]
        [InlineData("1", true, "6")]
        [InlineData("1", false, "5")]
        public void TheSourceOfTheLinesDecidesTheirSettlementMode(string source, bool autoCheck, string settleType)
        {
            var platform = Load();
            HostData.Profiles["783"] = source;
            Rows(2279507).Add(new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { ["ID"] = 1, ["BankTransferListID"] = "1", ["AutoCheck"] = autoCheck });
            platform.Call(Compare, "TransferToJnl", new[] { "[1]" });
            Assert.Equal(settleType, Row(2279502, 1)["SettleTypeID"].ToString());
            Assert.Equal(settleType, Rows(424).Single(r => (int)r["ID"] != 31)["SettleTypeID"].ToString());
        }

        [Fact]
        public void TakingBackAPostedLineDeletesItsReceiptAndReopensItsTolls()
        {
            var platform = Load();
            // The IDs come in mixed order: 3 is posted, 1 is matched and 2 is unmatched, and each
            // gets its own answer.
            string result = (string)platform.Call(Compare, "CancelTransfer", new[] { "[3,1,2]" });

            Assert.Contains("账单记录BK20240528001,付款方李雷,金额100.00 撤回成功:对账产生的现金收款单31删除成功", result);
            Assert.Contains("BK20240530002,付款方韩梅,金额80.00 未完成对账，不能撤回对账", result);
            Assert.Null(Row(424, 31));
            // Toll 12 goes back to no received amount and is no longer marked received.
            Assert.Equal(0m, Row(601, 12)["ReceivedAmount"]);
            Assert.Equal(false, Row(601, 12)["Received"]);
            Assert.Equal(0, Row(2279502, 3)["CompareStatus"]);
            // A matched line only loses its matches.
            Assert.Equal(0, Row(2279502, 1)["CompareStatus"]);
            Assert.Empty(Rows(2279503));
            Assert.Empty(Rows(2279504));
            Assert.Empty(Rows(2279506).Where(r => (int)r["BankTransferListID"] == 1));
        }

        [Fact]
        public void AnApprovedOrInvoicedReceiptStopsTheTakingBack()
        {
            var platform = Load();
            // A nonzero CheckID counts as approved or transferred and stops the take-back.
            Row(424, 31)["CheckID"] = 7;
            Assert.Contains("对账产生的现金收款单31已审核或传送,不能撤回销账", (string)platform.Call(Compare, "CancelTransfer", new[] { "[3]" }));
            Row(424, 31)["CheckID"] = 0;
            // With CheckID back at 0, an invoice number stops it as well.
            Row(424, 31)["InvoiceNumber"] = "FP001";
            Assert.Contains("已开票,不能撤回销账", (string)platform.Call(Compare, "CancelTransfer", new[] { "[3]" }));
            Assert.NotNull(Row(424, 31));
            // Both refusals leave receipt 31 in place and the line at CompareStatus 2.
            Assert.Equal(2, Row(2279502, 3)["CompareStatus"]);
        }

        [Fact]
        public void AReversedPostingIsTakenBackToUnmatched()
        {
            var platform = Load();
            string result = (string)platform.Call(Compare, "CancelRedFlush", new[] { "[4,1]" });

            Assert.Contains("对账产生的预收单41删除成功", result);
            Assert.Contains("对账产生的收款单51删除成功", result);
            Assert.DoesNotContain("BK20240530001", result);
            Assert.Null(Row(746, 41));
            Assert.Null(Row(2270132, 51));
            // A/R row 62 gets its balance of 30 back, and its received amount is cleared.
            Assert.Equal(30m, Row(2279501, 62)["Balance"]);
            Assert.Equal(0m, Row(2279501, 62)["ReceivedAmount"]);
            Assert.Equal(0, Row(2279502, 4)["CompareStatus"]);
            Assert.Equal(1, Row(2279502, 1)["CompareStatus"]);
        }

        [Fact]
        public void AnInvoicedAdvanceReceiptIsNotTakenBack()
        {
            var platform = Load();
            // An invoice on advance receipt 41 makes the call answer with the refusal alone.
            Row(746, 41)["InvoiceNumber"] = "FP002";
            Assert.Equal("对账产生的预收单41已开票,不能撤回销账", platform.Call(Compare, "CancelRedFlush", new[] { "[4]" }));
            Assert.NotNull(Row(746, 41));
        }

        [Fact]
        public void DepositLinesOfADetailAddToTheirDepositUnlessItIsApproved()
        {
            var platform = Load();
            var line = Row(2279504, 1);
            // Pointing the deposit line at deposit 81 and detail 811 makes CreateForegift add to
            // them instead of making a new deposit.
            line["ForegiftID"] = 81;
            line["ForgiftDetailID"] = 811;
            var compare = (BankTransferCompareData)platform.Create(Compare);

            // The rows are read only after platform.Context.SaveChanges writes what CreateForegift
            // changed.
            string result = compare.CreateForegift(platform.Bill(2279502, 1));
            platform.Context.SaveChanges();

            Assert.Contains("金额40.0 保证金单：81", result);
            // The line's 40 is added to 200, giving 240 on both the deposit and its detail, and no
            // deposit is added.
            Assert.Equal(240m, Row(468, 81)["AmountReceived"]);
            Assert.Equal(240m, Row(963, 811)["Amount"]);
            Assert.Single(Rows(468));

            // With CheckId set, the deposit counts as approved, so the second call fails.
            Row(468, 81)["CheckId"] = 3;
            result = compare.CreateForegift(platform.Bill(2279502, 1));
            Assert.Contains("已审核或传送，销账失败", result);
        }

        [Fact]
        public void WithoutProfile945EveryDepositLineMakesANewDeposit()
        {
            var platform = Load();
            HostData.Profiles.Remove("945");
            Row(2279504, 1)["ForegiftID"] = 81;
            Row(2279504, 1)["ForgiftDetailID"] = 811;
            var compare = (BankTransferCompareData)platform.Create(Compare);
            compare.CreateForegift(platform.Bill(2279502, 1));
            platform.Context.SaveChanges();
            // A second deposit is made, and deposit 81 keeps its 200.
            Assert.Equal(2, Rows(468).Count);
            Assert.Equal(200m, Row(468, 81)["AmountReceived"]);
        }
    }
}
