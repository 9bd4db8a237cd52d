/*
 * Produces accounting vouchers for approved toll amount adjustment bills. GetSql returns one row
 * per adjustment detail, drawn from general, meter and temporary toll adjustments and split into
 * amounts for earlier periods and for the current, already transferred period, each also given
 * negated. GetVoucher turns a group of those rows into one VoucherBill by matching every entry
 * template against every row through the business type, the entry filters and per-bill
 * de-duplication. GetAbstract fills in the adjustment placeholders of each entry's summary text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Jallevex.Common.Voucher;
using Jallevex.Core;
using System.Data;
using Jallevex.MetaData;
using Jallevex.Framework;

namespace Jallevex.ExtendPort.Data.VoucherData
{
    /// <summary>
    /// Inherits the toll voucher behaviour and overrides the summary text, the query, the approval
    /// filter and voucher assembly.
    /// </summary>
    class TollAdjustVoucher : TollVoucher
    {
        public TollAdjustVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, Dictionary<int, List<int>> _lsBills)
            : base(_objContext, _OrgID, _eoTemplate, _lsBills)
        {

        }

        /// <summary>
        /// Starts from the base summary and substitutes three placeholders from the row; a
        /// placeholder whose column is absent stays in the text, except the period, which falls
        /// back to the row's Date.
        /// </summary>
        protected override string GetAbstract(EntityObject eoEntry, DataRow dr)
        {
            string strAbstract = base.GetAbstract(eoEntry, dr);
            // AdjustPeriod from GetSql is year*100+month of the source toll's ShouldTollDate, and
            // the Date fallback is formatted yyyyMM, so either way month 7 of year Y reads as the
            // six digits of Y*100+7.
            if(dr.Table.Columns.Contains("AdjustPeriod"))
            {
                strAbstract = strAbstract.Replace("[调整源期间]", BaseFunc.isNull(dr["AdjustPeriod"],"").ToString());
            }
            else
            {
                strAbstract =strAbstract.Replace("[调整源期间]",  Convert.ToDateTime(dr["Date"]).ToString("yyyyMM"));
            }
            // A DBNull bill number becomes an empty string through ToString.
            if (dr.Table.Columns.Contains("AdjustBillno"))
            {
                strAbstract = strAbstract.Replace("[调整源单号]", dr["AdjustBillno"].ToString());
            }
            if (dr.Table.Columns.Contains("AdjustType"))
            {
                strAbstract = strAbstract.Replace("[调整类型]", dr["AdjustType"].ToString());
            }
            return strAbstract;
        }

        protected override string GetSql()
        {
            // Placeholders: {0} limits rows to the bill's own organisation (o is joined on
            // a.OrganizationID) when OrgID is positive, {1} is the base filter for this bill type,
            // and {2} and {3} add the account and item columns.
            StringBuilder sbSql = new StringBuilder();

            // A null lsBills selects every bill type, and a set without the adjustment type yields
            // an empty query.
            if (lsBills == null || lsBills.ContainsKey((int)BillEntityEnum.TollAmountAdjust))
            {
                    // x unions general, meter and temporary adjustment details, each with the
                    // source toll it adjusts; temporary tolls give TollGetTypeID 0. Only
                    // untransferred bills with Item 0 or 1 remain, as BizTypeID 3 or 4. Before
                    // columns hold the amount when the source period precedes the bill's month,
                    // CurTransed columns hold it when the period is that month and the source toll
                    // is transferred, and Sub columns are negations. Example: Amount 100 and
                    // TaxAmount 6 with the source two months earlier give BeforeAmount 100,
                    // BeforeNoTaxAmount 94, CurTransedAmount 0 and SubBeforeAmount -100.
                    sbSql.AppendLine(string.Format(@"select a.BillNO,year(a.Date)*100+MOnth(a.Date) as YearPeriod
                ,case when a.Item=0 then 3 else 4 end  as BizTypeID, a.Date as Date,o.Name as OrgName
                ,o.ID as OrganizationID,c.Name as Customer,c.ID as CustomerID,i.Name as TollItem,s.Name as SysUser 
                ,isNull(t.Name,'') as AdjustType
                ,isNull(i.ID,0) as TollItemID,x.Amount as Amount,x.TaxRate as TaxRate,x.TaxAmount as TaxAmount,x.Amount-x.TaxAmount as NoTaxAmount
                ,0.00 as Fee
                ,x.Amount as ActualAmount,x.AdjustBillno as AdjustBillno,year(x.ShouldTollDate)*100+MOnth(x.ShouldTollDate) as AdjustPeriod   
                 ,case when year(x.ShouldTollDate)*100+MOnth(x.ShouldTollDate)<year(a.Date)*100+MOnth(a.Date)  then x.Amount else 0 end as BeforeAmount
                 ,case when year(x.ShouldTollDate)*100+MOnth(x.ShouldTollDate)<year(a.Date)*100+MOnth(a.Date)  then x.TaxAmount else 0 end as BeforeTaxAmount
                 ,case when year(x.ShouldTollDate)*100+MOnth(x.ShouldTollDate)<year(a.Date)*100+MOnth(a.Date)  then x.Amount-x.TaxAmount else 0 end as BeforeNoTaxAmount

                 ,case when year(x.ShouldTollDate)*100+MOnth(x.ShouldTollDate)=year(a.Date)*100+MOnth(a.Date) and x.isTrans=1  then x.Amount else 0 end as CurTransedAmount
                 ,case when year(x.ShouldTollDate)*100+MOnth(x.ShouldTollDate)=year(a.Date)*100+MOnth(a.Date) and x.isTrans=1  then x.TaxAmount else 0 end as CurTransedTaxAmount
                 ,case when year(x.ShouldTollDate)*100+MOnth(x.ShouldTollDate)=year(a.Date)*100+MOnth(a.Date) and x.isTrans=1  then x.Amount-x.TaxAmount else 0 end as CurTransedNoTaxAmount


                ,i.Number as TollItemNumber,isNull(h.ID,0) as HouseID,h.Number as House,isNull(m.ID,0) as CommunityID,isNull(b.ID,0) as BuildID,m.Name as CommunityName,m.Number as CommunityNumber,a.Description

                ,case when c.IsBlack=1 then 1 else 0 end as BlackCustomer,x.TollGetTypeID as TollGetTypeID,x.ShouldTollDate,case when x.isTrans=1 then 1 else 0 end as TollTrans

,-x.Amount as SubAmount
,-x.TaxAmount as SubTaxAmount
,-(x.Amount-x.TaxAmount) as SubNoTaxAmount
      ,case when year(x.ShouldTollDate)*100+MOnth(x.ShouldTollDate)<year(a.Date)*100+MOnth(a.Date)  then -x.Amount else 0 end as SubBeforeAmount
                 ,case when year(x.ShouldTollDate)*100+MOnth(x.ShouldTollDate)<year(a.Date)*100+MOnth(a.Date)  then -x.TaxAmount else 0 end as SubBeforeTaxAmount
                 ,case when year(x.ShouldTollDate)*100+MOnth(x.ShouldTollDate)<year(a.Date)*100+MOnth(a.Date)  then -(x.Amount-x.TaxAmount) else 0 end as SubBeforeNoTaxAmount

                 ,case when year(x.ShouldTollDate)*100+MOnth(x.ShouldTollDate)=year(a.Date)*100+MOnth(a.Date) and x.isTrans=1  then -x.Amount else 0 end as SubCurTransedAmount
                 ,case when year(x.ShouldTollDate)*100+MOnth(x.ShouldTollDate)=year(a.Date)*100+MOnth(a.Date) and x.isTrans=1  then -x.TaxAmount else 0 end as SubCurTransedTaxAmount
                 ,case when year(x.ShouldTollDate)*100+MOnth(x.ShouldTollDate)=year(a.Date)*100+MOnth(a.Date) and x.isTrans=1  then -(x.Amount-x.TaxAmount) else 0 end as SubCurTransedNoTaxAmount


                ,2271133 as EntityID,a.ID as BillID,'0' as AID,'' as ChargePeriod,c.ExternalCode,h.OwnerPropertyID {2} {3}
        ,c.PropertyCustomerAttributeID
                from jzTollAmountAdjust a
                left join (
                            select a.TollAmountAdjustID,b.BIllNo as AdjustBillno,a.AdjustAmount as Amount,a.TaxAmount,b.TaxRate,b.ShouldTollDate,b.HOuseID,b.CustomerID,b.TollItemID,b.isTrans,b.TollGetTypeID  from jzGeneralTollAdjustDetail a left join jzGeneralToll b on a.GeneralTollID=b.ID 

                            union all 
 select a.TollAmountAdjustID, b.BIllNo as AdjustBillno,a.AdjustAmount as Amount,a.TaxAmount,b.TaxRate,b.ShouldTollDate,b.HOuseID,b.CustomerID,b.TollItemID,b.isTrans,b.TollGetTypeID  from jzMeterTollAdjustDetail a left join jzMeterToll b on a.MeterTollID=b.ID 

union all

 select  a.TollAmountAdjustID,b.BIllNo as AdjustBillno,a.AdjustAmount as Amount,a.TaxAmount,b.TaxRate,b.ShouldTollDate,b.HOuseID,b.CustomerID,b.TollItemID,b.isTrans,0 as TollGetTypeID  from jzTempTollAdjustDetail a left join jzTempToll b on a.TempTollID=b.ID 


                           ) x on a.ID=x.TollAmountAdjustID

                              left join jzTollAdjustType t on a.TollAdjustTypeID=t.id
                              left join jzHouse h on x.HouseID=h.Id
                              left join jzCustomer c on x.CustomerID=c.ID
                              left join jzTollItem i on x.TollItemID=i.ID
                              left join jzSysUser s on a.PreparerID=s.ID
                              left join jzOrganization o on a.OrganizationID=o.ID
                              left join jzBuild b on h.BuildID=b.ID
                              left join jzCommunity m on b.CommunityID=m.ID
                              left join jzOwnerProperty u on u.ID=h.OwnerPropertyID
                             
                where 1=1 and a.isTrans=0 {0} {1} and a.Item<2

", OrgID > 0 ? string.Format("and o.ID={0}", OrgID) : "", GetFilter((int)BillEntityEnum.TollAmountAdjust),GetAccountSelect(), GetItemSelect()));
            }

            return sbSql.ToString();
        }

        /// <summary>
        /// The fragment starts with " and " so it can be appended to an existing where clause.
        /// </summary>
        protected override string GetCheckFilter()
        {
            return " and a.CheckID>0";//只抓审核后的调账单
        }

        /// <summary>
        /// Builds one voucher from the rows in drs, which must hold at least one row: the first row
        /// supplies the period, date and organisation, and an empty array throws inside the try and
        /// is rethrown with its message and stack trace. Returns null when no entry template
        /// produced an entry.
        /// </summary>
        public override VoucherBill GetVoucher(DataRow[] drs, DataSet dsAct, DataSet dsItem)
        {
            try
            {

                VoucherBill voucher = new VoucherBill();

                DateTime dateVoucher = DateTime.Now;
                int iPeriod = Convert.ToInt32(drs[0]["YearPeriod"]);
                dateVoucher = Convert.ToDateTime(drs[0]["Date"]);

                voucher.VoucherType = eoTemplate.GetProperty("VoucherType").ToString();
                voucher.CompanyNum = eoTemplate.GetProperty("CompanyNum").ToString();
                voucher.Date = dateVoucher;
                voucher.IsHelpItem = (bool)eoTemplate.GetProperty("isHelpItem");
                voucher.HtEntry = new Hashtable();
                voucher.Entrys = new List<VoucherEntry>();
                // An OrganizationID of 0 in the first row falls back to the OrgID this instance
                // was built with.
                voucher.OrgID = Convert.ToInt32(drs[0]["OrganizationID"]) == 0 ? OrgID : Convert.ToInt32(drs[0]["OrganizationID"]);
                voucher.EntityID = EntityID;
                voucher.Year = voucher.Date.Year;
                voucher.Period = iPeriod;
                // A fresh GUID without hyphens, 32 hex characters, identifies this voucher.
                string strRefNo = Guid.NewGuid().ToString().Replace("-", "");
                voucher.RefNo = strRefNo;
                // Company-code rows are read only when that entity is defined; otherwise
                // eolCompanys stays empty and the template's CompanyNum is kept.
                DataEntity deCompany = new DataEntityFactory(objContext).FindObject(DataEntityEnum.VoucherCompanyCode);//自定义新建凭证基础资料
                EntityObjectList eolCompanys = new EntityObjectList();
                if (deCompany != null)
                {
                    eolCompanys = eoTemplate.GetChildEntityObjects(DataEntityEnum.VoucherCompanyCode);
                }

                if (eolCompanys.Count > 0)
                {
                    //找属于本组织的配置，优先级高
                    EntityObject eoCompany = eolCompanys.FindFirst("OrganizationID={0} and OrgCode!=''", voucher.OrgID);
                    // A matching row replaces CompanyNum with its OrgCode, and AccountNumber is
                    // copied only when that column exists in the entity.
                    if (eoCompany != null)
                    {
                        voucher.CompanyNum = eoCompany.GetProperty("OrgCode").ToString();
                        if (eoCompany.EntityMap.GetDataEntityCol("AccountNumber") != null)
                        {
                            voucher.AccountNumber = eoCompany.GetProperty("AccountNumber").ToString();
                        }
                    }
                }

                // Creator, poster and checker names come from the eolUser row for the current
                // user, else from the first row, else they are empty strings.
                EntityObject eo = eolUser.FindFirst("SysUserID={0}", objContext.UserID);
                if (eo == null && eolUser.Count > 0)
                {
                    eo = eolUser[0];
                }
                if (eo != null)
                {
                    voucher.Creater = eo.GetProperty("Creater").ToString();
                    voucher.Poster = eo.GetProperty("Poster").ToString();
                    voucher.Checker = eo.GetProperty("Checker").ToString();
                }
                else
                {
                    voucher.Creater = "";
                    voucher.Poster = "";
                    voucher.Checker = "";
                }

                // Stays -1 when rows have no BizTypeID column, in which case every entry template
                // applies to every row; rows from GetSql carry the column, so each of them sets it
                // before the check.
                int iBizType = -1;

                // Reset for each voucher, so per-bill de-duplication applies within one voucher
                // only; GetEntryFilter runs first because the loop reads dicEntryFilter and
                // DicEntryFieldFilter.
                lstDistinctBills = new List<string>();
                GetEntryFilter();//获取分录过滤条件

                // Every entry template is tried against every row; each continue below drops only
                // that template and row pair.
                foreach (EntityObject eoEntry in eolVoucherEntry)
                {
                    foreach (DataRow dr in drs)
                    {
                        if (dr.Table.Columns.Contains("BizTypeID"))
                        {
                            iBizType = Convert.ToInt32(dr["BizTypeID"]);
                        }
                        // A row with BizTypeID 4 (Item 1 in GetSql) reaches only entry templates
                        // whose VoucherBizMutiTypeID is 4.
                        if (iBizType < 0 || (int)eoEntry.GetProperty("VoucherBizMutiTypeID") == iBizType)
                        {
                            // Filters apply only when the entry template has a
                            // VoucherEntryFilterID column with a positive value.
                            if (eoEntry.EntityMap.GetDataEntityCol("VoucherEntryFilterID") != null
                                && (int)eoEntry.GetProperty("VoucherEntryFilterID") > 0
                                )
                            {
                                if (dicEntryFilter != null && dicEntryFilter.ContainsKey((int)eoEntry.GetProperty("VoucherEntryFilterID")))
                                {
                                    // The key pair holds the field name and an include flag, and
                                    // the list holds the integer values to compare with; a field
                                    // that is not a column of the row leaves the row in.
                                    KeyValuePair<KeyValuePair<string, bool>, List<int>> kvp = dicEntryFilter[(int)eoEntry.GetProperty("VoucherEntryFilterID")];
                                    if (dr.Table.Columns.Contains(kvp.Key.Key))
                                    {
                                        // The field is read as an integer, so a DBNull or
                                        // non-numeric value throws and ends the whole voucher
                                        // through the catch.
                                        int fValue = Convert.ToInt32(dr[kvp.Key.Key]);
                                        if (kvp.Key.Value)//是否匹配规则中的字段(true=匹配,false=条件值以外)
                                        {
                                            if (!kvp.Value.Contains(fValue))//不包含指定值则跳出
                                            {
                                                continue;
                                            }
                                        }
                                        else
                                        {
                                            if (kvp.Value.Contains(fValue))//等于指定值则跳出
                                            {
                                                continue;
                                            }
                                        }
                                    }
                                }

                                if (DicEntryFieldFilter != null && DicEntryFieldFilter.ContainsKey((int)eoEntry.GetProperty("VoucherEntryFilterID")))
                                {
                                    List<VoucherFieldFilter> ls = DicEntryFieldFilter[(int)eoEntry.GetProperty("VoucherEntryFilterID")];
                                    // isSkip stays true, keeping the row, unless a filter whose
                                    // field exists fails CheckFieldFilter; one failure is enough
                                    // to drop the row, and filters naming absent fields are
                                    // ignored.
                                    bool isSkip = true;
                                    foreach (VoucherFieldFilter vff in ls)
                                    {
                                        if (dr.Table.Columns.Contains(vff.FieldName) && !CheckFieldFilter(dr, vff))
                                        {
                                            isSkip = false;
                                            break;
                                        }
                                    }
                                    if (!isSkip)
                                    {
                                        continue;
                                    }
                                }
                            }

                            //是否按单据过滤，如果是则将此单据的相同的分录设置只出一次
                            if (eoEntry.GetRelatedObject("VoucherBizTypeAmountID").EntityMap.GetDataEntityCol("isByBill") != null &&
                                (bool)eoEntry.GetRelatedObject("VoucherBizTypeAmountID").GetProperty("isByBill"))
                            {//按单据过滤,order by id 很重要
                                // The key joins EntityID, BillID, amount type and DC, so bill 12
                                // with amount type 3 and DC 1 gives a key ending in _12_3_1; only
                                // the first such row in drs produces the entry, so row order
                                // decides which row is used.
                                if (lstDistinctBills.Contains(string.Format("{0}_{1}_{2}_{3}", dr["EntityID"], dr["BillID"], eoEntry.GetProperty("VoucherBizTypeAmountID"), eoEntry.GetProperty("DC"))))
                                {
                                    continue;
                                }
                                else
                                {
                                    lstDistinctBills.Add(string.Format("{0}_{1}_{2}_{3}", dr["EntityID"], dr["BillID"], eoEntry.GetProperty("VoucherBizTypeAmountID"), eoEntry.GetProperty("DC")));
                                }
                            }

                            // GetEntry receives the row, the account and item data sets and the
                            // voucher; whatever it adds to Entrys decides whether a voucher is
                            // returned at the end.
                            GetEntry(dr, dsAct, dsItem, eoEntry, voucher);

                            int iBillID = Convert.ToInt32(dr["BillID"]);

                            // With EntityID 0 the instance covers all bill types, so bill IDs are
                            // also recorded per row EntityID in voucher.lsBills, each ID once.
                            if (EntityID == 0)//所有单据取数
                            {
                                //记录单据
                                int iEntityID = Convert.ToInt32(dr["EntityID"]);
                                if (voucher.lsBills.ContainsKey(iEntityID))
                                {
                                    List<int> lsTemp = voucher.lsBills[iEntityID];
                                    if (!lsTemp.Contains(iBillID))
                                    {
                                        lsTemp.Add(iBillID);
                                    }
                                }
                                else
                                {
                                    List<int> lsTemp2 = new List<int>();
                                    lsTemp2.Add(iBillID);
                                    voucher.lsBills.Add(iEntityID, lsTemp2);
                                }
                            }

                            // ListBills is one flat list of distinct bill IDs, kept whatever the
                            // EntityID.
                            if (!voucher.ListBills.Contains(iBillID))
                            {
                                voucher.ListBills.Add(iBillID);
                            }
                        }
                    }
                }

                if (voucher.Entrys.Count == 0)
                {
                    return null;
                }

                return voucher;
            }
            catch (Exception ex)
            {
                // The same text is logged and then thrown as a new Exception, so callers see the
                // original message and stack trace but not the original exception type.
                log.Write(string.Format("执行GetVoucher(DataRow[] drs, DataSet dsAct, DataSet dsItem)方法出错：{0}\n\r{1}", ex.Message, ex.StackTrace));
                throw new Exception(string.Format("执行GetVoucher(DataRow[] drs, DataSet dsAct, DataSet dsItem)方法出错：{0}\n\r{1}", ex.Message, ex.StackTrace));
            }
        }

    }
}
