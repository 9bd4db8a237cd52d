/*
 * Builds accounting vouchers (VoucherBill objects holding debit and credit VoucherEntry lines)
 * from business-bill rows, driven by a voucher template entity. The constructors store the
 * context, organization, template and bill set, then GetMap loads the template's entry
 * definitions, accounts, item rules, total types, user rules and currencies into shared protected
 * fields. GetVoucher() or GetVoucherEx() runs the virtual SQL methods, fetches per-bill account
 * mappings and related base-data tables, and passes them to GetVoucher(DataTable, ...), which
 * groups rows by a total key into one voucher per group. Each group goes through
 * GetVoucher(DataRow[], ...), which fills the header, applies entry filters and per-bill
 * deduplication, and calls GetEntry to merge amounts into entries. CheckEntrys then rounds the
 * entries and balances them. Many steps are virtual methods that return empty values in this
 * class, so subclasses supply the SQL, abstracts and header columns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Linq;

using Jallevex.Core;
using Jallevex.MetaData;
using Jallevex.Framework;
using Jallevex.Core.Qualifiers;
using Jallevex.Common.Enum;
using Jallevex.Common.Voucher;


namespace Jallevex.ExtendPort.Data.VoucherData
{

    /// <summary>
    ///  生成凭证
    /// </summary>
    public class VoucherBase
    {

        #region 字段/属性

        /// <summary>
        /// 模板业务对象
        /// </summary>
        protected EntityObject eoTemplate;
        /// <summary>
        /// 业务类型对象
        /// </summary>
        protected EntityObject eoBiz;
        /// <summary>
        /// 对象上下文
        /// </summary>
        protected ObjectContext objContext;

        /// <summary>
        /// Fallback organization. GetVoucher(DataRow[], ...) uses it when a row's OrganizationID is
        /// 0. GetBaseDataAccount also puts it into the hierarchy subquery, so account mappings
        /// resolve against this organization and its parents.
        /// </summary>
        protected int OrgID;

        /// <summary>
        /// Taken in both constructors from the template's VoucherBizTypeID related object and
        /// copied onto every voucher. When it is 0, GetVoucher(DataRow[], ...) records bills per
        /// row EntityID in the voucher's lsBills.
        /// </summary>
        protected int EntityID;

        /// <summary>
        /// 借贷是否与单据一致
        /// </summary>
        public bool IsNeedCheck = true;

        /// <summary>
        /// 是否用核销日期取期间
        /// </summary>
        protected bool PeridFromCheckDate;
        /// <summary>
        /// 是否多币别
        /// </summary>
        protected bool isCurrency;
        /// <summary>
        /// 单据集合
        /// </summary>
        protected ArrayList arrBills = new ArrayList();

        /// <summary>
        /// Bill IDs grouped by entity ID, supplied by the second constructor. The first constructor
        /// leaves this dictionary empty and fills arrBills instead.
        /// </summary>
        protected Dictionary<int, List<int>> lsBills = new Dictionary<int, List<int>>();

        /// <summary>
        /// 凭证科目与基础数据科目关系集合
        /// </summary>
        protected Hashtable htMap = new Hashtable();
        /// <summary>
        /// 会计科目实体对象
        /// </summary>
        protected EntityObjectList eolAccount = new EntityObjectList();
        /// <summary>
        /// 辅助项实体对象
        /// </summary>
        protected EntityObjectList eolItem = new EntityObjectList();
        /// <summary>
        /// 凭证分录实体对象
        /// </summary>
        protected EntityObjectList eolVoucherEntry = new EntityObjectList();
        /// <summary>
        /// 基础数据科目关联关系实体对象
        /// </summary>
        protected EntityObjectList eolBaseDataAct = new EntityObjectList();
        /// <summary>
        /// 相关基础数据实体对象
        /// </summary>
        protected EntityObjectList eolEntityRelated = new EntityObjectList();
        /// <summary>
        /// 辅助项扩展项规则
        /// </summary>
        protected EntityObjectList eolItemRule = new EntityObjectList();
        /// <summary>
        /// 相关基础数据字段头集合
        /// </summary>
        protected Dictionary<int, string> EntityHeader = new Dictionary<int, string>();
        /// <summary>
        /// 相关基础数据表名称集合
        /// </summary>
        protected Dictionary<int, string> EntityTable = new Dictionary<int, string>();
        /// <summary>
        /// 相关基础数据字段集合
        /// </summary>
        protected Dictionary<int, string> EntityCol = new Dictionary<int, string>();
        /// <summary>
        /// 用户规则对象
        /// </summary>
        protected EntityObjectList eolUser = new EntityObjectList();
        /// <summary>
        /// 币别对象
        /// </summary>
        protected EntityObjectList eolCurrency = new EntityObjectList();
        /// <summary>
        /// 汇总类别对象
        /// </summary>
        protected EntityObjectList eolTotalType = new EntityObjectList();
        /// <summary>
        /// 默认凭证币别
        /// </summary>
        protected string Currency = "";
        /// <summary>
        /// 区分单据是否生成凭证分录
        /// </summary>
        protected List<string> lstDistinctBills = new List<string>();
        /// <summary>
        /// 凭证分录显示规则
        /// </summary>
        protected Dictionary<int, KeyValuePair<KeyValuePair<string,bool>, List<int>>> dicEntryFilter;
        /// <summary>
        /// 凭证分录单据字段显示规则
        /// </summary>
        protected Dictionary<int, List<VoucherFieldFilter>> DicEntryFieldFilter = new Dictionary<int, List<VoucherFieldFilter>>();
        /// <summary>
        /// 是否是反冲生成凭证 
        /// </summary>
        protected bool IsCancel;
        /// <summary>The voucher builders' error log (logs/VoucherLog.log).</summary>
        protected VoucherLog log = new VoucherLog();
        #endregion

        #region 构造函数

        /// <summary>
        /// Bill-list constructor. The assignments must come before GetMap, because GetMap and the
        /// EntityID lookup both read eoTemplate.
        /// </summary>
        public VoucherBase(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, ArrayList _arrBills)
        {
            this.objContext = _objContext;
            this.eoTemplate = _eoTemplate;
            this.OrgID = _OrgID;
            this.arrBills = _arrBills;
            // Throws if the template has no VoucherBizTypeID related object, because GetProperty
            // is called on the result directly.
            this.EntityID = Convert.ToInt32(((eoTemplate.GetRelatedObject("VoucherBizTypeID"))).GetProperty("EntityID"));
            // Loads every template-derived list in one pass. Later calls such as GetAccountSelect,
            // GetItem and GetVoucher rely on these fields being filled here.
            GetMap();
        }
        /// <summary>
        /// Same as the first constructor except that the bills arrive grouped by entity ID in
        /// lsBills, and arrBills stays empty.
        /// </summary>
        public VoucherBase(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate,Dictionary<int, List<int>> _lsBills)
        {
            this.objContext = _objContext;
            this.eoTemplate = _eoTemplate;
            this.OrgID = _OrgID;
            this.lsBills = _lsBills;
            this.EntityID = Convert.ToInt32(((eoTemplate.GetRelatedObject("VoucherBizTypeID"))).GetProperty("EntityID"));
            GetMap();
        }
        /// <summary>
        /// 获取反冲单据信息
        /// </summary>
        public void GetCancelBills()
        {
            // Runs the SQL from GetCacelSql and takes column 0 of each result row as a bill ID.
            // arrBills is replaced even when the query returns nothing, so it ends up empty in
            // that case.
            ArrayList arr = new ArrayList();
            NativeQueryCommand cmd = new NativeQueryCommand();
            cmd.CommandText = GetCacelSql();
            DataTable dt = objContext.GetDataTableFromDataStore(cmd);
            if (dt.Rows.Count > 0)
            {
                // IsCancel is only ever set to true here, never back to false. Once any cancel
                // rows are found, every later GetEntry call swaps debit and credit.
                this.IsCancel = true;

                foreach (DataRow dr in dt.Rows)
                {
                    arr.Add(dr[0]);
                }

            }
            arrBills = arr;
        }

        /// <summary>
        /// 反冲生成凭证时获取原单sql
        /// </summary>
        /// <returns></returns>
        protected virtual string GetCacelSql()
        {
            // Virtual; GetCancelBills reads the first column of this query's result as the bill
            // ID.
            return "";
        }
        /// <summary>
        /// 字段(科目、辅助项)字段映射
        /// </summary>
        protected void GetMap()
        {
            // The business-type object is cached in eoBiz. Its child list 2274475 becomes
            // eolEntityRelated, which GetItem walks to fetch related base-data tables.
            eoBiz = eoTemplate.GetRelatedObject("VoucherBizTypeID");
            eolEntityRelated = eoBiz.GetChildEntityObjects(2274475);
            Hashtable htCol = new Hashtable();
            eolVoucherEntry = eoTemplate.GetChildEntityObjects(2274489);
            foreach (EntityObject item in eolVoucherEntry)
            {
                // A single hashtable dedupes three kinds of related objects. The prefixes b, c and
                // d keep equal primary keys of different kinds apart: base-data type 5 is stored
                // as "b5" and account 5 as "c5", so neither blocks the other.
                if (item.GetRelatedObject("BaseDataActTypeID") != null && !htCol.ContainsKey("b" + item.GetRelatedObject("BaseDataActTypeID").PrimaryKeyValue.ToString()))
                {
                    this.eolBaseDataAct.Add(item.GetRelatedObject("BaseDataActTypeID"));
                    htCol["b" + item.GetRelatedObject("BaseDataActTypeID").PrimaryKeyValue.ToString()] = null;
                }
                if (item.GetRelatedObject("zsVoucherAccountIDID") != null && !htCol.ContainsKey("c" + item.GetRelatedObject("zsVoucherAccountIDID").PrimaryKeyValue.ToString()))
                {
                    this.eolAccount.Add(item.GetRelatedObject("zsVoucherAccountIDID"));
                    htCol["c" + item.GetRelatedObject("zsVoucherAccountIDID").PrimaryKeyValue.ToString()] = null;
                }
                if (item.GetRelatedObject("VoucherItemRuleID") != null && !htCol.ContainsKey("d" + item.GetRelatedObject("VoucherItemRuleID").PrimaryKeyValue.ToString()))
                {
                    this.eolItem.Add(item.GetRelatedObject("VoucherItemRuleID"));
                    htCol["d" + item.GetRelatedObject("VoucherItemRuleID").PrimaryKeyValue.ToString()] = null;

                }
            }
            // eolVoucherEntry is fetched again after the loop, and every later method reads entry
            // definitions from this list.
            eolVoucherEntry = eoTemplate.GetChildEntityObjects(2274489);
            eolTotalType = eoTemplate.GetChildEntityObjects(2274491);
            eolUser = eoTemplate.GetChildEntityObjects(2274495);
            eolCurrency = eoTemplate.GetChildEntityObjects(2274504);
            // Default voucher currency. GetEntry uses it for every entry unless a row's CurrencyID
            // is greater than 1 and matches a row in eolCurrency.
            Currency = eoTemplate.GetProperty("Currency").ToString();
            // Runs last, so an override can see the loaded lists. It fills EntityHeader,
            // EntityTable and EntityCol; in this class it does nothing, so those dictionaries stay
            // empty.
            SetRelatedEntityHeader();
        }
        /// <summary>
        /// 会计科目头部关联关系
        /// </summary>
        protected virtual string GetAccountSelect()
        {
            // Builds a SELECT-list fragment with one line per distinct account. Each line starts
            // with a comma so it can follow existing columns. An account with an entity and an
            // EntityCol becomes an expression from GetActEntityCol; otherwise its Number is a
            // literal. For example, account 7 with Number 1001 and no entity yields ",'1001' as
            // Act7", and GetAccount later reads column Act7.
            StringBuilder sb = new StringBuilder();
            Hashtable ht = new Hashtable();
            foreach (EntityObject eo in eolAccount)
            {
                // The primary key is cast straight to int, so accounts must have integer keys;
                // repeated accounts are emitted once.
                if (!ht.ContainsKey((int)eo.PrimaryKeyValue))
                {
                    ht[(int)eo.PrimaryKeyValue] = 0;
                    if ((int)eo.GetProperty("EntityID") > 0 && eo.GetProperty("EntityCol").ToString() != "")
                    {
                        sb.AppendLine(string.Format(",{0} as Act{1}", GetActEntityCol(eo), eo.PrimaryKeyValue));
                    }
                    else
                    {
                        sb.AppendLine(string.Format(",'{0}' as Act{1}", eo.GetProperty("Number"), eo.PrimaryKeyValue));
                    }
                }
            }
            return sb.ToString();
        }
        /// <summary>
        /// 辅助项头部关联关系
        /// </summary>
        protected virtual string GetItemSelect()
        {
            // For each distinct item rule, emits columns for its child items (2274480): a literal
            // ItemClass{id}, plus ItemNumber{id} and ItemName{id}. Those two come from
            // GetItemEntityCol when the item has an entity and a NumberCol, and are literals
            // otherwise. For example, item 12 with class DEPT, NumberCol 01 and NameCol Admin
            // yields ",'DEPT' as ItemClass12" and ",'01' as ItemNumber12,'Admin' as ItemName12".
            // GetItems and SetTaxAmount6 read these names back.
            StringBuilder sb = new StringBuilder();
            Hashtable ht = new Hashtable();
            foreach (EntityObject eo in eolItem)
            {
                if (!ht.ContainsKey((int)eo.PrimaryKeyValue))
                {
                    ht[(int)eo.PrimaryKeyValue] = 0;
                    EntityObjectList itemc = eo.GetChildEntityObjects(2274480);
                    foreach (EntityObject eoi in itemc)
                    {
                        sb.AppendLine(string.Format(",'{0}' as ItemClass{1}", eoi.GetProperty("ClassName"), eoi.PrimaryKeyValue));
                        if ((int)eoi.GetProperty("EntityID") > 0 && eoi.GetProperty("NumberCol").ToString() != "")
                        {
                            sb.AppendLine(string.Format(",{0} as ItemNumber{1},{2} as ItemName{1}", GetItemEntityCol(eoi, true), eoi.PrimaryKeyValue, GetItemEntityCol(eoi, false)));
                        }
                        else
                        {
                            sb.AppendLine(string.Format(",'{0}' as ItemNumber{1},'{2}' as ItemName{1}", eoi.GetProperty("NumberCol"), eoi.PrimaryKeyValue, eoi.GetProperty("NameCol")));
                        }
                    }
                }
            }
            return sb.ToString();
        }
        /// <summary>
        /// 对相关关联设置字段头
        /// </summary>
        protected virtual void SetRelatedEntityHeader()
        {
        }
        /// <summary>
        /// 获取辅助项的关联取值
        /// </summary>
        /// <param name="eo">关联的实体</param>
        /// <param name="isNumber">是否取编号</param>
        /// <returns></returns>
        protected virtual string GetItemEntityCol(EntityObject eo, bool isNumber)
        {
            // Chooses NumberCol or NameCol by isNumber. If EntityHeader has an alias for the
            // item's entity, it returns "alias.column". Otherwise it returns the column text
            // itself as a quoted literal with a trailing space, which is still a valid SQL value.
            string col = eo.GetProperty("NumberCol").ToString();
            if (!isNumber)
            {
                col = eo.GetProperty("NameCol").ToString();
            }
            if (EntityHeader.ContainsKey((int)eo.GetProperty("EntityID")))
            {
                return string.Format("{0}.{1}", EntityHeader[(int)eo.GetProperty("EntityID")], col);
            }
            else
            {
                return string.Format("'{0}' ", col);
            }
        }
        /// <summary>
        /// 获取科目的关联取值
        /// </summary>
        /// <param name="eo"></param>
        /// <returns></returns>
        protected virtual string GetActEntityCol(EntityObject eo)
        {
            // Like GetItemEntityCol, but for accounts. Without a header alias it falls back to the
            // account's Number as a literal, not to EntityCol.
            if (EntityHeader.ContainsKey((int)eo.GetProperty("EntityID")))
            {
                return string.Format("{0}.{1}", EntityHeader[(int)eo.GetProperty("EntityID")], eo.GetProperty("EntityCol"));
            }
            else
            {
                return string.Format("'{0}' ", eo.GetProperty("Number"));
            }

        }
        /// <summary>
        /// 取数据SQL
        /// </summary>
        /// <returns></returns>
        protected virtual string GetSql()
        {
            // Virtual data query. GetVoucher() runs it through BaseFunc.GetViewSql. The resulting
            // rows must at least carry the Date, YearPeriod, OrganizationID, BillID and amount
            // columns that the later steps index directly.
            return "";
        }

        /// <summary>
        /// 获取基础资料取科目数据集
        /// </summary>
        /// <returns></returns>
        protected virtual DataSet GetBaseDataAccount(DataTable dt)
        {
            // A null result here makes GetItem return null as well, so templates without base-data
            // account types get no dsItem and leave eolItemRule unloaded.
            if (eolBaseDataAct.Count == 0)
            {
                return null;
            }
            // Builds one query per base-data account type, all sent in one GetDataSetFromDataStore
            // call. Each result table is named act{typeID}, which is the name GetAccount and
            // GetItems look up.
            NativeQueryCommand cmd = new NativeQueryCommand();
            List<NativeQueryCommand> list = new List<NativeQueryCommand>();
            foreach (EntityObject item in eolBaseDataAct)
            {
                cmd = new NativeQueryCommand();
                // The derived table gives OrgID itself Level 100 and each ancestor from
                // jzOrganization_hiberarchy its ParentLevel. Mapping rows are restricted to the
                // bill IDs found in the data, and sorted by Level descending. GetAccount takes the
                // first row per BillID, so a mapping made on OrgID itself beats one on an ancestor
                // whose ParentLevel is below 100.
                cmd.CommandText = string.Format("select h.Level,BillID,Account,VoucherItemRuleID from jzBaseDataActMapData \r\n                "
                    + "a left join (\r\n\t                select {3} as OrgID,100 as Level \r\n\t                union\r\n\t                select ParentID as OrgID,Level=ParentLevel from jzOrganization_hiberarchy where ChildID ={3}\r\n                ) h on a.OrganizationID=h.OrgID\r\n                where BaseDataAccountMapID={0} and BaseDataActTypeID={1} and a.BillID in ({2})"
                    + " and h.OrgID>0\r\n                order by h.Level desc\r\n",
                item.GetProperty("BaseDataAccountMapID"), item.PrimaryKeyValue, GetActBillIDs(dt, (int)item.GetProperty("BaseDataAccountMapID")), OrgID);
                cmd.DataTableName = "act" + item.PrimaryKeyValue;
                list.Add(cmd);
            }
            return objContext.GetDataSetFromDataStore(list);
        }
        /// <summary>
        /// 通过MapID获取对应字段
        /// </summary>
        /// <param name="MapID"></param>
        /// <returns></returns>
        protected virtual string GetFieldNameByMap(int MapID)
        {
            // Translates a map ID into the data-table column that holds the base-data ID for that
            // mapping. Map IDs 18 to 21 all read TollItemID. Any unlisted ID returns an empty
            // string, which GetActBillIDs turns into the IN list "0".
            switch (MapID)
            {
                case 2:
                    return "SettleTypeID";
                case 3:
                    return "OACostCanelTypeID";
                case 7:
                    return "DepartmentID";
                case 8:
                    return "OrganizationID";
                case 10:
                    return "RelatedOrgID";
                case 11:
                    return "BrowAmountTypeID";
                case 12:
                    return "MaterialID";
                case 13:
                    return "MaterialGroupID";
                case 14:
                    return "ContractFormsID";
                case 15:
                    return "ArApContractTypeID";
                case 16:
                    return "ProjectCostTypeID";
                case 17:
                    return "MaterialUseTypeID";
                case 18:
                case 19:
                    return "TollItemID";
                case 20:
                case 21:
                    return "TollItemID";
                case 22:
                    return "IncomeTypeID";
                case 23:
                    return "InvoiceTypeID";
                default:
                    return "";


            }
        }
        /// <summary>
        /// 取得汇总类型数据键值
        /// </summary>
        /// <param name="dr">数据行</param>
        /// <param name="strSelect">选择条件</param>
        /// <returns></returns>
        protected virtual string GetTotalKey(DataRow dr, ref string strSelect)
        {
            // Returns a grouping key for a row and, through strSelect, a DataTable.Select filter
            // that matches every row in the same group. The filter starts as "1=1" so each
            // condition can be appended with " and". Each total type adds "{totalTypeID}_{value}"
            // to the key, and adds "col='value'" (quotes doubled) or "col is null" to the filter.
            // For example, total type 3 on column DeptID with value 9 gives key "3_9" and filter
            // "1=1 and DeptID='9'".
            StringBuilder sb = new StringBuilder();
            strSelect = "1=1";
            if (eolTotalType.Count > 0)
            {
                int aidcount = 0;
                foreach (EntityObject item in eolTotalType)
                {

                    // The AID handling only applies when the table has an AID column and the
                    // template's export type primary key is 13. For all other templates, total
                    // types group rows purely by their columns.
                    if (dr.Table.Columns.Contains("AID") && (int)item.GetRelatedObject("VoucherTemplateID").GetRelatedObject("VoucherExportTypeID").PrimaryKeyValue == 13)
                    {
                        // A usable AID is anything except null, empty, "0" or "S9". Only these
                        // rows count toward aidcount and get the account-entity prefix appended
                        // after the loop.
                        if (dr["AID"] != null && dr["AID"].ToString() != "" && dr["AID"].ToString() != "0" && dr["AID"].ToString()!="S9")
                        {

                            aidcount++;

                            if (sb.ToString() != "")
                            {
                                sb.Append(string.Format("_{0}_{1}", item.PrimaryKeyValue, dr[item.GetRelatedObject("VoucherBizTotalItemID").GetProperty("ColName").ToString().Trim()]));
                            }
                            else
                            {
                                sb.Append(string.Format("{0}_{1}", item.PrimaryKeyValue, dr[item.GetRelatedObject("VoucherBizTotalItemID").GetProperty("ColName").ToString().Trim()]));
                            }

                            object colValue = dr[item.GetRelatedObject("VoucherBizTotalItemID").GetProperty("ColName").ToString().Trim()];
                            strSelect += (colValue == DBNull.Value ? string.Format(" and {0} is null", item.GetRelatedObject("VoucherBizTotalItemID").GetProperty("ColName")) : string.Format(" and {0}='{1}'", item.GetRelatedObject("VoucherBizTotalItemID").GetProperty("ColName"), colValue.ToString().Replace("'", "''")));

                        }
                        else
                        {
                            // Rows without a usable AID put the AID text (or "0") into the key.
                            // "1<>1" makes the filter impossible to satisfy, so the caller records
                            // the key but selects no rows and builds no voucher from it.
                            sb.Append(string.Format("{0}", (dr["AID"].ToString() == "" ? "0" : dr["AID"].ToString())));
                            strSelect += string.Format(" and 1<>1 ");
                        }
                    }
                    else
                    {
                        sb.Append(string.Format("{0}_{1}", item.PrimaryKeyValue, dr[item.GetRelatedObject("VoucherBizTotalItemID").GetProperty("ColName").ToString().Trim()]));
                        object colValue = dr[item.GetRelatedObject("VoucherBizTotalItemID").GetProperty("ColName").ToString().Trim()];
                        strSelect += (colValue == DBNull.Value ? string.Format(" and {0} is null", item.GetRelatedObject("VoucherBizTotalItemID").GetProperty("ColName")) : string.Format(" and {0}='{1}'", item.GetRelatedObject("VoucherBizTotalItemID").GetProperty("ColName"), colValue.ToString().Replace("'", "''")));
                    }


                }
                // Adds the account-entity part of AID, wrapped as "|prefix_", to both the key and
                // the filter. For AID "35_8" the filter gains "'|'+AID like '|35_%'". The leading
                // bar and trailing underscore anchor the prefix, so rows with AIDs such as "135_2"
                // or "350_1" do not join this group.
                if (aidcount > 0)
                {
                    if (sb.ToString() != "")
                    {
                        sb.Append(string.Format("_{0}", "|" + dr["AID"].ToString().Split('_')[0] + "_"));
                    }
                    else
                    {
                        sb.Append(string.Format("{0}", "|" + dr["AID"].ToString().Split('_')[0] + "_"));
                    }
                    strSelect += string.Format(" and '|'+AID like '{0}%'", "|" + dr["AID"].ToString().Split('_')[0] + "_");
                }
            }
            else if (dr.Table.Columns.Contains("AID"))
            {
                if (dr["AID"] != null && dr["AID"].ToString() != "" && dr["AID"].ToString() != "0" && dr["AID"].ToString() != "S9")
                {
                    sb.Append(string.Format("{0}", "|" + dr["AID"].ToString().Split('_')[0] + "_"));
                    strSelect += string.Format(" and '|'+AID like '{0}%'", "|" + dr["AID"].ToString().Split('_')[0] + "_");
                }
                else if (dr["AID"].ToString() != "S9")
                {
                    sb.Append(string.Format("{0}", (dr["AID"].ToString() == "" ? "0" : dr["AID"].ToString())));
                    strSelect += string.Format(" and 1<>1 ");
                }

            }
            return sb.ToString();
        }
        /// <summary>
        /// 根据MapID取得单据
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="mapID"></param>
        /// <returns></returns>
        protected virtual string GetActBillIDs(DataTable dt, int mapID)
        {
            // Returns the distinct values of the mapped column, with nulls as 0, joined by commas
            // for a SQL IN list. For example, TollItemID values 4, 4 and null give "4,0". An
            // unmapped ID returns "0", so the query matches no bill.
            ArrayList arlBillIDs = new ArrayList();
            string fieldName = GetFieldNameByMap(mapID);
            if (fieldName == "")
            {
                return "0";
            }
            foreach (DataRow dr in dt.Rows)
            {
                if (!arlBillIDs.Contains(BaseFunc.isNull(dr[fieldName], 0).ToString()))
                {
                    arlBillIDs.Add(BaseFunc.isNull(dr[fieldName], 0).ToString());
                }
            }
            return string.Join(",", arlBillIDs.ToArray());
        }
        /// <summary>
        /// 获取计费期间
        /// </summary>
        /// <param name="sdt"></param>
        /// <returns></returns>
        public string getChargePeriod(DataTable sdt, int TollItemID, int CustomerID)
        {
            // Describes the charge periods of one customer and toll item as bracketed ranges in
            // yyyy-MM-dd form, such as "[start]-[end]" or "[s1]-[e2],[s3]-[e3]". Matching rows are
            // sorted by CalcStartDate. Any exception is swallowed, returning whatever text was
            // built so far. No matching rows, a null table or a TollItemID of 0 all give an empty
            // string.
            StringBuilder sb = new StringBuilder();
            try
            {
                if (sdt != null && sdt.Rows.Count > 0 && TollItemID > 0)
                {
                    // The customer and toll-item IDs are concatenated into the filter as numbers,
                    // so both columns must exist in sdt.
                    var countdt = sdt.Select("CustomerID=" + CustomerID + " and TollItemID=" + TollItemID).OrderBy(p => Convert.ToDateTime(p["CalcStartDate"])).ToArray();
                    if (countdt.Count() == 1)
                    {
                        sb.Append(string.Format("[" + Convert.ToDateTime(countdt[0]["CalcStartDate"]).ToString("yyyy-MM-dd") + "]"));
                        sb.Append(string.Format("-[" + Convert.ToDateTime(countdt[0]["CalcEndDate"]).ToString("yyyy-MM-dd") + "]"));
                    }
                    else
                    {
                        // Multi-row walk. The first row opens the text with its start date and
                        // becomes the remembered period. Each later row is compared with the
                        // remembered start and end. A middle row that repeats the remembered
                        // period is skipped. A middle row whose start is at least one whole day
                        // away from the remembered end closes the current range and opens a new
                        // one. Otherwise the range silently extends to the new row.
                        string sstr = "";
                        string estr = "";
                        int i = 0;
                        foreach (var dr in countdt)
                        {
                            if (i == 0)
                            {
                                sb.Append(string.Format("[" + Convert.ToDateTime(dr["CalcStartDate"]).ToString("yyyy-MM-dd") + "]"));
                                sstr = dr["CalcStartDate"].ToString();
                                estr = dr["CalcEndDate"].ToString();
                            }
                            else
                            {
                                TimeSpan sst = new TimeSpan(Convert.ToDateTime(sstr).Ticks);
                                TimeSpan est = new TimeSpan(Convert.ToDateTime(estr).Ticks);
                                TimeSpan ss = new TimeSpan(Convert.ToDateTime(dr["CalcStartDate"].ToString()).Ticks);
                                TimeSpan es = new TimeSpan(Convert.ToDateTime(dr["CalcEndDate"].ToString()).Ticks);
                                // Duration() makes the gap absolute, so a start one day before the
                                // previous end also counts as a gap. Less than a full day counts
                                // as contiguous.
                                TimeSpan timeSpaneee = est.Subtract(ss).Duration();
                                // The last row always closes the open range with the remembered
                                // end. If it differs from the remembered period, it also adds its
                                // own full range, even when it is contiguous. Example: rows
                                // (s1,e1), (s2,e2), (s3,e3), where s2 falls on e1's day and s3 is
                                // later. The second row only moves the remembered period to
                                // (s2,e2), and the third then writes "-[e2],[s3]-[e3]" after
                                // "[s1]".
                                if (countdt.Count() - 1 == i)
                                {
                                    if (sst == ss && est == es)
                                    {
                                        sb.Append(string.Format("-[" + Convert.ToDateTime(estr).ToString("yyyy-MM-dd") + "]"));
                                    }
                                    else
                                    {
                                        sb.Append(string.Format("-[" + Convert.ToDateTime(estr).ToString("yyyy-MM-dd") + "]"));
                                        sb.Append(string.Format(",[" + Convert.ToDateTime(dr["CalcStartDate"]).ToString("yyyy-MM-dd") + "]"));
                                        sb.Append(string.Format("-[" + Convert.ToDateTime(dr["CalcEndDate"]).ToString("yyyy-MM-dd") + "]"));
                                    }
                                }
                                else
                                {
                                    if (sst == ss && est == es)
                                    {
                                        i++;
                                        continue;
                                    }
                                    else
                                    {
                                        if (timeSpaneee.Days != 0)
                                        {
                                            sb.Append(string.Format("-[" + Convert.ToDateTime(estr).ToString("yyyy-MM-dd") + "]"));
                                            sb.Append(string.Format(",[" + Convert.ToDateTime(dr["CalcStartDate"]).ToString("yyyy-MM-dd") + "]"));
                                        }
                                        // Both contiguous and separated rows move the remembered
                                        // period forward, so the next comparison is against this
                                        // row's end.
                                        sstr = dr["CalcStartDate"].ToString();
                                        estr = dr["CalcEndDate"].ToString();
                                    }
                                }

                            }
                            i++;
                        }
                    }

                }
            }
            catch { }

            return sb.ToString();
        }
        #endregion
        /// <summary>
        /// 获取生成凭证语句集合
        /// </summary>
        /// <returns></returns>
        protected virtual ArrayList GetSqls()
        {
            // Virtual list of data queries. If it returns null or an empty list, GetVoucherEx
            // falls back to the single-query GetVoucher().
            return null;
        }
        /// <summary>
        /// 从数据库读取数据生成凭证
        /// </summary>
        public List<VoucherBill> GetVoucherEx()
        {
            // Multi-query variant of GetVoucher(). Each SQL is wrapped by BaseFunc.GetViewSql and
            // all run in one call. Unlike GetVoucher(), it does not call GetPoundage, and it runs
            // the account and item lookups on the merged table before HandleVoucherData.
            ArrayList arr = GetSqls();
            if (arr == null || arr.Count == 0)
            {
                return GetVoucher();
            }
            try
            {
                List<NativeQueryCommand> lst = new List<NativeQueryCommand>();
                NativeQueryCommand cmd = new NativeQueryCommand();
                foreach (string sql in arr)
                {
                    cmd = new NativeQueryCommand();
                    cmd.CommandText = BaseFunc.GetViewSql(objContext, sql);
                    lst.Add(cmd);
                }
                DataSet ds = objContext.GetDataSetFromDataStore(lst);
                DataTable dt = null;
                // The result tables are merged into the first one. MissingSchemaAction.Add adds
                // columns that exist only in later tables, and earlier rows get nulls for those
                // columns.
                foreach (DataTable item in ds.Tables)
                {
                    if (dt == null)
                    {
                        dt = item;
                    }
                    else
                    {
                        dt.Merge(item, true, MissingSchemaAction.Add);
                    }
                }
                if (dt.Rows.Count > 0)
                {
                    // A CurrencyID column switches on currency conversion in GetEntry. The flag is
                    // never reset, so it stays on for any later call on this instance.
                    if (dt.Columns.Contains("CurrencyID"))
                    {
                        this.isCurrency = true;
                    }
                    DataSet dsAct = GetBaseDataAccount(dt);
                    DataSet dsItem = GetItem(dt, dsAct);
                    dt = HandleVoucherData(dt);
                    return GetVoucher(dt, dsAct, dsItem);

                }
                return null;
            }
            catch (Exception ex)
            {
                // Only the message reaches the caller as a plain Exception; the original stack
                // trace is kept only in the log.
                log.Write(string.Format(" 方法GetVoucher()执行出错：{0}\n\r", ex.Message + ex.StackTrace));
                throw new Exception(string.Format(" 方法GetVoucher()执行出错：{0}", ex.Message));
            }
        }
        /// <summary>
        /// 从数据库读取数据生成凭证
        /// </summary>
        protected virtual DataTable HandleVoucherData(DataTable dt)
        {
            // Virtual post-processing of the fetched table; here it returns the same table
            // unchanged.
            return dt;
        }
        /// <summary>
        /// 从数据库读取数据生成凭证
        /// </summary>
        public List<VoucherBill> GetVoucher()
        {
            // Single-query path: it runs GetSql, lets GetPoundage adjust the rows, then
            // HandleVoucherData, and builds vouchers only when rows remain. It returns null rather
            // than an empty list when there are no rows.
            string sql = GetSql();
            try
            {
                NativeQueryCommand cmd = new NativeQueryCommand();
                cmd.CommandText = BaseFunc.GetViewSql(objContext, sql);
                DataTable dt = objContext.GetDataTableFromDataStore(cmd);
                GetPoundage(dt);
                dt = HandleVoucherData(dt);
                if (dt.Rows.Count > 0)
                {
                    if (dt.Columns.Contains("CurrencyID"))
                    {
                        this.isCurrency = true;
                    }
                    DataSet dsAct = GetBaseDataAccount(dt);
                    DataSet dsItem = GetItem(dt, dsAct);
                   return GetVoucher(dt, dsAct, dsItem);

                }
                return null;
            }
            catch (Exception ex)
            {
                // The log line includes the SQL text; the rethrown exception carries only the
                // message.
                log.Write(string.Format(" 方法GetVoucher()执行出错：{0}\n\rSQL:{1} {2}", ex.Message, sql, ex.StackTrace));
                throw new Exception(string.Format(" 方法GetVoucher()执行出错：{0}", ex.Message));
            }
        }
        /// <summary>
        /// 获取手续费
        /// </summary>
        /// <param name="dt"></param>
        protected virtual void GetPoundage(DataTable dt)
        {
        }
        /// <summary>
        /// 获取辅助项数据集
        /// </summary>
        /// <param name="dt">数据表</param>
        /// <param name="dsAct">科目数据集</param>
        /// <returns></returns>
        protected virtual DataSet GetItem(DataTable dt, DataSet dsAct)
        {
            // Returns null when there is no data or no account dataset. Because GetBaseDataAccount
            // returns null for templates without base-data types, such templates never reach the
            // item-rule loading below.
            if (dt == null || dsAct == null || dt.Rows.Count == 0 || dsAct.Tables.Count == 0)
            {
                return null;
            }
            List<NativeQueryCommand> list = new List<NativeQueryCommand>();
            foreach (EntityObject eo in eolEntityRelated)
            {

                // Only related entities that an override registered in EntityCol are fetched. The
                // row column named there supplies the IDs, with nulls as 0, and EntityTable gives
                // both the queried table and the result table name that GetItemCol later looks up.
                if (EntityCol.ContainsKey((int)eo.GetProperty("EntityID")))
                {
                    ArrayList arrIDs = new ArrayList();

                    foreach (DataRow item in dt.Rows)
                    {
                        if (!arrIDs.Contains(BaseFunc.isNull(item[this.EntityCol[(int)eo.GetProperty("EntityID")]], 0).ToString()))
                        {
                            arrIDs.Add(BaseFunc.isNull(item[this.EntityCol[(int)eo.GetProperty("EntityID")]], 0).ToString());
                        }
                    }
                    if (arrIDs.Count > 0)
                    {
                        NativeQueryCommand cmd = new NativeQueryCommand();
                        cmd.CommandText = string.Format("select * from {0} where id in ({1})", EntityTable[(int)eo.GetProperty("EntityID")], string.Join(",", arrIDs.ToArray()));
                        cmd.DataTableName = this.EntityTable[(int)eo.GetProperty("EntityID")];
                        list.Add(cmd);

                    }
                }
            }
            //辅助项扩展项规则
            ArrayList arr = new ArrayList();
            // Collects the distinct item-rule IDs named by the account-mapping rows and loads
            // those rules from entity 2274479 into eolItemRule. GetItems finds the rule for a
            // mapped account there.
            foreach (DataTable tdt in dsAct.Tables)
            {
                foreach (DataRow drTemp in tdt.Rows)
                {
                    if (!arr.Contains(drTemp["VoucherItemRuleID"].ToString()))
                    {
                        arr.Add(drTemp["VoucherItemRuleID"].ToString());
                    }
                }
            }
            if (arr.Count > 0)
            {
                InValuesQualifier iq = new InValuesQualifier("ID", arr);
                eolItemRule = EntityObjectFactory.GetInstance(this.objContext, 2274479).Find(iq);

            }

            // The dataset exists only if at least one related-entity query was built, so
            // GetItemCol must handle a null dsItem.
            if (list.Count > 0)
            {
                return objContext.GetDataSetFromDataStore(list);
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// 生成凭证
        /// </summary>
        /// <param name="dt">数据表</param>
        /// <param name="dsAct">科目数据集</param>
        /// <param name="dsItem">辅助项数据集</param>
        public virtual List<VoucherBill> GetVoucher(DataTable dt, DataSet dsAct, DataSet dsItem)
        {
            try
            {

                // htBills maps each group key to its Select filter, so every group is built once,
                // from the first row that produces its key.
                Hashtable htBills = new Hashtable();
                List<VoucherBill> list = new List<VoucherBill>();
                #region 设置计费期间
                // Scans entry definitions. Any abstract containing the charge-period placeholder
                // keeps the ChargePeriod column. Every entry with a positive AccountEntityID
                // contributes to both the list and the comma-joined ID string used in the IN query
                // below.
                bool isNeedAccounyEntityCol = false;
                ArrayList arrAccountEntityID = new ArrayList();
                string strAccountEntityID = "";
                foreach (EntityObject dEntry in eolVoucherEntry)
                {
                    if (dEntry.GetProperty("VoucherAbstract").ToString().IndexOf("[计费期间]") >= 0)
                    {
                        isNeedAccounyEntityCol = true;
                    }
                    if (dEntry.EntityMap.GetDataEntityCol("AccountEntityID") != null && dEntry.GetProperty("AccountEntityID") != null && (int)dEntry.GetProperty("AccountEntityID") > 0)
                    {
                        arrAccountEntityID.Add(dEntry.GetProperty("AccountEntityID").ToString());
                        strAccountEntityID += dEntry.GetProperty("AccountEntityID").ToString() + ",";
                    }
                }
                strAccountEntityID = strAccountEntityID.TrimEnd(',');
                // Removing the column means GetVoucher(DataRow[], ...) skips getChargePeriod,
                // because it checks for ChargePeriod before computing it.
                if (!isNeedAccounyEntityCol && dt.Columns.Contains("ChargePeriod"))
                {
                    dt.Columns.Remove("ChargePeriod");
                }
                bool needAID = false;
                // Assigns each row an AID of "{AccountEntityID}_{CostCenterID}" by finding which
                // jzAccountEntityDataSet row lists the row's house. ChildHouseID is fetched as two
                // substrings, split at 4000 characters, and concatenated back in code; the first
                // part is prefixed with a comma.
                if (dt.Columns.Contains("AID") && eolVoucherEntry != null && eolVoucherEntry.Count > 0 && arrAccountEntityID.Count > 0)
                {
                    needAID = true;
                    NativeQueryCommand cmd = new NativeQueryCommand();
                    cmd.CommandText = " select ID,OrganizationID,AccountEntityID,BillID,a as ChildHouseIDA,b as ChildHouseIDB,CostCenterID from (select ID,OrganizationID,AccountEntityID,BillID, ','+substring(ChildHouseID,0,4000)as a,substring(ChildHouseID,4000,20000) as b,CostCenterID from jzAccountEntityDataSet  where AccountEntityID in (" + strAccountEntityID + ")) tab";
                    DataTable fnset = objContext.GetDataTableFromDataStore(cmd);
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        // Wrapping the house ID in commas makes the search match whole IDs only.
                        // For example, ",12," is found in ",5,12,40," but not in ",112,".
                        string houseid = "," + dt.Rows[i]["HouseID"].ToString() + ",";
                        if (fnset != null && fnset.Rows.Count > 0)
                        {
                            // SetTaxAmount6 only reads and writes the table's first row, and it is
                            // called again for every data row while mapping rows exist.
                            SetTaxAmount6(dt, objContext);
                            for (int j = 0; j < fnset.Rows.Count; j++)
                            {
                                bool tollitemid = fnset.Rows[j]["BillID"].ToString() == dt.Rows[i]["TollItemID"].ToString();
                                bool OrganizationID = fnset.Rows[j]["OrganizationID"].ToString() == dt.Rows[i]["OrganizationID"].ToString();
                                // A mapping row applies only when its BillID equals the row's
                                // TollItemID and the organizations match. When several mapping
                                // rows match, the last one wins, because each match overwrites
                                // AID.
                                if (tollitemid && OrganizationID)
                                {
                                    if (fnset.Rows[j]["ChildHouseIDB"] != null && fnset.Rows[j]["ChildHouseIDB"].ToString() != "")
                                    {
                                        if ((fnset.Rows[j]["ChildHouseIDA"].ToString() + fnset.Rows[j]["ChildHouseIDB"].ToString() + ",").IndexOf(houseid) > -1)
                                        {
                                            string AccountEntityID = fnset.Rows[j]["AccountEntityID"].ToString() + "_" + fnset.Rows[j]["CostCenterID"].ToString();
                                            dt.Rows[i]["AID"] = AccountEntityID;
                                        }
                                    }
                                    else
                                    {
                                        if ((fnset.Rows[j]["ChildHouseIDA"].ToString() + ",").IndexOf(houseid) > -1)
                                        {
                                            string AccountEntityID = fnset.Rows[j]["AccountEntityID"].ToString() + "_" + fnset.Rows[j]["CostCenterID"].ToString();
                                            dt.Rows[i]["AID"] = AccountEntityID;
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // When no mapping rows exist at all, every row is marked "S9".
                            // GetTotalKey and GetEntry treat that value as having no usable
                            // account entity.
                            dt.Rows[i]["AID"] = "S9";
                        }
                    }
                }
                // Without mappings the AID column is dropped, so GetTotalKey,
                // GetVoucher(DataRow[], ...) and GetEntry all take their non-AID paths.
                if (!needAID && dt.Columns.Contains("AID"))
                {
                    dt.Columns.Remove("AID");
                }
                #endregion
                string strSelect = "";
                foreach (DataRow drTemp in dt.Rows)
                {

                    // GetTotalKey returns the key and rewrites strSelect as the filter for this
                    // row's group.
                    string key = GetTotalKey(drTemp, ref strSelect);
                    if (!htBills.ContainsKey(key))
                    {
                        htBills[key] = strSelect;
                        DataRow[] drs = dt.Select(strSelect);
                        if (drs.Length != 0)
                        {
                            // A group whose rows produce no entries returns null and is left out,
                            // so the result can be an empty list.
                            VoucherBill bill = GetVoucher(drs, dsAct, dsItem);
                            if (bill != null)
                            {
                                list.Add(bill);
                            }

                        }
                    }
                }
                return list;
            }
            catch (Exception ex)
            {
                log.Write(string.Format("执行GetVoucher(DataTable dt,DataSet dsAct,DataSet dsItem)方法出错：{0}\n\r{1}", ex.Message, ex.StackTrace));
                throw new Exception(string.Format("执行GetVoucher(DataTable dt,DataSet dsAct,DataSet dsItem)方法出错：{0}\n\r{1}", ex.Message, ex.StackTrace));
            }
        }

        /// <summary>
        /// Only acts when row 0 has EntityID 468 or 965 and a TaxAmount6 column exists, and it only
        /// changes row 0. The highest primary key among entity 2274480 objects bounds the scan,
        /// because GetItemSelect names item columns ItemNumber{id}; 100 is the bound when no such
        /// object is found.
        /// </summary>
        public static void SetTaxAmount6(DataTable dt, ObjectContext obj)
        {
            if (dt != null && dt.Columns.Contains("EntityID"))
            {
                if (dt.Rows[0]["EntityID"].ToString() == "468" || dt.Rows[0]["EntityID"].ToString() == "965")
                {
                    if (dt.Columns.Contains("TaxAmount6"))
                    {
                        var LIST = EntityObjectFactory.GetInstance(obj, 2274480).FindAllObjects();
                        int count = 100;
                        EntityObject eobj = null;
                        if (LIST != null)
                        {
                            ((ObjectListBase)LIST).Sort("ID", SortDirection.Desc);
                            eobj = LIST[0];
                        }
                        if (eobj != null)
                        {
                            count = (int)eobj.PrimaryKeyValue;
                        }
                        // Finds the first i whose ItemClass{i} in row 0 is FTAXRATE, treats
                        // ItemNumber{i} as a whole-number percent and returns. For example, Amount
                        // 106 with ItemNumber 6 gives rate 0.06, and when TaxAmount6 is still 0 or
                        // less it becomes 106/1.06*0.06 = 6.00. If the table has a TaxRate column,
                        // it gets "6.00".
                        for (int i = 1; i <= (dt.Columns.Count + count); i++)
                        {
                            if (dt.Columns.Contains("ItemNumber" + i) && dt.Columns.Contains("ItemClass" + i) && dt.Rows[0]["ItemClass" + i].ToString() == "FTAXRATE")
                            {
                                decimal am = Convert.ToDecimal(dt.Rows[0]["Amount"]);
                                double dd = Convert.ToInt32(dt.Rows[0]["ItemNumber" + i].ToString()) / 100.0;
                                if (Convert.ToDecimal(dt.Rows[0]["TaxAmount6"]) <= 0)
                                {
                                    dt.Rows[0]["TaxAmount6"] = Math.Round((double)(am) / (1 + dd) * dd, 2);
                                }
                                if (dt.Columns.Contains("TaxRate"))
                                {
                                    dt.Rows[0]["TaxRate"] = Convert.ToDouble((dt.Rows[0]["ItemNumber" + i])).ToString("0.00");
                                }
                                return;
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// 获取凭证分录显示规则
        /// </summary>
        public virtual void GetEntryFilter()
        {
            // Rebuilds both filter dictionaries from the template's entries. GetVoucher(DataRow[],
            // ...) calls this once per voucher group. If data entity 2275105 is not found, it
            // returns early and leaves the dictionaries as they were.
            DataEntity de = ((DataEntityFactoryBase)new DataEntityFactory(objContext)).FindObject(2275105);
            if (null == de)
            {
                return;
            }
            dicEntryFilter = new Dictionary<int, KeyValuePair<KeyValuePair<string, bool>, List<int>>>();
            DicEntryFieldFilter = new Dictionary<int, List<VoucherFieldFilter>>();
            EntityObjectFactory eof = EntityObjectFactory.GetInstance(objContext, de.EntityID);
            // Include mode fetches related objects with the rule batch, so the
            // GetChildEntityObjects calls below do not query again for each rule.
            eof.BatchFetchMode = BatchFetchMode.Include;
            ArrayList arrRuleIDs = new ArrayList();
            foreach (EntityObject item in eolVoucherEntry)
            {
                // Collects distinct positive VoucherEntryFilterID values; entries with 0 have no
                // display rule.
                if ((int)item.GetProperty("VoucherEntryFilterID") > 0 && !arrRuleIDs.Contains((int)item.GetProperty("VoucherEntryFilterID")))
                {
                    arrRuleIDs.Add((int)item.GetProperty("VoucherEntryFilterID"));
                }
            }
            if (arrRuleIDs.Count > 0)
            {
                InValuesQualifier iq = new InValuesQualifier("ID", arrRuleIDs);
                foreach (EntityObject item in eof.Find(iq))
                {
                    if ((int)item.GetProperty("EntityID") > 0)
                    {
                        // Each rule is stored as ((row column, include flag), bill IDs). ExType 0
                        // means include and anything else means exclude. For an entity
                        // GetFilterKey does not know, the column name is empty, so
                        // GetVoucher(DataRow[], ...) never finds it in a row and ignores the rule.
                        string key = GetFilterKey((int)item.GetProperty("EntityID"));
                        bool Isinclude = (int)item.GetProperty("ExType") == 0?true:false;
                        List<int> lstIDs = new List<int>();
                        foreach (EntityObject item1 in item.GetChildEntityObjects(2275106))
                        {
                            if (!lstIDs.Contains((int)item1.GetProperty("BillID")))
                            {
                                lstIDs.Add((int)item1.GetProperty("BillID"));
                            }
                        }
                        KeyValuePair<string, bool> inkey = new KeyValuePair<string, bool>(key, Isinclude);
                        KeyValuePair<KeyValuePair<string, bool>, List<int>> content = new KeyValuePair<KeyValuePair<string, bool>, List<int>>(inkey, lstIDs);
                        dicEntryFilter.Add((int)item.PrimaryKeyValue, content);
                    }
                    // Field rules are only read when data entity 2275358 is found. Each child
                    // gives a field name, data type, comparison and value, and all of them must
                    // pass in CheckFieldFilter for an entry to be kept.
                    if (((DataEntityFactoryBase)new DataEntityFactory(objContext)).FindObject(2275358) != null)
                    {
                        List<VoucherFieldFilter> lst = new List<VoucherFieldFilter>();
                        foreach (EntityObject item1 in item.GetChildEntityObjects(2275358))
                        {
                            VoucherFieldFilter vff = new VoucherFieldFilter() { 
                                 FieldName=item1.GetRelatedObject("VoucherEntryFitlerFieldListID").GetProperty("FieldName").ToString(),
                                  FieldType=(int)item1.GetRelatedObject("VoucherEntryFitlerFieldListID").GetProperty("FieldDataType"),
                                   CompareType=item1.GetProperty("CompanyType1").ToString(),
                                    FieldValue=item1.GetProperty("FieldValue1").ToString()
                            };
                            lst.Add(vff);

                        }
                        DicEntryFieldFilter.Add((int)item.PrimaryKeyValue, lst);
                    }
                }
            }
        }
        /// <summary>
        /// 获取凭证分录显示规则中的各基础资料关联字段
        /// </summary>
        /// <param name="EntityID"></param>
        /// <returns></returns>
        protected string GetFilterKey(int EntityID)
        {
            // Maps a rule's base-data entity ID to the data-row column holding that ID; other
            // entities map to an empty string.
            switch (EntityID)
            {
                case 409:
                    return "TollItemID";
                case 422:
                    return "SettleTypeID";
                default:
                    return "";
            }
        }

        /// <summary>
        /// 生成凭证
        /// </summary>
        /// <param name="drs">数据行</param>
        /// <param name="dsAct">科目数据集</param>
        /// <param name="dsItem">辅助项数据集</param>
        public virtual VoucherBill GetVoucher(DataRow[] drs, DataSet dsAct, DataSet dsItem)
        {
            try
            {

                // Builds one voucher from the rows of one group. Header values come from the first
                // row and the template; entries are accumulated by GetEntry. The caller guarantees
                // drs is not empty, and CopyToDataTable below relies on that.
                VoucherBill vv = new VoucherBill();
                DateTime dt = DateTime.Now;
                int prid = Convert.ToInt32(drs[0]["YearPeriod"]);
                // With PeridFromCheckDate, the date comes from the first row's CheckDate, or the
                // current time if it is null, and the period becomes year*100+month of that date.
                // If that date is earlier than the row's Date, the code goes back to Date and
                // YearPeriod.
                if (PeridFromCheckDate)
                {

                    if (drs[0]["CheckDate"] != System.DBNull.Value)
                    {
                        dt = Convert.ToDateTime(drs[0]["CheckDate"]);
                    }
                    prid = Convert.ToInt32(string.Format("{0}{1:00}", dt.Year, dt.Month));
                    if (dt < Convert.ToDateTime(drs[0]["Date"]))
                    {
                        dt = Convert.ToDateTime(drs[0]["Date"]);
                        prid = Convert.ToInt32(drs[0]["YearPeriod"]);
                    }
                }
                else
                {
                    dt = Convert.ToDateTime(drs[0]["Date"]);
                }
                vv.VoucherType = this.eoTemplate.GetProperty("VoucherType").ToString();
                vv.CompanyNum = this.eoTemplate.GetProperty("CompanyNum").ToString();
                vv.Date = dt;
                vv.IsHelpItem = (bool)this.eoTemplate.GetProperty("isHelpItem");
                vv.HtEntry = new Hashtable();
                vv.Entrys = new List<VoucherEntry>();
                // A row OrganizationID of 0 falls back to the constructor's OrgID. The result also
                // selects the org-code override below.
                vv.OrgID = Convert.ToInt32(drs[0]["OrganizationID"]) == 0 ? OrgID : Convert.ToInt32(drs[0]["OrganizationID"]);
                // The Consult fields are copied only when the template has a VoucherPortSetID
                // column and related object, and that object has a Consult column.
                if (eoTemplate.EntityMap.GetDataEntityCol("VoucherPortSetID") != null && eoTemplate.GetRelatedObject("VoucherPortSetID") != null && eoTemplate.GetRelatedObject("VoucherPortSetID").EntityMap.GetDataEntityCol("Consult") != null)
                {
                    vv.Consult = eoTemplate.GetRelatedObject("VoucherPortSetID").GetProperty("Consult")?.ToString();
                    vv.ConsultCode1 = eoTemplate.GetRelatedObject("VoucherPortSetID").GetProperty("ConsultCode1")?.ToString();
                    vv.ConsultCode2 = eoTemplate.GetRelatedObject("VoucherPortSetID").GetProperty("ConsultCode2")?.ToString();
                }

                vv.EntityID = EntityID;
                vv.Year = vv.Date.Year;
                vv.Period = prid;
                Guid g = Guid.NewGuid();

                // A new GUID without hyphens, 32 hexadecimal characters, gives each voucher its
                // own reference number.
                string refno = g.ToString().Replace("-", "");
                vv.RefNo = refno;

                #region 选择账套的时候生成凭证时取账套中的编码
                // When data entity 2274564 exists, the template's first row for this organization
                // with a non-empty OrgCode replaces CompanyNum, and its AccountNumber too when
                // that column exists.
                DataEntity de = ((DataEntityFactoryBase)new DataEntityFactory(objContext)).FindObject(2274564);
                EntityObjectList eolcom = new EntityObjectList();
                if (null != de)
                {
                    eolcom = eoTemplate.GetChildEntityObjects(2274564);
                }
                if (eolcom.Count > 0)
                {
                    EntityObject eott = eolcom.FindFirst("OrganizationID={0} and OrgCode!=''", vv.OrgID);
                    if (eott != null)
                    {
                        vv.CompanyNum = eott.GetProperty("OrgCode").ToString();
                        if (eott.EntityMap.GetDataEntityCol("AccountNumber") != null)
                        {
                            vv.AccountNumber = eott.GetProperty("AccountNumber").ToString();
                        }
                    }
                }
                #endregion
                #region 设置创建人等
                // Creator, poster and checker come from the user rule for the current user, or
                // else the first user rule. With no user rules at all, only the creator is set,
                // from the template's DefUser, and poster and checker are blank.
                EntityObject eou = eolUser.FindFirst("SysUserID={0}", objContext.UserID);
                if (eou == null && eolUser.Count > 0)
                {
                    eou = eolUser[0];
                }
                if (eou != null)
                {
                    vv.Creater = eou.GetProperty("Creater").ToString();
                    vv.Poster = eou.GetProperty("Poster").ToString();
                    vv.Checker = eou.GetProperty("Checker").ToString();
                }
                else
                {

                    if (eoTemplate.EntityMap.GetDataEntityCol("DefUser") != null)
                    {
                        vv.Creater = eoTemplate.GetProperty("DefUser").ToString();
                        vv.Poster = "";
                        vv.Checker = "";
                    }

                }
                #endregion

                #region 读取单据

                int bizTypeEntryID = 0;
                //分录显示条件的Dictionary<int, KeyValuePair<KeyValuePair<string,bool>, List<int>>>
                //structure:
                //  key=分录ID;
                //  value=KeyValuePair<key,value>;
                //      key=KeyValuePair<key,value>
                //          key=分录显示基础资料字段（TollItemID、SettleTypeID）
                //          value=ExType分录显示规则（0包含/1不包含item）
                //      value=从选中的item取值List<IDs>
                GetEntryFilter();

                // Loads the objects for the entries' account entities from two entity types.
                // 2275672 is matched on AccountEntityID, and 2275671 on its own ID; the latter's
                // Number can later replace CompanyNum.
                EntityObjectFactory AccountEntityFactory = EntityObjectFactory.GetInstance(this.objContext, 2275672);
                EntityObjectFactory DatisEntityFactory = EntityObjectFactory.GetInstance(this.objContext, 2275671);
                EntityObjectList eolAccountEntity = new EntityObjectList();
                EntityObjectList eolDatis = new EntityObjectList();
                ArrayList arrAccountEntityID = new ArrayList();

                //筛选凭证分录的核算主体
                foreach (EntityObject dEntry in eolVoucherEntry)
                {
                    if (dEntry.EntityMap.GetDataEntityCol("AccountEntityID") != null && dEntry.GetProperty("AccountEntityID") != null && (int)dEntry.GetProperty("AccountEntityID") > 0)
                    {
                        arrAccountEntityID.Add(dEntry.GetProperty("AccountEntityID").ToString());
                    }
                }

                if (arrAccountEntityID.Count > 0)
                {
                    InQualifier _InQualifierAccount = new InQualifier("AccountEntityID",
                        AccountEntityFactory.EntityMap, new QueryField("AccountEntityID"),
                        (Qualifier)new InValuesQualifier("AccountEntityID", arrAccountEntityID));
                    eolAccountEntity = AccountEntityFactory.Find(_InQualifierAccount);
                    InQualifier _InQualifier = new InQualifier("ID", DatisEntityFactory.EntityMap, new QueryField("ID"),
                    (Qualifier)new InValuesQualifier("ID", arrAccountEntityID));
                    eolDatis = DatisEntityFactory.Find(_InQualifier);

                }

                Hashtable htDatis = new Hashtable();//筛选Datis表合作伙伴的编号

                if (eolDatis != null && eolDatis.Count > 0)
                {
                    foreach (EntityObject item in eolDatis)
                    {
                        htDatis.Add(item.PrimaryKeyValue.ToString(), item.GetProperty("Number"));
                    }
                }

                // vdt is a standalone copy of the group's rows. getChargePeriod filters it per
                // customer and toll item without touching the source table.
                DataTable vdt = System.Data.DataTableExtensions.CopyToDataTable(drs);
                vdt = vdt.DefaultView.ToTable();
                // Entries are the outer loop, so entries appear in template order, and each row
                // can contribute to several entry definitions.
                foreach (EntityObject eoEntry in eolVoucherEntry)
                {
                    foreach (DataRow dr in drs)
                    {

                        // For an AID row, an entry only takes the row when the AID's
                        // account-entity part equals the entry's AccountEntityID. For example, AID
                        // "35_8" feeds only entries with AccountEntityID 35.
                        if (dr.Table.Columns.Contains("AID") && arrAccountEntityID.Count > 0)
                        {
                            if (dr["AID"].ToString().Split('_')[0]?.ToString() != eoEntry.GetProperty("AccountEntityID")?.ToString())
                            {
                                continue;
                            }
                            // The full AID must also match a loaded account-entity object. For
                            // example, AID "35_8" needs one with AccountEntityID 35 and
                            // CostCenterID 8. A match can replace CompanyNum with the Number
                            // loaded for entity 35; a row without any match is skipped.
                            int AidCount = 0;

                            if (eolAccountEntity != null && eolAccountEntity.Count > 0)
                            {

                                foreach (EntityObject item in eolAccountEntity)
                                {
                                    if (item.GetProperty("AccountEntityID").ToString() + "_" + item.GetProperty("CostCenterID").ToString() == dr["AID"].ToString())
                                    {
                                        AidCount++;
                                        if (htDatis.Count > 0 && htDatis.ContainsKey(item.GetProperty("AccountEntityID").ToString()))
                                        {
                                            vv.CompanyNum = htDatis[item.GetProperty("AccountEntityID").ToString()].ToString();
                                        }
                                    }

                                }
                            }
                            if (AidCount == 0)
                            {
                                continue;
                            }

                        }

                        #region 凭证分录过滤
                        // bizTypeEntryID is declared outside the loops, so once a row sets it, the
                        // value carries over to later rows and entries. Without a BizTypeID column
                        // it stays 0, and every entry applies.
                        if (dr.Table.Columns.Contains("BizTypeID"))
                        {
                            bizTypeEntryID = Convert.ToInt32(dr["BizTypeID"]);
                        }
                        // ChargePeriod is filled in place on the source row, so GetAbstract can
                        // use it, and it is recomputed for each entry that reaches this row.
                        if (dr.Table.Columns.Contains("ChargePeriod") && dr.Table.Columns.Contains("CalcStartDate") && dr.Table.Columns.Contains("CalcEndDate"))
                        {
                            dr["ChargePeriod"] = getChargePeriod(vdt, Convert.ToInt32(dr["TollItemID"]), Convert.ToInt32(dr["CustomerID"]));
                        }
                        if (bizTypeEntryID <= 0 || (int)eoEntry.GetProperty("VoucherBizTypeID") == bizTypeEntryID)
                        {
                            //设置分录显示条件
                            if (eoEntry.EntityMap.GetDataEntityCol("VoucherEntryFilterID") != null && (int)eoEntry.GetProperty("VoucherEntryFilterID") > 0)
                            {
                                //判断常规规则
                                if (dicEntryFilter != null && dicEntryFilter.ContainsKey((int)eoEntry.GetProperty("VoucherEntryFilterID")))
                                {
                                    KeyValuePair<KeyValuePair<string, bool>, List<int>> content = dicEntryFilter[(int)eoEntry.GetProperty("VoucherEntryFilterID")];
                                    // The include/exclude rule is only applied when the row has
                                    // the rule's column. For example, with include mode and IDs
                                    // {4, 6}, a row with TollItemID 5 is skipped for this entry.
                                    if (dr.Table.Columns.Contains(content.Key.Key))
                                    {
                                        int tmpValue = Convert.ToInt32(dr[content.Key.Key]);
                                        //判断是否是包含
                                        if (content.Key.Value == true)
                                        {
                                            if (!content.Value.Contains(tmpValue))
                                            {
                                                continue;
                                            }
                                        }
                                        //否则取不包括
                                        else
                                        {
                                            if (content.Value.Contains(tmpValue))
                                            {
                                                continue;
                                            }
                                        }

                                    }

                                }
                                //判断单据字段规则
                                if (DicEntryFieldFilter != null && DicEntryFieldFilter.ContainsKey((int)eoEntry.GetProperty("VoucherEntryFilterID")))
                                {
                                    List<VoucherFieldFilter> lstFilter = DicEntryFieldFilter[(int)eoEntry.GetProperty("VoucherEntryFilterID")];
                                    bool isPass = true;
                                    foreach (VoucherFieldFilter vf in lstFilter)
                                    {
                                        // Field rules on columns the row lacks are ignored. The
                                        // first failing rule drops the row for this entry.
                                        if (dr.Table.Columns.Contains(vf.FieldName))
                                        {
                                            if (!CheckFieldFilter(dr, vf))
                                            {
                                                isPass = false;
                                                break;
                                            }
                                        }
                                    }
                                    if (!isPass)
                                    {
                                        continue;
                                    }
                                }
                            }
                            //去重，因为有的凭证科目仅限制一次
                            if (eoEntry.GetRelatedObject("VoucherBizTypeAmountID").EntityMap.GetDataEntityCol("isByBill") != null && (bool)eoEntry.GetRelatedObject("VoucherBizTypeAmountID").GetProperty("isByBill"))
                            {
                                if (lstDistinctBills.Contains(string.Format("{0}_{1}_{2}_{3}", dr["EntityID"], dr["BillID"], eoEntry.GetProperty("VoucherBizTypeAmountID"), eoEntry.GetProperty("DC"))))
                                {
                                    continue;
                                }
                                lstDistinctBills.Add(string.Format("{0}_{1}_{2}_{3}", dr["EntityID"], dr["BillID"], eoEntry.GetProperty("VoucherBizTypeAmountID"), eoEntry.GetProperty("DC")));

                            }
                            GetEntry(dr, dsAct, dsItem, eoEntry, vv);
                            int billid = Convert.ToInt32(dr["BillID"]);
                            #region 记录单据
                            // Only when the template has no business entity are bills grouped per
                            // row EntityID on the voucher, without duplicates.
                            if (EntityID == 0)
                            {
                                int tmpEntityID = Convert.ToInt32(dr["EntityID"]);
                                if (vv.lsBills.ContainsKey(tmpEntityID))
                                {
                                    List<int> lst = vv.lsBills[tmpEntityID];
                                    if (!lst.Contains(billid))
                                    {
                                        lst.Add(billid);
                                    }
                                }
                                else
                                {
                                    List<int> lst = new List<int>();
                                    lst.Add(billid);
                                    vv.lsBills.Add(tmpEntityID, lst);
                                }
                            }
                            #endregion
                            #region 添加生成凭证的单据ID

                            // A bill is recorded even when GetEntry added nothing because its
                            // amount rounded to zero.
                            if (!vv.ListBills.Contains(billid))
                            {
                                vv.ListBills.Add(billid);
                            }
                            #endregion
                        }
                        #endregion
                    }
                }
                #endregion
                // Vouchers without entries return null, and the caller drops them.
                if (vv.Entrys.Count > 0)
                {
                    CheckEntrys(vv);
                    return vv;
                }
                return null;
            }
            catch (Exception ex)
            {
                log.Write(string.Format("执行GetVoucher(DataRow[] drs, DataSet dsAct, DataSet dsItem)方法出错：{0}\n\r{1}", ex.Message, ex.StackTrace));
                throw new Exception(string.Format("执行GetVoucher(DataRow[] drs, DataSet dsAct, DataSet dsItem)方法出错：{0}\n\r{1}", ex.Message, ex.StackTrace));
            }
        }
        /// <summary>
        /// 校验分录保证平
        /// </summary>
        /// <param name="voucher"></param>
        protected void CheckEntrys(VoucherBill voucher)
        {
            // Rounds each entry to 2 decimals using Math.Round's default to-even rule, then totals
            // DC 0 as debit and every other DC as credit. Only if some amount was rounded and the
            // totals differ does the last DC 1 entry absorb the difference; AmountFor is not
            // adjusted. For example, debit 10.00 with credits 3.333, 3.333 and 3.334 rounds the
            // credits to 3.33 each, and the last one becomes 3.34.
            decimal debit = 0;
            decimal credit = 0;
            bool isCheckDigit = false;
            foreach (VoucherEntry ventry in voucher.Entrys)
            {
                if (ventry.Amount != Math.Round(ventry.Amount, 2))
                {
                    isCheckDigit = true;
                    ventry.Amount = Math.Round(ventry.Amount, 2);
                    ventry.AmountFor = Math.Round(ventry.AmountFor, 2);
                }
                if (ventry.DC == 0)
                {
                    debit = debit + ventry.Amount;
                }
                else
                {
                    credit = credit + ventry.Amount;
                }
            }

            //如果存在精度问题，处理最后一条分录
            if (isCheckDigit && debit - credit != 0)
            {
                VoucherEntry ventry = voucher.Entrys.LastOrDefault(t => t.DC == 1);
                if (null != ventry)
                {
                    ventry.Amount = ventry.Amount + (debit - credit);
                }
            }
        }
        #region 凭证显示条件
        /// <summary>
        /// 设置凭证条件
        /// </summary>
        /// <param name="dr">数据行</param>
        /// <param name="filter">规则</param>
        protected virtual bool CheckFieldFilter(DataRow dr,VoucherFieldFilter filter)
        {
            // Dispatches on FieldType: 1 as integer, 2 as date, 3 as string. Null values become 0,
            // the toolkit's default date or an empty string. Any other type passes, so the rule
            // never blocks the row.
            object value = dr[filter.FieldName];
            switch (filter.FieldType)
            {
                //整型
                case 1:
                    return CheckFieldValue(Convert.ToInt32(BaseFunc.isNull(value, 0)), filter.CompareType, filter.FieldValue);
                //datetime
                case 2:
                    return CheckFieldValue(Convert.ToDateTime(BaseFunc.isNull(value, Toolkit.GetDateTimeDefaultValue())), filter.CompareType, filter.FieldValue);
                //string
                case 3:
                    return CheckFieldValue(BaseFunc.isNull(value, "").ToString(), filter.CompareType, filter.FieldValue);
            }
            return true;
        }
        /// <summary>
        /// 判断字符串是否符合条件
        /// </summary>
        /// <param name="data"></param>
        /// <param name="CompareType"></param>
        /// <param name="Value"></param>
        /// <returns></returns>
        protected bool CheckFieldValue(string data, string CompareType, string Value)
        {
            // For strings, "=" and "!=" are exact and the ordering operators never match. "in" and
            // "not in" compare against the comma-split list without trimming, so "a, b" holds " b"
            // rather than "b". Unknown operators return false.
            switch (CompareType)
            {
                case "=":
                    return data == Value;
                case ">=":
                    return false;
                case ">":
                    return false;
                case "<=":
                    return false;
                case "<":
                    return false;
                case "!=":
                    return data != Value;
                case "in":
                    {
                        if (Value.Split(',').FirstOrDefault(t => t == data.ToString()) != null)
                        {
                            return true;
                        }
                        return false;
                    }
                case "not in":
                    {
                        if (Value.Split(',').FirstOrDefault(t => t == data.ToString()) != null)
                        {
                            return false;
                        }
                        return true;
                    }
                // "like" handles only leading and trailing %. After removing every %, "%x%" means
                // Contains, "%x" means EndsWith and "x%" means StartsWith. A value with neither
                // end being % is searched literally, so "a%b" must appear as written.
                case "like":
                    {
                        string str1 = Value.Substring(0, 1);
                        string str2 = Value.Substring(Value.Length - 1, 1);
                        if (str1 == "%")
                        {
                            if (str2 == "%")
                            {
                                return data.Contains(Value.Replace("%",""));
                            }
                            else
                            {
                                return data.EndsWith(Value.Replace("%", ""));
                            }
                        }
                        else
                        {
                            if (str2 == "%")
                            {
                                return data.StartsWith(Value.Replace("%", ""));
                            }
                            else
                            {
                                return data.Contains(Value);
                            }
                        }
                    }
                case "not like":
                    {
                        string str1 = Value.Substring(0, 1);
                        string str2 = Value.Substring(Value.Length - 1, 1);
                        if (str1 == "%")
                        {
                            if (str2 == "%")
                            {
                                return !data.Contains(Value.Replace("%", ""));
                            }
                            else
                            {
                                return !data.EndsWith(Value.Replace("%", ""));
                            }
                        }
                        else
                        {
                            if (str2 == "%")
                            {
                                return !data.StartsWith(Value.Replace("%", ""));
                            }
                            else
                            {
                                return !data.Contains(Value);
                            }
                        }
                    }
            }
            return false;
        }
        /// <summary>
        /// 判断时间是否符合条件
        /// </summary>
        /// <param name="data"></param>
        /// <param name="CompareType"></param>
        /// <param name="Value"></param>
        /// <returns></returns>
        protected bool CheckFieldValue(DateTime data, string CompareType, string Value)
        {
            // The rule value is parsed with Convert.ToDateTime, which uses the current culture.
            // "in" and "not in" never match for dates.
            switch (CompareType)
            {
                case "=":
                    return data == Convert.ToDateTime(Value);
                case ">=":
                    return data >= Convert.ToDateTime(Value);
                case ">":
                    return data > Convert.ToDateTime(Value);
                case "<=":
                    return data <= Convert.ToDateTime(Value);
                case "<":
                    return data < Convert.ToDateTime(Value);
                case "!=":
                    return data != Convert.ToDateTime(Value);
                case "in":
                    return false;
                case "not in":
                    return false;
            }
            return false;
        }
        /// <summary>
        /// 判断整型是否符合条件
        /// </summary>
        /// <param name="data"></param>
        /// <param name="CompareType"></param>
        /// <param name="Value"></param>
        /// <returns></returns>
        protected bool CheckFieldValue(int data, string CompareType, string Value)
        {
            // The rule value is parsed as an integer for comparisons. "in" compares the row
            // value's decimal text against each comma-split item. For example, 2 against "1,2,3"
            // is true.
            switch (CompareType)
            {
                case "=":
                    return data == Convert.ToInt32(Value);
                case ">=":
                    return data >= Convert.ToInt32(Value);
                case ">":
                    return data > Convert.ToInt32(Value);
                case "<=":
                    return data <= Convert.ToInt32(Value);
                case "<":
                    return data < Convert.ToInt32(Value);
                case "!=":
                    return data != Convert.ToInt32(Value);
                case "in":
                    {
                        if (Value.Split(',').FirstOrDefault(t => t == data.ToString()) != null)
                        {
                            return true;
                        }
                        return false;
                    }
                case "not in":
                    {
                        if (Value.Split(',').FirstOrDefault(t => t == data.ToString()) != null)
                        {
                            return false;
                        }
                        return true;
                    }
            }
            return false;
        }

        #endregion
        /// <summary>
        /// 生成凭证分录
        /// </summary>
        /// <param name="dr"></param>
        /// <param name="dsAct"></param>
        /// <param name="dsItem"></param>
        /// <param name="eoEntry"></param>
        /// <param name="voucher"></param>
        protected virtual void GetEntry(DataRow dr, DataSet dsAct, DataSet dsItem, EntityObject eoEntry, VoucherBill voucher)
        {
            // HeaderAbstract is overwritten on every call, so the voucher keeps the header
            // abstract of the last row and entry processed.
            string vabstract = GetAbstract(eoEntry, dr);
           
            string HeaderAbstract = GetHeaderAbstract(eoEntry, dr);
            voucher.HeaderAbstract = HeaderAbstract;
            int RuleItemID = 0;
            // GetAccount also returns, through RuleItemID, the item rule of the mapped account,
            // which GetItems then uses.
            string account = GetAccount(eoEntry, dsAct, dr, ref RuleItemID);
            int bizTypeEntryID = (int)eoEntry.GetRelatedObject("VoucherTemplateID").GetProperty("VoucherBizTypeID");
            int accountEntityID = 0;
            // Only an AID with an underscore yields an account entity, so "S9" and "0" leave it at
            // 0 and the entry key omits it.
            if (dr.Table.Columns.Contains("AID"))
            {
                string[] accountEntityIDTemp = dr["AID"].ToString().Split('_');
                if (accountEntityIDTemp.Length > 1)
                {
                    accountEntityID = Convert.ToInt32(accountEntityIDTemp[0]);
                }
            }
            int dc = (int)eoEntry.GetProperty("DC");

            if (IsCancel)
            {
                // Reversal swaps the direction: (0+1)%2 is 1 and (1+1)%2 is 0.
                dc = (dc + 1) % 2;
            }
            string ItemKey = "";
            List<VoucherItem> lstItems = GetItems(eoEntry, dr, dsAct, dsItem, RuleItemID, ref ItemKey);
            decimal famount = GetAmount(eoEntry, dr);
            // Rows whose amount rounds to zero, such as 0.004, add no entry. The items were
            // already built but are discarded.
            if (Math.Round(famount, 2) == 0)
            {
                return;
            }
            decimal amount = famount;
            string currency = this.Currency;
            decimal exchangerate = 1;
            // CurrencyID values above 1 convert the foreign amount with the row's ExchangeRate,
            // rounded away from zero. For example, 100 at rate 6.5 gives Amount 650.00, while
            // AmountFor keeps 100. A null rate gives 0. The currency code is taken from
            // eolCurrency when it has a match.
            if (isCurrency && Convert.ToInt32(dr["CurrencyID"]) > 1)
            {
                exchangerate = Convert.ToDecimal(BaseFunc.isNull(dr["ExchangeRate"], 0));
                amount = Math.Round(famount * exchangerate, 2, MidpointRounding.AwayFromZero);
                EntityObject eoc = this.eolCurrency.FindFirst("CurrencyID={0}", Convert.ToInt32(dr["CurrencyID"]));
                if (eoc != null)
                {
                    currency = eoc.GetProperty("Currency").ToString();
                }
            }
            // IsMinus is part of the key, so negative amounts never merge with positive ones on
            // the same account.
            int IsMinus = 0;
            if (amount < 0)
            {
                IsMinus = 1;
            }
            #region 增加凭证分录
            string sKey = "";
            #region 是否辅助核算
            // In help-item mode the key leaves out ItemKey, so rows with different items merge
            // into one entry and keep one help item per ItemKey. For example, abstract Fee, dc 1,
            // account 6001, currency CUR, rate 1 and a positive amount give key
            // "Fee_1_6001_CUR_1_0".
            if (voucher.IsHelpItem)
            {
                if (accountEntityID > 0)
                {
                    sKey = string.Format("{0}_{1}_{2}_{3}_{4}_{5}_{6}", vabstract.TrimEnd(), accountEntityID, dc, account.Trim(), currency, exchangerate, IsMinus);
                }
                else
                {
                    sKey = string.Format("{0}_{1}_{2}_{3}_{4}_{5}", vabstract.TrimEnd(), dc, account.Trim(), currency, exchangerate, IsMinus);
                }
                #region 生成凭证分录
                // Merging adds both amounts to the entry. A help item with the same ItemKey only
                // gains the converted amount; a new ItemKey adds a help item with the row's bill
                // number, date and items.
                if (voucher.HtEntry.ContainsKey(sKey))
                {
                    VoucherEntry vEntry = voucher.HtEntry[sKey] as VoucherEntry;
                    vEntry.Amount = vEntry.Amount + amount;
                    vEntry.AmountFor = vEntry.AmountFor + famount;
                    if (vEntry.HtHelpitem.ContainsKey(ItemKey))
                    {
                        (vEntry.HtHelpitem[ItemKey] as VoucherHelpItem).Amount += amount;
                    }
                    else
                    {
                        VoucherHelpItem vitem = new VoucherHelpItem();
                        vEntry.HtHelpitem[ItemKey] = vitem;
                        vitem.Amount = amount;
                        vitem.BillNo = dr.Table.Columns.Contains("BillNO") ? dr["BillNO"].ToString() : "";
                        vitem.Abstract = vabstract;
                        vitem.Date = Convert.ToDateTime(dr["Date"]);
                        // The voucher date moves forward to the latest row Date among its help
                        // items.
                        if (vitem.Date > voucher.Date)
                        {
                            voucher.Date = vitem.Date;
                        }
                        vitem.VoucherItems = lstItems;
                        vEntry.HelpItems.Add(vitem);
                    }
                }
                else
                {
                    VoucherEntry ventry = new VoucherEntry();
                    voucher.Entrys.Add(ventry);
                    voucher.HtEntry[sKey] = ventry;
                    ventry.Amount = amount;
                    ventry.AmountFor = famount;
                    ventry.DC = dc;
                    ventry.Abstract = vabstract;
                    ventry.Account = account;
                    ventry.HelpItems = new List<VoucherHelpItem>();
                    ventry.Currency = currency;
                    ventry.ExchangeRate = exchangerate;
                    // Rows with EntityID 468 take BasePayDate from detailDesc as yyyyMMdd, or the
                    // marker text detailDescNoTime when it does not parse. Other rows use RecDate,
                    // which must be a DateTime column when present.
                    if (dr.Table.Columns.Contains("EntityID") && dr["EntityID"].ToString() == "468")
                    {
                        if (dr.Table.Columns.Contains("detailDesc") && dr["detailDesc"].ToString() != "")
                        {
                            try
                            {
                                ventry.BasePayDate = DateTime.Parse(dr["detailDesc"].ToString()).ToString("yyyyMMdd");
                            }
                            catch
                            {
                                ventry.BasePayDate = "detailDescNoTime";
                            }
                        }
                        else
                        {
                            ventry.BasePayDate = dr.Table.Columns.Contains("RecDate") && dr["RecDate"].ToString() != "" ? ((DateTime)dr["RecDate"]).Date.ToString("yyyyMMdd") : "";
                        }
                    }
                    else
                    {
                        ventry.BasePayDate = dr.Table.Columns.Contains("RecDate") && dr["RecDate"].ToString() != "" ? ((DateTime)dr["RecDate"]).Date.ToString("yyyyMMdd") : "";
                    }
                    ventry.OrgName = dr.Table.Columns.Contains("OrgName") ? dr["OrgName"].ToString() : "";
                    ventry.Customer = dr.Table.Columns.Contains("CustomerID") ? dr["CustomerID"].ToString() : "";
                    // For a usable AID, the 2275672 object for its account entity and cost center
                    // supplies the cost-center number, duty department and business scope. The
                    // account code comes from the entry's VoucherAccountID.
                    if (dr.Table.Columns.Contains("AID") && dr["AID"].ToString() != "" && dr["AID"].ToString() != "0" && dr["AID"].ToString() != "S9")
                    {
                        EntityObject DatisEntityFactory=EntityObjectFactory.GetInstance(objContext, 2275672).FindFirst("AccountEntityID={0} and CostCenterID={1}", dr["AID"].ToString().Split('_')[0], dr["AID"].ToString().Split('_')[1]);
                        if (DatisEntityFactory != null)
                        {
                            ventry.CostCenter = DatisEntityFactory.GetRelatedObject("CostCenterID").GetProperty("Number")?.ToString();
                            ventry.DutyDept = DatisEntityFactory.GetRelatedObject("CostCenterID").GetProperty("DutyDept")?.ToString();
                            ventry.BusinessScope = DatisEntityFactory.GetRelatedObject("CostCenterID").GetProperty("BusinessScope")?.ToString();
                            ventry.AccountCode = eoEntry.GetRelatedObject("VoucherAccountID").GetProperty("Number")?.ToString();
                        }
                    }
                    ventry.TaxRate = dr.Table.Columns.Contains("TaxRate") ? Convert.ToDecimal(dr["TaxRate"].ToString()) : 0;
                    // A new entry always starts with one help item for the current row's ItemKey.
                    VoucherHelpItem vitem = new VoucherHelpItem();
                    ventry.HtHelpitem[ItemKey] = vitem;
                    vitem.Amount = amount;
                    vitem.BillNo = dr.Table.Columns.Contains("BillNO") ? dr["BillNO"].ToString() : "";
                    vitem.Abstract = vabstract;
                    vitem.Date = Convert.ToDateTime(dr["Date"]);
                    if (vitem.Date > voucher.Date)
                    {
                        voucher.Date = vitem.Date;
                    }
                    vitem.VoucherItems = lstItems;
                    ventry.HelpItems.Add(vitem);
                }
                #endregion
            }
            else
            {
                // Without help items, ItemKey is part of the key, so each item combination gets
                // its own entry. Merging only sums the amounts, and the items and other details
                // stay those of the first row.
                if (accountEntityID > 0)
                {
                    sKey = string.Format("{0}_{1}_{2}_{3}_{4}_{5}_{6}_{7}", vabstract.TrimEnd(), accountEntityID, dc, account.Trim(), ItemKey, currency, exchangerate, IsMinus);
                }
                else
                {
                    sKey = string.Format("{0}_{1}_{2}_{3}_{4}_{5}_{6}", vabstract.TrimEnd(), dc, account.Trim(), ItemKey, currency, exchangerate, IsMinus);
                }
                if (voucher.HtEntry.ContainsKey(sKey))
                {
                    VoucherEntry vEntry = voucher.HtEntry[sKey] as VoucherEntry;
                    vEntry.Amount = vEntry.Amount + amount;
                    vEntry.AmountFor = vEntry.AmountFor + famount;
                }
                else
                {
                    VoucherEntry ventry = new VoucherEntry();
                    voucher.Entrys.Add(ventry);
                    voucher.HtEntry[sKey] = ventry;
                    ventry.Amount = amount;
                    ventry.AmountFor = famount;
                    ventry.Abstract = vabstract;
                    ventry.DC = dc;
                    ventry.Account = account;
                    ventry.VoucherItems = lstItems;
                    ventry.Currency = currency;
                    ventry.ExchangeRate = exchangerate;
                    if (dr.Table.Columns.Contains("EntityID") && dr["EntityID"].ToString() == "468")
                    {
                        if (dr.Table.Columns.Contains("detailDesc") && dr["detailDesc"].ToString() != "")
                        {
                            try
                            {
                                ventry.BasePayDate = DateTime.Parse(dr["detailDesc"].ToString()).ToString("yyyyMMdd");
                            }
                            catch
                            {
                                ventry.BasePayDate = "detailDescNoTime";
                            }
                        }
                        else
                        {
                            ventry.BasePayDate = dr.Table.Columns.Contains("RecDate") && dr["RecDate"].ToString() != "" ? ((DateTime)dr["RecDate"]).Date.ToString("yyyyMMdd") : "";
                        }
                    }
                    else
                    {
                        ventry.BasePayDate = dr.Table.Columns.Contains("RecDate") && dr["RecDate"].ToString() != "" ? ((DateTime)dr["RecDate"]).Date.ToString("yyyyMMdd") : "";
                    }
                    ventry.OrgName = dr.Table.Columns.Contains("OrgName") ? dr["OrgName"].ToString() : "";
                    ventry.Customer = dr.Table.Columns.Contains("CustomerID") ? dr["CustomerID"].ToString() : "";
                    if (dr.Table.Columns.Contains("AID") && dr["AID"].ToString() != "" && dr["AID"].ToString() != "0" && dr["AID"].ToString() != "S9")
                    {
                        EntityObject DatisEntityFactory = EntityObjectFactory.GetInstance(objContext, 2275672).FindFirst("AccountEntityID={0} and CostCenterID={1}", dr["AID"].ToString().Split('_')[0], dr["AID"].ToString().Split('_')[1]);
                        if (DatisEntityFactory != null)
                        {
                            ventry.CostCenter = DatisEntityFactory.GetRelatedObject("CostCenterID").GetProperty("Number")?.ToString();
                            ventry.DutyDept = DatisEntityFactory.GetRelatedObject("CostCenterID").GetProperty("DutyDept")?.ToString();
                            ventry.BusinessScope = DatisEntityFactory.GetRelatedObject("CostCenterID").GetProperty("BusinessScope")?.ToString();
                            ventry.AccountCode = eoEntry.GetRelatedObject("VoucherAccountID").GetProperty("Number")?.ToString();
                        }
                    }
                    ventry.TaxRate = dr.Table.Columns.Contains("TaxRate") ? Convert.ToDecimal(dr["TaxRate"].ToString()) : 0;
                }
            }

            #endregion
            #endregion
        }

        /// <summary>
        /// Looks up the number or name of an entity-backed item in dsItem. It finds the table
        /// through EntityTable and the row whose ID equals the data row's EntityCol value, with
        /// null as 0. A missing dataset, table or row gives an empty string. An entity absent from
        /// EntityTable is also logged.
        /// </summary>
        protected string GetItemCol(DataRow dr, EntityObject eoi, DataSet dsItem, bool isNumber)
        {
            if (dsItem == null)
            {
                return "";
            }
            if (dsItem.Tables.Count == 0)
            {
                return "";
            }
            if (!EntityTable.ContainsKey((int)eoi.GetProperty("EntityID")))
            {
                log.Write(string.Format("执行GetItemCol(DataRow dr,EntityObject eoi, DataSet dsItem, bool isNumber)方法出错：凭证业务类型关联实体中不存在[{0}]", eoi.GetProperty("EntityID")));
                return "";
            }
            DataTable dt = dsItem.Tables[EntityTable[(int)eoi.GetProperty("EntityID")]];
            if (dt == null)
            {
                return "";
            }
            DataRow[] drs = dt.Select(string.Format("ID={0}", BaseFunc.isNull(dr[this.EntityCol[(int)eoi.GetProperty("EntityID")]], 0)));

            if (drs.Length == 0)
            {
                return "";
            }
            else
            {
                if (isNumber)
                {
                    return drs[0][eoi.GetProperty("NumberCol").ToString()].ToString();
                }
                else
                {
                    return drs[0][eoi.GetProperty("NameCol").ToString()].ToString();
                }
            }
        }
        /// <summary>
        /// 获取凭证分录的辅助项集合
        /// </summary>
        /// <param name="dr">数据行</param>
        /// <param name="dsAct">科目数据集</param>
        /// <param name="dsItem">基础资料数据集</param>
        /// <param name="eoEntry">分录定义对象</param>
        /// <param name="RuleItemID">规则ID</param>
        /// <returns></returns>
        protected virtual List<VoucherItem> GetItems(EntityObject eoEntry, DataRow dr, DataSet dsAct, DataSet dsItem, int RuleItemID, ref string ItemKey)
        {
            // Builds the entry's auxiliary items and their key. Base-data entries use the item
            // rule that GetAccount found, and other entries use their own VoucherItemRuleID. Items
            // are sorted by ClassName so ItemKey has a stable order; for example, one DEPT item 01
            // Admin gives "DEPT_01_Admin_". It returns null when neither source applies.
            ItemKey = "";
            bool isNeedAID = false;
            List<VoucherItem> lstItems = new List<VoucherItem>();
            if ((int)eoEntry.GetProperty("BaseDataActTypeID") > 0)
            {
                if (dsAct == null || dsAct.Tables.Count == 0)
                {
                    return null;
                }
                if (dr.Table.Columns.Contains("AID"))
                {
                    // An AID with an underscore leaves FTAXRATE and RateTrans items out of
                    // ItemKey, so rows differing only in those items still merge. They stay in the
                    // item list.
                    isNeedAID = dr["AID"].ToString().Split('_').Length > 1 ? true : false;
                }
                // An empty act table, or a rule ID that has no match in eolItemRule, yields null
                // items and an empty ItemKey.
                if (dsAct.Tables[string.Format("act{0}", eoEntry.GetProperty("BaseDataActTypeID"))].Select().Length == 0)
                {
                    return null;
                }

                int ItemRuleID = RuleItemID;
                EntityObject eor = eolItemRule.FindFirst("ID={0}", ItemRuleID);
                if (eor == null)
                {
                    return null;
                }
                EntityObjectList itemc = eor.GetChildEntityObjects(2274480);
                ((ObjectListBase)itemc).Sort("ClassName", SortDirection.Asc);
                foreach (EntityObject eoi in itemc)
                {
                    VoucherItem vitem = new VoucherItem();
                    vitem.ClassName = eoi.GetProperty("ClassName").ToString();
                    // Here entity-backed items come from the fetched base-data rows through
                    // GetItemCol. Other items read ItemNumber{id} and ItemName{id} from the row,
                    // or fall back to the literal NumberCol and NameCol.
                    if ((int)eoi.GetProperty("EntityID") > 0)
                    {

                        vitem.ItemNumber = GetItemCol(dr, eoi, dsItem, true);
                        vitem.ItemName = GetItemCol(dr, eoi, dsItem, false);
                    }
                    else
                    {
                        if (dr.Table.Columns.Contains("ItemNumber" + eoi.PrimaryKeyValue.ToString()))
                        {
                            vitem.ItemNumber = BaseFunc.isNull(dr["ItemNumber" + eoi.PrimaryKeyValue.ToString()], "").ToString();
                            vitem.ItemName = BaseFunc.isNull(dr["ItemName" + eoi.PrimaryKeyValue.ToString()], "").ToString();
                        }
                        else
                        {
                            vitem.ItemNumber = eoi.GetProperty("NumberCol").ToString();
                            vitem.ItemName = eoi.GetProperty("NameCol").ToString();
                        }
                    }
                    lstItems.Add(vitem);
                    if (!isNeedAID || (vitem.ClassName != "FTAXRATE" && vitem.ClassName != "RateTrans"))
                    {
                        ItemKey += string.Format("{0}_{1}_{2}_", vitem.ClassName, vitem.ItemNumber, vitem.ItemName);
                    }
                }



                return lstItems;
            }
            if (eoEntry.GetRelatedObject("VoucherItemRuleID") != null)
            {
                if (dr.Table.Columns.Contains("AID"))
                {
                    isNeedAID = dr["AID"].ToString().Split('_').Length > 1 ? true : false;
                }
                EntityObjectList itemc = eoEntry.GetRelatedObject("VoucherItemRuleID").GetChildEntityObjects(2274480);
                ((ObjectListBase)itemc).Sort("ClassName", SortDirection.Asc);
                foreach (EntityObject eoi in itemc)
                {

                    VoucherItem vitem = new VoucherItem();
                    vitem.ClassName = eoi.GetProperty("ClassName").ToString();
                    // On the entry-rule path, entity-backed items are read directly from the row's
                    // ItemNumber{id} and ItemName{id} columns, as produced by GetItemSelect. The
                    // row must have them.
                    if ((int)eoi.GetProperty("EntityID") > 0)
                    {
                        vitem.ItemNumber = BaseFunc.isNull(dr[string.Format("ItemNumber{0}", eoi.PrimaryKeyValue)], "").ToString();
                        vitem.ItemName = BaseFunc.isNull(dr[string.Format("ItemName{0}", eoi.PrimaryKeyValue)], "").ToString();
                    }
                    else
                    {
                        if (dr.Table.Columns.Contains("ItemNumber" + eoi.PrimaryKeyValue.ToString()))
                        {
                            vitem.ItemNumber = BaseFunc.isNull(dr["ItemNumber" + eoi.PrimaryKeyValue.ToString()], "").ToString();
                            vitem.ItemName = BaseFunc.isNull(dr["ItemName" + eoi.PrimaryKeyValue.ToString()], "").ToString();
                        }
                        else
                        {
                            vitem.ItemNumber = eoi.GetProperty("NumberCol").ToString();
                            vitem.ItemName = eoi.GetProperty("NameCol").ToString();
                        }
                    }
                    lstItems.Add(vitem);
                    if (!isNeedAID || (vitem.ClassName != "FTAXRATE" && vitem.ClassName != "RateTrans"))
                    {
                        ItemKey += string.Format("{0}_{1}_{2}_", vitem.ClassName, vitem.ItemNumber, vitem.ItemName);
                    }
                }


                return lstItems;
            }
            return null;
        }
        /// <summary>
        /// 获取单据金额
        /// </summary>
        /// <param name="dr">取单据行</param>
        /// <returns></returns>
        protected virtual decimal GetAmount(EntityObject eoEntry, DataRow dr)
        {
            // Reads the column named by the entry's amount type (AmountColName), with null as 0.
            return Convert.ToDecimal(BaseFunc.isNull(dr[eoEntry.GetRelatedObject("VoucherBizTypeAmountID").GetProperty("AmountColName").ToString()], 0));
        }
        /// <summary>
        /// 获取摘要
        /// </summary>
        /// <param name="dr"></param>
        /// <returns></returns>
        protected virtual string GetAbstract(EntityObject eoEntry, DataRow dr)
        {
            // Virtual; returns an empty abstract here. The abstract is part of the entry key in
            // GetEntry.
            return "";

        }


        /// <summary>
        /// 获取摘要
        /// </summary>
        /// <param name="dr"></param>
        /// <returns></returns>
        protected virtual string GetHeaderAbstract(EntityObject eoEntry, DataRow dr)
        {
            // Virtual; the value is copied to the voucher's HeaderAbstract on every GetEntry call.
            return "";

        }
        /// <summary>
        /// 获取科目
        /// </summary>
        /// <param name="dr">数据行</param>
        /// <param name="dsAct">科目数据集</param>
        /// <param name="ItemRuleID">辅助项扩展项规则</param>
        /// <returns></returns>
        protected virtual string GetAccount(EntityObject eoEntry, DataSet dsAct, DataRow dr, ref int ItemRuleID)
        {
            // Base-data entries find their account in the act{type} table. The row must match the
            // bill ID held in the data row's EntityCol column for the mapping's entity, and the
            // highest Level wins. The first such row also supplies the item rule ID. Any missing
            // link returns an empty account and rule 0.
            ItemRuleID = 0;
            if ((int)eoEntry.GetProperty("BaseDataActTypeID") > 0)
            {
                EntityObject eoba = eolBaseDataAct.FindFirst("ID={0}", eoEntry.GetProperty("BaseDataActTypeID"));
                if (eoba != null)
                {

                    EntityObject eomapData = eoba.GetRelatedObject("BaseDataAccountMapID");
                    if (eomapData != null)
                    {
                        DataRow[] drAcct = dsAct.Tables[string.Format("act{0}", eoba.PrimaryKeyValue.ToString())].Select(string.Format("BillID={0}", BaseFunc.isNull(dr[this.EntityCol[(int)eomapData.GetProperty("EntityID")]], 0)), "Level desc");
                        if (drAcct.Length == 0)
                        {
                            return "";
                        }
                        else
                        {
                            ItemRuleID = Convert.ToInt32(drAcct[0]["VoucherItemRuleID"]);
                            return drAcct[0]["Account"].ToString();

                        }
                    }
                    else
                    {
                        return "";
                    }
                }
                else
                {
                    return "";
                }
            }
            else
            {
                // Fixed-account entries read the Act{id} column that GetAccountSelect added. For
                // example, zsVoucherAccountIDID 7 reads Act7, with null as an empty string.
                return (BaseFunc.isNull(dr[string.Format("Act{0}", eoEntry.GetProperty("zsVoucherAccountIDID"))], "").ToString());
            }
        }

    }
}
