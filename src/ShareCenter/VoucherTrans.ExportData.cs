using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Jallevex.Common.Enum;
using Jallevex.Core;
using Jallevex.Runtime.BusiLogic;

namespace Jallevex.ExtendPort.Data.ShareCenter
{
    public partial class VoucherTrans : RuntimeBusiLogic
    {
        /// <summary>
        /// Summary tags of a voucher summary template and the source column each one takes its
        /// value from; a tag whose column the rows lack stays as written.
        /// </summary>
        static readonly KeyValuePair<string, string>[] AbstractTags =
        {
            new KeyValuePair<string, string>("[组织机构]", "OrgName"),
            new KeyValuePair<string, string>("[单号]", "BillNo"),
            new KeyValuePair<string, string>("[客户]", "CustomerName"),
            new KeyValuePair<string, string>("[管理区]", "CommunityName"),
            new KeyValuePair<string, string>("[管理区代码]", "CommunityNumber"),
            new KeyValuePair<string, string>("[楼宇]", "BuildName"),
            new KeyValuePair<string, string>("[房间]", "HouseNumber"),
            new KeyValuePair<string, string>("[收费项目]", "TollItemName"),
            new KeyValuePair<string, string>("[收费项目代码]", "TollItemNumber"),
            new KeyValuePair<string, string>("[结算方式]", "SettleTypeName"),
            new KeyValuePair<string, string>("[结算账号]", "SettleAccountName"),
            new KeyValuePair<string, string>("[交易号]", "TransNo"),
            new KeyValuePair<string, string>("[银行流水号]", "TransNo"),
            new KeyValuePair<string, string>("[发票号]", "InvoiceNumber"),
            new KeyValuePair<string, string>("[制单人]", "PreparerName"),
            new KeyValuePair<string, string>("[备注]", "Description"),
            new KeyValuePair<string, string>("[年度]", "Year"),
        };

        /// <summary>
        /// Fills a summary template (the Model of a summary rule) from the source row: each tag is
        /// replaced by the row's value, [日期] by its date as yyyy-MM-dd and [期间] by its year
        /// and month as yyyyMM.
        /// </summary>
        protected string GetAbStractInfo(DataRow row, string model)
        {
            string text = model ?? "";
            DataColumnCollection columns = row.Table.Columns;
            foreach (var tag in AbstractTags)
            {
                if (columns.Contains(tag.Value))
                    text = text.Replace(tag.Key, Convert.ToString(BaseFunc.isNull(row[tag.Value], "")).Trim());
            }
            if (columns.Contains("Date") && row["Date"] != DBNull.Value)
                text = text.Replace("[日期]", Convert.ToDateTime(row["Date"]).ToString("yyyy-MM-dd"));
            if (columns.Contains("Year") && columns.Contains("Month") && row["Year"] != DBNull.Value && row["Month"] != DBNull.Value)
                text = text.Replace("[期间]", string.Format("{0:0000}{1:00}", Convert.ToInt32(row["Year"]), Convert.ToInt32(row["Month"])));
            return text;
        }

        /// <summary>
        /// Whether the platform's customers carry an income confirmation rule (the column
        /// TollConfirmRuleID of the customer entity 228); read once for the process.
        /// </summary>
        protected static bool isTollConfirm(ObjectContext objContext)
        {
            if (_TollConfirm < 0)
            {
                _TollConfirm = Common.isExistEntityCol(objContext, 228, "TollConfirmRuleID") ? 1 : 0;
            }
            return _TollConfirm == 1;
        }

        /// <summary>
        /// Filter on the income confirmation rule of a bill's customer (the organisation's when the
        /// customer has none, rule 2 meaning income on collection). From the month of
        /// UseConfirmDate on, receivable vouchers leave out the bills confirmed on collection, and
        /// receipt vouchers (isJnl) take only those, since their income is posted from the
        /// receipt. Before that month, or without confirmation rules, nothing is filtered.
        /// </summary>
        protected string GetTollConfirmFilter(DateTime dtBegin, bool isJnl, DateTime UseConfirmDate)
        {
            if (!isTollConfirm(Context) || UseConfirmDate.Year <= 1799 || dtBegin < new DateTime(UseConfirmDate.Year, UseConfirmDate.Month, 1))
            {
                return "";
            }
            return string.Format(" and (Case when c.TollConfirmRuleID=0 then f.TollConfirmRuleID else c.TollConfirmRuleID end){0}{1} ",
                isJnl ? "=" : "<>", EnumDataEntity.BaseBill.EnumBillTollConfirmRule.ReceivableAccountsCollectedMode);
        }

        /// <summary>
        /// Puts the source rows into voucher groups and records the bills of each group. Rows of a
        /// group share their bill type and each dimension the export rule names (day, month,
        /// settle account, bill, bank transaction number, organisation, community, building,
        /// house, customer, settle type); without a rule every bill is a group of its own, named
        /// "BillType_ID". GroupID holds each row's group, and dicRefKey maps the group to its bill
        /// IDs by bill type.
        /// </summary>
        protected void HandlerSourceData(DataTable dt, VoucherExportRule exportRule, ref Dictionary<string, Dictionary<int, List<int>>> dicRefKey)
        {
            if (dt == null)
            {
                return;
            }
            if (dicRefKey == null)
            {
                dicRefKey = new Dictionary<string, Dictionary<int, List<int>>>();
            }

            List<string> groups = new List<string>();
            Dictionary<string, string> groupIDs = new Dictionary<string, string>();
            foreach (DataRow row in dt.Rows)
            {
                if (exportRule == null)
                {
                    groups.Add(Convert.ToString(row["BillType"]) + "_" + Convert.ToString(row["ID"]));
                    continue;
                }
                string key = GroupKey(row, exportRule);
                if (!groupIDs.ContainsKey(key))
                {
                    groupIDs[key] = Guid.NewGuid().ToString("N");
                }
                groups.Add(groupIDs[key]);
            }

            // The column may come as an expression column (BillType_ID); it becomes a plain one so
            // that each row keeps its group when tables are merged.
            if (!dt.Columns.Contains("GroupID"))
            {
                dt.Columns.Add("GroupID", typeof(string));
            }
            DataColumn groupColumn = dt.Columns["GroupID"];
            groupColumn.Expression = "";
            groupColumn.ReadOnly = false;

            for (int i = 0; i < dt.Rows.Count; i++)
            {
                DataRow row = dt.Rows[i];
                row["GroupID"] = groups[i];
                if (!dicRefKey.ContainsKey(groups[i]))
                {
                    dicRefKey[groups[i]] = new Dictionary<int, List<int>>();
                }
                int billType = Convert.ToInt32(row["BillType"]);
                if (!dicRefKey[groups[i]].ContainsKey(billType))
                {
                    dicRefKey[groups[i]][billType] = new List<int>();
                }
                int id = Convert.ToInt32(row["ID"]);
                if (!dicRefKey[groups[i]][billType].Contains(id))
                {
                    dicRefKey[groups[i]][billType].Add(id);
                }
            }
        }

        /// <summary>The values of the row that the export rule groups by, after its bill type.</summary>
        static string GroupKey(DataRow row, VoucherExportRule rule)
        {
            List<string> parts = new List<string> { Convert.ToString(row["BillType"]) };
            Action<bool, string> add = (on, column) =>
            {
                if (on && row.Table.Columns.Contains(column))
                {
                    parts.Add(Convert.ToString(row[column]));
                }
            };
            if (rule.IsDay && row.Table.Columns.Contains("Date") && row["Date"] != DBNull.Value)
            {
                parts.Add(Convert.ToDateTime(row["Date"]).ToString("yyyy-MM-dd"));
            }
            add(rule.IsMonth, "Year");
            add(rule.IsMonth, "Month");
            add(rule.IsSettleAccount, "SettleAccountID");
            add(rule.IsBill, "ID");
            add(rule.IsBankTranNum, "TransNo");
            add(rule.IsOrg, "OrgID");
            add(rule.IsCommunity, "CommunityID");
            add(rule.IsBuild, "BuildID");
            add(rule.IsHouse, "HouseID");
            add(rule.IsCustomer, "CustomerID");
            add(rule.IsSettleType, "SettleTypeID");
            return string.Join("\u000B", parts);
        }

        /// <summary>
        /// The voucher source rows of the organisation's current PMS period for the bills given by
        /// entity: receivables (601 fixed, 602 meter, 604 one-off bills), the toll items of cash
        /// (424) and bank (425) receipts, of prepayment offsets (746), fee adjustments (2271133)
        /// and reissued prepayment invoices (2275112); with isLateFee, the late fees of cash,
        /// bank and prepayment receipts. A null ID list takes every bill of that entity. Null when
        /// no entity given has source rows.
        /// </summary>
        private DataTable GetVoucherExoprtData(Dictionary<int, List<int>> lsBill, int OrgID, DateTime UseConfirmDate, bool isLateFee)
        {
            DateTime dt = BaseFunc.GetCurPeriodBeginDate(Context, OrgID, "PMS");
            DateTime dtEnd = dt.AddMonths(1);
            List<string> lsSql = new List<string>();
            if (lsBill != null)
            {
                foreach (KeyValuePair<int, List<int>> kp in lsBill)
                {
                    if (isLateFee)
                    {
                        switch (kp.Key)
                        {
                            case 424:
                            case 425:
                                lsSql.Add(JnlGeneralTollLateFeeToSql(kp.Key, kp.Value, OrgID, dt, dtEnd));
                                lsSql.Add(JnlMeterTollLateFeeToSql(kp.Key, kp.Value, OrgID, dt, dtEnd));
                                lsSql.Add(JnlTempTollLateFeeToSql(kp.Key, kp.Value, OrgID, dt, dtEnd));
                                break;
                            case 746:
                                lsSql.Add(PreJnlGeneralTollLateFeeToSql(kp.Value, OrgID, dt, dtEnd));
                                lsSql.Add(PreJnlMeterTollLateFeeToSql(kp.Value, OrgID, dt, dtEnd));
                                lsSql.Add(PreJnlTempTollLateFeeToSql(kp.Value, OrgID, dt, dtEnd));
                                break;
                        }
                        continue;
                    }
                    switch (kp.Key)
                    {
                        case 601:
                            lsSql.Add(GenerateTollToSql(kp.Value, OrgID, dt, dtEnd, UseConfirmDate));
                            break;
                        case 602:
                            lsSql.Add(MeterTollToSql(kp.Value, OrgID, dt, dtEnd, UseConfirmDate));
                            break;
                        case 604:
                            lsSql.Add(TempTollToSql(kp.Value, OrgID, dt, dtEnd, UseConfirmDate));
                            break;
                        case 424:
                            lsSql.Add(CashJnlGeneralTollToSql(kp.Value, OrgID, dt, dtEnd, UseConfirmDate));
                            lsSql.Add(CashJnlMeterTollToSql(kp.Value, OrgID, dt, dtEnd, UseConfirmDate));
                            lsSql.Add(CashJnlTempTollToSql(kp.Value, OrgID, dt, dtEnd, UseConfirmDate));
                            break;
                        case 425:
                            lsSql.Add(BankJnlGeneralTollToSql(kp.Value, OrgID, dt, dtEnd, UseConfirmDate));
                            lsSql.Add(BankJnlMeterTollToSql(kp.Value, OrgID, dt, dtEnd, UseConfirmDate));
                            lsSql.Add(BankJnlTempTollToSql(kp.Value, OrgID, dt, dtEnd, UseConfirmDate));
                            break;
                        case 746:
                            lsSql.Add(PreJnlGeneralTollToSql(kp.Value, OrgID, dt, dtEnd));
                            lsSql.Add(PreJnlMeterTollToSql(kp.Value, OrgID, dt, dtEnd));
                            lsSql.Add(PreJnlTempTollToSql(kp.Value, OrgID, dt, dtEnd));
                            break;
                        case 2271133:
                            lsSql.Add(GeneralTollAdjustToSql(kp.Value, OrgID, dt, dtEnd));
                            lsSql.Add(MeterTollAdjustToSql(kp.Value, OrgID, dt, dtEnd));
                            lsSql.Add(TempTollAdjustToSql(kp.Value, OrgID, dt, dtEnd));
                            break;
                        case 2275112:
                            lsSql.Add(PatchUpSql(kp.Value, OrgID, dt, dtEnd));
                            break;
                    }
                }
            }
            return GetUnionData(lsSql);
        }

        /// <summary>
        /// The receivables (601, 602, 604) given for the toll voucher, with no date window: every
        /// bill lands in the organisation's current PMS period. Null when no such entity is given.
        /// </summary>
        private DataTable GetTollVoucherExoprtData(Dictionary<int, List<int>> lsBill, int OrgID)
        {
            DateTime dt = BaseFunc.GetCurPeriodBeginDate(Context, OrgID, "PMS");
            List<string> lsSql = new List<string>();
            if (lsBill != null)
            {
                foreach (KeyValuePair<int, List<int>> kp in lsBill)
                {
                    switch (kp.Key)
                    {
                        case 601:
                            lsSql.Add(PreGenerateTollToSql(kp.Value, OrgID, dt));
                            break;
                        case 602:
                            lsSql.Add(PreMeterTollToSql(kp.Value, OrgID, dt));
                            break;
                        case 604:
                            lsSql.Add(PreTempTollToSql(kp.Value, OrgID, dt));
                            break;
                    }
                }
            }
            return GetUnionData(lsSql);
        }

        /// <summary>The rows of the statements joined by UNION ALL, read through the year-split views; null when there is no statement.</summary>
        private DataTable GetUnionData(List<string> lsSql)
        {
            return lsSql.Count > 0 ? GetData(Context, BaseFunc.GetViewSql(Context, string.Join(" UNION ALL ", lsSql))) : null;
        }
    }
}
