/*
 * Turns warehouse bills that have both an out warehouse (w) and an in warehouse (w2) into
 * vouchers. GetSql returns one row per detail line, with an OrgType flag that is 1 when both sides
 * count as one organization, and item columns built by GetItemSelect from the aliases in
 * SetRelatedEntityHeader's maps. GetVoucher(DataTable) groups rows by GetTotalKey, which always
 * includes OrgType. For each group it calls GetVoucher(DataRow[]) once per sub type allowed by
 * that OrgType.
 */
namespace Jallevex.ExtendPort.Data.VoucherData
{
    using Jallevex.Common.Voucher;
    using Jallevex.Core;
    using Jallevex.MetaData;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using System.Text;

    internal class WHMoveVoucher : WHVoucher
    {
        public WHMoveVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, System.Collections.ArrayList _arrBills) : base(_objContext, _OrgID, _eoTemplate, _arrBills)
        {
        }

        public WHMoveVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, Dictionary<int, System.Collections.Generic.List<int>> _lsBills) : base(_objContext, _OrgID, _eoTemplate, _lsBills)
        {
        }

        /// <summary>
        /// Builds one of two queries depending on BaseFunc.isShareCenterPort. Both return one row
        /// per jzWHBillDetail line of unposted bills (isTrans=0, InOrOutID=3) whose out warehouse
        /// belongs to OrgID. Placeholders: {0} OrgID, {1} GetFilter(), {2} GetAccountSelect(), {3}
        /// GetItemSelect(), {4} the template key used by the v and v2 subqueries.
        /// </summary>
        protected override string GetSql()
        {
            StringBuilder builder = new StringBuilder();
            if (BaseFunc.isShareCenterPort(objContext, OrgID))
            {
                // Shared-center variant. The sending organization comes from the out department
                // (OutDepartmentID), falling back to the out warehouse's organization; the
                // receiving one comes from DepartmentID, then the in warehouse. OrgType compares
                // the two sides' template OrgCodes, so two organizations sharing a code count as
                // one, and a missing code makes the comparison not true, giving 0. Grouping v/v2
                // by OrganizationID with Max keeps at most one row per organization, so these
                // joins never multiply detail rows.
                builder.AppendLine(string.Format(@"select 648 as EntityID,
a.BillNO,year(a.Date)*100+MOnth(a.Date) as YearPeriod, a.Date as Date,o.Name as OrgName,e.Name as EmpName
 ,w.Name as Warehouse,r.Name as RelatedOrg,mg.Name as MaterialGroup,m.Name as Material,isNull(u.Name,'') as MaterialUseType,InWarehouseBillno,b.CurQty,b.Price,mu.Name as Unit
,b.TaxRate
,d.Name as DeptName,o.ID  as OrganizationID,a.EmployeeID as EmployeeID,a.DepartmentID
,a.WareHouseID, a.RelatedOrgID,b.MaterialID,m.MaterialGroupID,isnull(b.MaterialUseTypeID,a.MaterialUseTypeID) as MaterialUseTypeID
,o2.ID as InOrganizationID,w2.Name as InWareHouse,a.InWareHouseID
,case when v.OrgCode=v2.OrgCode then 1 else 0 end as OrgType
,a.Description ,b.Amount,b.TaxAmount,b.Tax,b.NoTaxAmount ,a.ID as BillID {2} {3}
from jzWareHouseBill a 
left join jzWHBillDetail b on a.id=b.WarehouseBillID
left join jzWarehouse w on a.WarehouseID=w.id
left join jzDepartment d on a.OutDepartmentID=d.ID
left join jzOrganization o on isnull(d.OrganizationID,w.OrganizationID)=o.ID
left join jzEmployee e on a.EmployeeID=e.ID
 left join jzRelatedOrg r on a.RelatedOrgID=r.ID
left join jzMaterial m on b.MaterialID=m.id
left join jzMaterialGroup mg on m.MaterialGroupID=mg.id
left join jzMaterialUseType u on isnull(b.MaterialUseTypeID,a.MaterialUseTypeID)=u.id
left join jzMeasureUnit mu on b.MeasureUnitID=mu.id
left join jzDepartment d2 on a.DepartmentID=d2.ID
left join jzWareHouse w2 on a.InWareHouseID=w2.ID
left Join jzOrganization o2 on isnull(d2.OrganizationID,w2.OrganizationID)=o2.ID
left Join (select OrganizationID,Max(OrgCode) as OrgCode, Max(AccountNumber) as AccountNumber from jzVoucherTemplateOrg where VoucherTemplateID= {4} group by OrganizationID) v on o.ID=v.OrganizationID
left join (select OrganizationID,Max(OrgCode) as OrgCode,Max(AccountNumber) as AccountNumber from jzVoucherTemplateOrg where VoucherTemplateID= {4} group by OrganizationID) v2 on o2.ID=v2.OrganizationID

 where 1=1 and w.OrganizationID={0} and a.isTrans=0 and a.InOrOutID=3 {1}

", OrgID, GetFilter(), GetAccountSelect(), GetItemSelect(), eoTemplate.PrimaryKeyValue));
            }
            else
            {
                // Plain variant: OrganizationID comes straight from w and InOrganizationID from
                // w2. OrgType is 1 only when both warehouses share an organization ID, and a
                // missing in warehouse leaves it 0. v and v2 are still joined so the
                // account-number columns from GetItemSelect resolve here too.
                builder.AppendLine(string.Format(@"select 648 as EntityID,
a.BillNO,year(a.Date)*100+MOnth(a.Date) as YearPeriod, a.Date as Date,o.Name as OrgName,e.Name as EmpName
 ,w.Name as Warehouse,r.Name as RelatedOrg,mg.Name as MaterialGroup,m.Name as Material,isNull(u.Name,'') as MaterialUseType,InWarehouseBillno,b.CurQty,b.Price,mu.Name as Unit
,b.TaxRate
,d.Name as DeptName,w.OrganizationID as OrganizationID,a.EmployeeID as EmployeeID,a.DepartmentID
,a.WareHouseID, a.RelatedOrgID,b.MaterialID,m.MaterialGroupID,isnull(b.MaterialUseTypeID,a.MaterialUseTypeID) as MaterialUseTypeID
,w2.OrganizationID as InOrganizationID,w2.Name as InWareHouse,a.InWareHouseID
,case when w.OrganizationID=w2.OrganizationID then 1 else 0 end as OrgType
,a.Description ,b.Amount,b.TaxAmount,b.Tax,b.NoTaxAmount ,a.ID as BillID {2} {3}
from jzWareHouseBill a 
left join jzWHBillDetail b on a.id=b.WarehouseBillID
left join jzWarehouse w on a.WarehouseID=w.id
left join jzWareHouse w2 on a.InWareHouseID=w2.ID
left join jzOrganization o on w.OrganizationID=o.ID
left join jzOrganization o2 on w2.OrganizationID=o2.ID
left join jzEmployee e on a.EmployeeID=e.ID
left join jzDepartment d on a.DepartmentID=d.ID
 left join jzRelatedOrg r on a.RelatedOrgID=r.ID
left join jzMaterial m on b.MaterialID=m.id
left join jzMaterialGroup mg on m.MaterialGroupID=mg.id
left join jzMaterialUseType u on isnull(b.MaterialUseTypeID,a.MaterialUseTypeID)=u.id
left join jzMeasureUnit mu on b.MeasureUnitID=mu.id
left Join (select OrganizationID,Max(OrgCode) as OrgCode, Max(AccountNumber) as AccountNumber from jzVoucherTemplateOrg where VoucherTemplateID= {4} group by OrganizationID) v on o.ID=v.OrganizationID
left join (select OrganizationID,Max(OrgCode) as OrgCode,Max(AccountNumber) as AccountNumber from jzVoucherTemplateOrg where VoucherTemplateID= {4} group by OrganizationID) v2 on o2.ID=v2.OrganizationID


 where 1=1 and w.OrganizationID={0} and a.isTrans=0 and a.InOrOutID=3 {1}

", OrgID, GetFilter(), GetAccountSelect(), GetItemSelect(), eoTemplate.PrimaryKeyValue));
            }
            return builder.ToString();
        }

        /// <summary>
        /// For each item detail, emits a literal ItemClass column and an ItemNumber/ItemName pair,
        /// all suffixed with the detail's primary key: a detail with key 17 yields ItemClass17,
        /// ItemNumber17 and ItemName17. The text fills GetSql's {3} slot, so every expression must
        /// use aliases joined there.
        /// </summary>
        protected override string GetItemSelect()
        {
            Hashtable hashtable = new Hashtable();
            StringBuilder builder = new StringBuilder();
            foreach (EntityObject eoItem in this.eolItem)
            {
                // The hashtable remembers item keys already emitted, so an item listed twice in
                // eolItem adds its columns once rather than producing duplicate column names.
                if (!hashtable.ContainsKey((int) eoItem.PrimaryKeyValue))
                {
                    hashtable[(int) eoItem.PrimaryKeyValue] = 0;
                    foreach (EntityObject eoItemDetail in eoItem.GetChildEntityObjects(2274480))
                    {
                        builder.AppendLine(string.Format(",'{0}' as ItemClass{1}", eoItemDetail.GetProperty("ClassName"), eoItemDetail.PrimaryKeyValue));
                        // A detail bound to an entity with a number column reads its values from
                        // the joined table through GetItemEntityCol. Every other detail, including
                        // an entity whose NumberCol is empty, falls through to the token checks
                        // below.
                        if (((int) eoItemDetail.GetProperty("EntityID")) > 0 && (eoItemDetail.GetProperty("NumberCol").ToString() != ""))
                        {
                            // For entity 392 under business type 14 the in-side organization
                            // alias is used, so the item reflects the receiving company.
                            if (((int) eoItemDetail.GetProperty("EntityID")) == 392 && (((int) eoItem.GetProperty("VoucherBizTypeID")) == 14))
                            {
                                builder.AppendLine(string.Format(",{0} as ItemNumber{1},{2} as ItemName{1}", GetItemEntityCol(eoItemDetail, true, true), eoItemDetail.PrimaryKeyValue, GetItemEntityCol(eoItemDetail, false, true)));
                            }
                            else
                            {
                                builder.AppendLine(string.Format(",{0} as ItemNumber{1},{2} as ItemName{1}", GetItemEntityCol(eoItemDetail, true, false), eoItemDetail.PrimaryKeyValue, GetItemEntityCol(eoItemDetail, false, false)));
                            }
                        }
                        else if (!(eoItemDetail.GetProperty("NumberCol").ToString() == "<转入公司编码>"))
                        {
                            if (eoItemDetail.GetProperty("NumberCol").ToString() == "<转出公司编码>")
                            {
                                // Number and name both carry AccountNumber because the v subquery
                                // exposes only OrganizationID, OrgCode and AccountNumber.
                                builder.AppendLine(string.Format(",{0} as ItemNumber{1},{2} as ItemName{1}", "v.AccountNumber", eoItemDetail.PrimaryKeyValue, "v.AccountNumber"));
                            }
                            else
                            {
                                builder.AppendLine(string.Format(",'{0}' as ItemNumber{1},'{2}' as ItemName{1}", eoItemDetail.GetProperty("NumberCol"), eoItemDetail.PrimaryKeyValue, eoItemDetail.GetProperty("NameCol")));
                            }
                        }
                        else
                        {
                            builder.AppendLine(string.Format(",{0} as ItemNumber{1},{2} as ItemName{1}", "v2.AccountNumber", eoItemDetail.PrimaryKeyValue, "v2.AccountNumber"));
                        }
                    }
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Returns NumberCol or NameCol prefixed with an EntityHeader alias, looked up by the
        /// detail's EntityID, or by key 0 when isInOrg asks for the receiving side. Without an
        /// alias the column name comes back as a quoted literal with a trailing space. Example:
        /// EntityID 392 with NumberCol Code gives o.Code, or o2.Code with isInOrg; an unmapped
        /// EntityID gives 'Code' .
        /// </summary>
        protected string GetItemEntityCol(EntityObject eo, bool isNumber, bool isInOrg = false)
        {
            string str = eo.GetProperty("NumberCol").ToString();
            if (!isNumber)
            {
                str = eo.GetProperty("NameCol").ToString();
            }
            if (isInOrg)
            {
                if (this.EntityHeader.ContainsKey(0))
                {
                    return string.Format("{0}.{1}", this.EntityHeader[0], str);
                }
                return string.Format("'{0}' ", str);
            }
            if (this.EntityHeader.ContainsKey((int) eo.GetProperty("EntityID")))
            {
                return string.Format("{0}.{1}", this.EntityHeader[(int) eo.GetProperty("EntityID")], str);
            }
            return string.Format("'{0}' ", str);
        }

        /// <summary>
        /// Fills three maps keyed by entity ID. EntityHeader holds the SQL alias, EntityCol the row
        /// column holding that entity's ID, and EntityTable the source table. Key 0 maps to the
        /// receiving side (alias o2, column InOrganizationID) and has no EntityTable entry.
        /// </summary>
        protected override void SetRelatedEntityHeader()
        {
            this.EntityHeader = new Dictionary<int, string>();
            this.EntityHeader.Add(392, "o");
            this.EntityHeader.Add(0, "o2");
            this.EntityHeader.Add(996, "d");
            this.EntityHeader.Add(223, "e");
            this.EntityHeader.Add(988, "r");
            this.EntityHeader.Add(642, "m");
            this.EntityHeader.Add(645, "mg");
            this.EntityHeader.Add(2270557, "u");
            this.EntityHeader.Add(644, "w");
            this.EntityHeader.Add(2270614, "c");
            this.EntityCol = new Dictionary<int, string>();
            this.EntityCol.Add(392, "OrganizationID");
            this.EntityCol.Add(0, "InOrganizationID");
            this.EntityCol.Add(996, "DepartmentID");
            this.EntityCol.Add(223, "EmployeeID");
            this.EntityCol.Add(988, "RelatedOrgID");
            this.EntityCol.Add(642, "MaterialID");
            this.EntityCol.Add(645, "MaterialGroupID");
            this.EntityCol.Add(2270557, "MaterialUseTypeID");
            this.EntityCol.Add(644, "WarehouseID");
            this.EntityCol.Add(2270614, "ProjectCostTypeID");
            this.EntityTable = new Dictionary<int, string>();
            this.EntityTable.Add(392, "jzOrganization");
            this.EntityTable.Add(996, "jzDepartment");
            this.EntityTable.Add(223, "jzEmployee");
            this.EntityTable.Add(988, "jzRelatedOrg");
            this.EntityTable.Add(642, "jzMaterial");
            this.EntityTable.Add(645, "jzMaterialGroup");
            this.EntityTable.Add(2270557, "jzMaterialUseType");
            this.EntityTable.Add(644, "jzWarehouse");
            this.EntityTable.Add(2270614, "jzProjectCostType");
        }

        /// <summary>
        /// Takes the base summary and fills two bracketed placeholders with the row's out and in
        /// warehouse names, using empty text for null. DataRow name lookup falls back to a
        /// case-insensitive match, so WareHouse finds the Warehouse column. Any exception, such as
        /// a missing column, is swallowed, and replacements already made are kept.
        /// </summary>
        protected override string GetAbstract(EntityObject eoEntry, DataRow dr)
        {
            string str = base.GetAbstract(eoEntry, dr);
            try
            {
                str = str.Replace("[调出仓库]", BaseFunc.isNull(dr["WareHouse"], "").ToString());
                str = str.Replace("[调入仓库]", BaseFunc.isNull(dr["InWareHouse"], "").ToString());
            }
            catch
            {
            }
            return str;
        }

        /// <summary>
        /// Returns a grouping key and sets strSelect to a DataTable.Select filter for the same
        /// group. Each total type adds key_value to the key and ColName='value' to the filter, with
        /// single quotes doubled. OrgType comes last in both, so same- and cross-organization rows
        /// never share a group. Example: total type 5 on column BillNO, a row with BillNO A1 and
        /// OrgType 0 gives key 5_A1_0 and filter 1=1 and BillNO='A1' and OrgType=0.
        /// </summary>
        protected override string GetTotalKey(DataRow dr, ref string strSelect)
        {
            StringBuilder builder = new StringBuilder();
            strSelect = "1=1";
            foreach (EntityObject eoTotalType in this.eolTotalType)
            {
                builder.Append(string.Format("{0}_{1}", eoTotalType.PrimaryKeyValue, dr[eoTotalType.GetRelatedObject("VoucherBizTotalItemID").GetProperty("ColName").ToString().Trim()]));
                strSelect = string.Concat(new object[] { strSelect, " and ", eoTotalType.GetRelatedObject("VoucherBizTotalItemID").GetProperty("ColName"), "='", Convert.ToString(dr[eoTotalType.GetRelatedObject("VoucherBizTotalItemID").GetProperty("ColName").ToString().Trim()]).Replace("'", "''"), "'" });
            }
            builder.AppendFormat("_{0}", dr["OrgType"]);
            strSelect = string.Concat(new object[] { strSelect, " and OrgType=", dr["OrgType"] });
            return builder.ToString();
        }

        /// <summary>
        /// The first row with a given key selects its whole group, and later rows with that key are
        /// skipped. A null result from the per-group overload means no entries, so nothing is
        /// added. Failures are logged and rethrown as a new Exception carrying the message and
        /// stack trace.
        /// </summary>
        public override List<VoucherBill> GetVoucher(DataTable dt, DataSet dsAct, DataSet dsItem)
        {
            VoucherBill bill;
            try
            {
                Hashtable hashtable = new Hashtable();
                List<VoucherBill> vouBills = new List<VoucherBill>();
                string strSelect = "";
                foreach (DataRow row in dt.Rows)
                {
                    string totalKey = this.GetTotalKey(row, ref strSelect);
                    if (!hashtable.ContainsKey(totalKey))
                    {
                        hashtable[totalKey] = strSelect;
                        // Select scans the whole table, so every row of the group, not just the
                        // current one, goes into the same vouchers.
                        DataRow[] drs = dt.Select(strSelect);
                        if (drs.Length != 0)
                        {
                            foreach (EntityObject eoSubType in this.eoBiz.GetChildEntityObjects(2275038))
                            {
                                // OrgType 1 uses only the sub type with key 1, and OrgType 0 uses
                                // every sub type except key 1, so a cross-organization group can
                                // yield one voucher per remaining sub type.
                                if ((Convert.ToInt32(drs[0]["OrgType"]) == 1) && ((int)eoSubType.PrimaryKeyValue != 1))
                                {
                                    continue;
                                }
                                if ((Convert.ToInt32(drs[0]["OrgType"]) == 0) && ((int)eoSubType.PrimaryKeyValue == 1))
                                {
                                    continue;
                                }

                                bill = this.GetVoucher(drs, dsAct, dsItem, eoSubType);
                                if (bill != null)
                                {
                                    vouBills.Add(bill);
                                }
                            }
                        }
                    }
                }
                return vouBills;
            }
            catch (Exception exception)
            {
                base.log.Write(string.Format("执行GetVoucher(DataTable dt,DataSet dsAct,DataSet dsItem)方法出错：{0}\n\r{1}", exception.Message, exception.StackTrace));
                throw new Exception(string.Format("执行GetVoucher(DataTable dt,DataSet dsAct,DataSet dsItem)方法出错：{0}\n\r{1}", exception.Message, exception.StackTrace));
            }
        }

        /// <summary>
        /// Builds one voucher for a row group and a sub type, taking date, period and organization
        /// from the first row. Entries come from GetEntry for each matching template entry and row,
        /// and the result is null when no entry was added.
        /// </summary>
        public virtual VoucherBill GetVoucher(DataRow[] drs, DataSet dsAct, DataSet dsItem, EntityObject eoType)
        {
            try
            {
                VoucherBill bill = new VoucherBill();
                DateTime dt = DateTime.Now;
                int result = Convert.ToInt32(drs[0]["YearPeriod"]);
                // With PeridFromCheckDate set, date and period follow CheckDate, or the current
                // time when CheckDate is null, but never fall before the bill Date: an earlier
                // value is replaced by Date and the query's YearPeriod. The {1:00} format pads the
                // month, so month 7 gives the year followed by 07, matching year*100+month in the
                // SQL.
                if (this.PeridFromCheckDate)
                {
                    if (drs[0]["CheckDate"] != DBNull.Value)
                    {
                        dt = Convert.ToDateTime(drs[0]["CheckDate"]);
                    }
                    result = Convert.ToInt32(string.Format("{0}{1:00}", dt.Year, dt.Month));

                    if (dt < Convert.ToDateTime(drs[0]["Date"]))
                    {
                        dt = Convert.ToDateTime(drs[0]["Date"]);
                        result = Convert.ToInt32(drs[0]["YearPeriod"]);
                    }
                }
                else
                {
                    dt = Convert.ToDateTime(drs[0]["Date"]);
                }
                bill.VoucherType = this.eoTemplate.GetProperty("VoucherType").ToString();
                bill.CompanyNum = this.eoTemplate.GetProperty("CompanyNum").ToString();
                bill.Date = dt;
                bill.IsHelpItem = (bool)this.eoTemplate.GetProperty("isHelpItem");
                bill.HtEntry = new Hashtable();
                bill.Entrys = new List<VoucherEntry>();
                // Sub type 6 books to the receiving organization and every other sub type to the
                // sending one; an ID of 0 falls back to this.OrgID.
                if (((int)eoType.PrimaryKeyValue) == 6)
                {
                    if (Convert.ToInt32(drs[0]["InOrganizationID"]) == 0)
                    {
                        bill.OrgID = this.OrgID;
                    }
                    else
                    {
                        bill.OrgID = Convert.ToInt32(drs[0]["InOrganizationID"]);
                    }
                }
                else if (Convert.ToInt32(drs[0]["OrganizationID"]) == 0)
                {
                    bill.OrgID = this.OrgID;
                }
                else
                {
                    bill.OrgID = Convert.ToInt32(drs[0]["OrganizationID"]);
                }

                bill.EntityID = this.EntityID;
                bill.Year = bill.Date.Year;
                bill.Period = result;
                // A new GUID with hyphens removed gives each bill a 32-character RefNo.
                string newGUID = Guid.NewGuid().ToString().Replace("-", "");
                bill.RefNo = newGUID;
                EntityObjectList eolOrg = new EntityObjectList();
                // Template org rows are read only when entity 2274564 is defined; otherwise
                // CompanyNum keeps the template's value. A row for bill.OrgID with a non-empty
                // OrgCode overrides it, and AccountNumber is copied only if that entity map has
                // the column.
                if (new DataEntityFactory(this.objContext).FindObject(2274564) != null)
                {
                    eolOrg = this.eoTemplate.GetChildEntityObjects(2274564);
                }
                if (eolOrg.Count > 0)
                {
                    EntityObject eo = eolOrg.FindFirst("OrganizationID={0} and OrgCode!=''", new object[] { bill.OrgID });
                    if (eo != null)
                    {
                        bill.CompanyNum = eo.GetProperty("OrgCode").ToString();
                        if (eo.EntityMap.GetDataEntityCol("AccountNumber") != null)
                        {
                            bill.AccountNumber = eo.GetProperty("AccountNumber").ToString();
                        }
                    }
                }
                // The user fields come from the row for the current user, else the first row, else
                // empty strings.
                EntityObject eoUser = this.eolUser.FindFirst("SysUserID={0}", new object[] { this.objContext.UserID });
                if ((eoUser == null) && (this.eolUser.Count > 0))
                {
                    eoUser = this.eolUser[0];
                }
                if (eoUser != null)
                {
                    bill.Creater = eoUser.GetProperty("Creater").ToString();
                    bill.Poster = eoUser.GetProperty("Poster").ToString();
                    bill.Checker = eoUser.GetProperty("Checker").ToString();
                }
                else
                {
                    bill.Creater = "";
                    bill.Poster = "";
                    bill.Checker = "";
                }
                int bizTypeID = 0;
                // Reset per voucher, so the by-bill dedup below works within one voucher only.
                this.lstDistinctBills = new List<string>();
                foreach (EntityObject eoEntry in this.eolVoucherEntry)
                {
                    // An entry with VoucherBizMutiTypeID 0 or less applies to every sub type;
                    // otherwise it applies only to the matching one.
                    if ((((int)eoEntry.GetProperty("VoucherBizMutiTypeID")) <= 0) || (((int)eoEntry.GetProperty("VoucherBizMutiTypeID")) == ((int)eoType.PrimaryKeyValue)))
                    {
                        foreach (DataRow row in drs)
                        {
                            if (row.Table.Columns.Contains("BizTypeID"))
                            {
                                // bizTypeID keeps its last value when the column is absent, so 0 then
                                // means every business type matches.
                                bizTypeID = Convert.ToInt32(row["BizTypeID"]);
                            }
                            if ((bizTypeID <= 0) || (((int)eoEntry.GetProperty("VoucherBizTypeID")) == bizTypeID))
                            {
                                // For isByBill amounts, the EntityID_BillID_AmountID_DC key lets
                                // each bill post that amount once per direction. Because the query
                                // returns one row per detail line, a bill with three details would
                                // otherwise post it three times.
                                if ((eoEntry.GetRelatedObject("VoucherBizTypeAmountID").EntityMap.GetDataEntityCol("isByBill") != null) && ((bool)eoEntry.GetRelatedObject("VoucherBizTypeAmountID").GetProperty("isByBill")))
                                {
                                    if (this.lstDistinctBills.Contains(string.Format("{0}_{1}_{2}_{3}", new object[] { row["EntityID"], row["BillID"], eoEntry.GetProperty("VoucherBizTypeAmountID"), eoEntry.GetProperty("DC") })))
                                    {
                                        continue;
                                    }
                                    this.lstDistinctBills.Add(string.Format("{0}_{1}_{2}_{3}", new object[] { row["EntityID"], row["BillID"], eoEntry.GetProperty("VoucherBizTypeAmountID"), eoEntry.GetProperty("DC") }));
                                }
                                // GetEntry receives the bill, and the Entrys count checked at the
                                // end decides whether the voucher is returned.
                                this.GetEntry(row, dsAct, dsItem, eoEntry, bill);

                                int billId = Convert.ToInt32(row["BillID"]);
                                // With EntityID 0, lsBills records each source bill ID once under
                                // its row's EntityID; ListBills collects the distinct bill IDs in
                                // every case.
                                if (this.EntityID == 0)
                                {
                                    int key = Convert.ToInt32(row["EntityID"]);
                                    if (bill.lsBills.ContainsKey(key))
                                    {
                                        List<int> list = bill.lsBills[key];
                                        if (!list.Contains(billId))
                                        {
                                            list.Add(billId);
                                        }
                                    }
                                    else
                                    {
                                        List<int> list2 = new List<int>();
                                        list2.Add(billId);
                                        bill.lsBills.Add(key, list2);
                                    }
                                }
                                if (!bill.ListBills.Contains(billId))
                                {
                                    bill.ListBills.Add(billId);
                                }
                            }
                        }
                    }
                }
                if (bill.Entrys.Count == 0)
                {
                    return null;
                }
                return bill;
            }
            catch (Exception exception)
            {
                base.log.Write(string.Format("执行GetVoucher(DataRow[] drs, DataSet dsAct, DataSet dsItem)方法出错：{0}\n\r{1}", exception.Message, exception.StackTrace));
                throw new Exception(string.Format("执行GetVoucher(DataRow[] drs, DataSet dsAct, DataSet dsItem)方法出错：{0}\n\r{1}", exception.Message, exception.StackTrace));
            }
        }
    }
}
