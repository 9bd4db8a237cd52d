/*
 * Builds SQL text that collects one foregift settlement bill's untransferred receipt rows and
 * payment rows in a shared column layout. Each builder wraps several UNION ALL branches in an
 * outer select sorted by EntityID and ID. Every branch is tagged with a fixed EntityID literal and
 * is limited to v.id equal to the bill and v.IsTrans=0. Extra base-data columns come from
 * GetRecBaseDataSelect or GetPayBaseDataSelect and are placed just before each FROM. The current
 * receipt builder also reads entity metadata to choose between two sources for prepaid amounts,
 * and the methods only return the SQL string without running it.
 */
using System.Text;


using Jallevex.Core;
using Jallevex.DAL;
using Jallevex.MetaData;
using Jallevex.RemoteObject;
using Jallevex.Runtime;
using Jallevex.Framework;


namespace Jallevex.ExtendPort.Data.ShareCenter
{
    public partial class Common
    {
        /// <summary>
        /// Returns receipt SQL with three branches, tagged EntityID 424, 746 and 965. The first
        /// covers cash journal rows reached through settlement refunds of type 3 (via CashJnlID)
        /// and type 2 (via ToCashJnlID). The second covers the prepaid journal linked by
        /// v.PreJnlID. The third covers negated refund amounts for refund types 1, 2 and 3. When
        /// bSourceCheck is false, every branch also requires v.CheckID&gt;0; when it is true, that
        /// condition is left out.
        /// </summary>
        public static string GetRecForegiftSettleTransSql_Old(ObjectContext objContext, int OrgID, ShareCenterConfig config, int bill, bool bSourceCheck)
        {
           
            // Fragments are appended in order, and AppendLine ends each one with a newline so the
            // "union all" separators never run into the text around them.
            StringBuilder sb = new StringBuilder();

            // Opens the derived table that is closed before the final ORDER BY. There are no
            // placeholders here, so Format returns the text unchanged.
            sb.AppendLine(string.Format(@"select * from (", new object[] { }));
           
            // UNION ALL matches columns by position, so this branch's aliases name the combined
            // result, and every later branch must keep the same count and order. The inner T1
            // union maps refund type 3 to CashJnlID and type 2 to ToCashJnlID, and the toll detail
            // union adds one row per toll item line, tagged 607, 608 or 610. The WHERE keeps only
            // journals with no jzPmJnlRefund row for EntityID 424 and NewBillID a.ID (j.ID IS
            // NULL), and it drops refunds whose journal is missing (a.ID IS NOT NULL).
            sb.AppendLine(string.Format(@"SELECT {0} AS EntityID,V.ID as ForegiftSettleID, a.ID,t.DetailEntityID,t.DetailID,t.DetailBill, a.BillNO, a.CustomerID, a.Date, MONTH(a.Date) AS Period, a.Date as ReceDate, ISNULL(b.OrganizationID, 0) AS OrganizationID, 
                              b.Name AS Customer, t.Amount,t.TaxAmount,t.TaxRate, a.Poundage, a.TransNo, ISNULL(a.SettleAccountID, 0) AS SettleAccountID,ISNULL(h.ID, 0) AS HouseID,isNull(h.Number,'') as HouseNumber, ISNULL(l.ID, 0) AS BuildID, 
                              ISNULL(y.ID, 0) AS CommunityID, ISNULL(p.ID, 0) AS HouseTypeID, ISNULL(t.TollItemID, 0) AS TollItemID, a.CurrencyID, a.SettleTypeID, 0 AS SourceType, 
                              isnull(b.name,'')+'-'+isnull(h.Number,'') as Description, i.Name AS TollItem, a.PreparerID,'无' as PosMacID,0 as PosMac,0 as isPending,'2274393_'+V.BillNo as LotNo
        {2}
        FROM         jzForegiftSettle AS v Inner join 
        (SELECT     ForegiftSettleID, ForgiftRefundID, CashJnlID
        FROM         jzForegiftSettleRefund
        WHERE     (RefundType = 3)
        UNION ALL
        SELECT     ForegiftSettleID, ForgiftRefundID, ToCashJnlID
        FROM         jzForegiftSettleRefund
        WHERE     (RefundType = 2)) T1 ON v.ID = T1.ForegiftSettleID
        left join jzCashJnl a ON a.ID =T1.CashJnlID
                      LEFT JOIN jzCustomer AS b ON a.CustomerID = b.ID LEFT JOIN
                              jzCustomerType AS c ON b.CustomerTypeID = c.ID LEFT JOIN
                              jzOrganization AS o ON b.OrganizationID = o.ID LEFT JOIN
                              jzSettleAccount AS s ON a.SettleAccountID = s.ID LEFT JOIN
                              jzBank AS k ON s.BankID = k.ID LEFT JOIN
                              jzCurrency AS cy ON a.CurrencyID = cy.ID LEFT JOIN
                                  (SELECT  607 as DetailEntityID,a.ID as DetailID,b.BillNo as DetailBill,a.AMount,a.TaxAmount,b.TaxRate,a.CashJnlID, b.HouseID, b.TollItemID
                                   FROM    jzCashJnlGeneralTollItem AS a LEFT JOIN jzGeneralToll AS b ON a.GeneralTollID = b.ID
                                   UNION ALL
                                   SELECT  608 as DetailEntityID,a.ID as DetailID,b.BillNo as DetailBill,a.AMount,a.TaxAmount,b.TaxRate,a.CashJnlID, b.HouseID, b.TollItemID 
                                   FROM    jzCashJnlMeterTollItem AS a LEFT JOIN jzMeterToll AS b ON a.MeterTollID = b.ID
                                   UNION ALL
                                   SELECT  610 as DetailEntityID,a.ID as DetailID,b.BillNo as DetailBill,a.AMount,a.TaxAmount,b.TaxRate,a.CashJnlID, b.HouseID, b.TollItemID
                                   FROM    jzCashJnlTempTollItem AS a LEFT JOIN jzTempToll AS b ON a.TempTollID = b.ID) AS t ON a.ID = t.CashJnlID LEFT JOIN
                              jzhouse AS h ON t.HouseID = h.ID LEFT JOIN
                              jzBuild AS l ON h.BuildID = l.ID LEFT JOIN
                              jzCommunity AS y ON l.CommunityID = y.ID LEFT JOIN
                              jzHouseUseTypeDetail AS p ON h.HouseUseTypeDetailID = p.ID LEFT JOIN
                              jzTollItem AS i ON t.TollItemID = i.ID LEFT JOIN
                              jzPmJnlRefund AS j ON j.EntityID = {0} AND j.NewBillID = a.ID
        WHERE  {3} (v.IsTrans = 0) AND (a.ID IS NOT NULL) AND (j.ID IS NULL) AND (a.IsTrans=0) and v.id={1}  
        ", 424, bill, GetRecBaseDataSelect(config, 0),(bSourceCheck?"":"(v.CheckID>0) and ")));
            // Separator between the cash journal branch and the prepaid journal branch; ALL keeps
            // duplicate rows instead of removing them.
            sb.AppendLine(" union all ");
            
            // Prepaid journal branch: rows exist only when v.PreJnlID>0 and the journal is found.
            // If no jzprjJnlTollItem row matches, the amount falls back to the journal amount,
            // TaxRate to 6, and TaxAmount to ROUND(Amount*0.06/1.06,2). For example, Amount 106
            // gives 6.00 and Amount 100 gives 5.66. DetailBill is the detail ID as trimmed text,
            // and TollItem falls back to a fixed name when the toll item is missing.
            sb.AppendLine(string.Format(@"select {0} as EntityID,V.ID as ForegiftSettleID,a.ID,t.DetailEntityID,t.DetailID,t.DetailBill,a.BillNo,a.CustomerID,a.Date
        ,Month(a.Date) as Period,a.Date as ReceDate,isNull(b.OrganizationID,0) as OrganizationID,b.Name as Customer,isnull(t.Amount,a.amount) as Amount,isnull(t.TaxAmount, ROUND(a.Amount * 0.06 / 1.06,2)) as TaxAmount,isNull(t.TaxRate,6) as TaxRate,a.Poundage
        ,a.TransNo,isNull(a.SettleAccountID,0) as SettleAccountID,isNull(h.id,0) as HouseID,isNull(h.Number,'') as HouseNumber,isNull(l.id,0) as BuildID,isNull(y.id,0) as CommunityID
        ,isNull(p.id,0) as HouseTypeID
        ,isNull(t.TollItemID,0) as TollItemID,a.CurrencyID,a.SettleTypeID,a.isPending,isnull(b.name,'')+'-'+isnull(h.Number,'') as Description,isnull(i.Name,'物业预收收费') as TollItem,a.PreparerID,'无' as PosMacID,0 as PosMac,0 as isPending,'2274393_'+V.BillNo as LotNo
        {2}
        from jzForegiftSettle v  left join jzPrejnl a on a.ID=v.PreJnlID 
                        left join jzCustomer b on a.CustomerID=b.ID
                        left join jzCustomerType c on b.CustomerTypeID=c.ID
                        left join jzOrganization o on b.OrganizationID=o.ID
                        left join jzSettleAccount s on a.SettleAccountID=s.ID
                        left join jzBank k on s.BankID=k.ID
                        left join jzCurrency cy on a.CurrencyID=cy.ID
                        left join (select 922 as DetailEntityID,a.id as DetailID,ltrim(str(a.id)) as DetailBill,a.Amount,a.TaxAmount,a.TaxRate,a.PreJnlID,a.TollItemID from jzprjJnlTollItem a left join jzPreJnl b on a.PreJnlID=b.id) t on a.ID=t.PreJnlID
        left join jzHouse h on a.HouseID=h.ID
        left join jzBuild l on h.buildid =l.id
        left join jzCommunity y on l.CommunityID=y.ID
        left join jzHouseUseTypeDetail p on h.HOuseUseTypeDetailID=p.ID
        left join jzTollItem i on t.TollItemID=i.ID
                        where {3} v.isTrans=0 and v.PreJnlID>0 and a.id is not null and a.IsTrans=0 and v.id={1}", 746, bill, GetRecBaseDataSelect(config, 0), (bSourceCheck ? "" : "(v.CheckID>0) and ")));
            
            // Separator before the refund branch; its amounts are negative, so they offset the
            // positive rows above when summed.
            sb.AppendLine(" union all ");
           
            // Refund branch: one row per settlement refund of type 1, 2 or 3, with Amount equal to
            // -1*RefundAmount. For example, a refund of 300 appears as -300. Tax and poundage are
            // fixed at 0. The toll item is the foregift item with the lowest ForegiftItemID among
            // the foregift's details. Refunds with no jzForgiftRefund row are excluded by the
            // T2.IsTrans=0 test, even though the join is a left join. Base data here uses
            // GetRecBaseDataSelect(config, 1) rather than 0.
            sb.AppendLine(string.Format(@"SELECT  {0} AS EntityID,V.ID as ForegiftSettleID, t2.ID,{0} as DetailEntityID,T2.ID as DetailID,t2.BillNo as DetailBill, t2.BillNO, a.CustomerID, t2.Date, MONTH(t2.RefundDate) AS Period, t2.RefundDate as ReceDate, ISNULL(b.OrganizationID, 0) AS OrganizationID, 
                              b.Name AS Customer, -1*(t2.RefundAmount) as Amount,0 as TaxAmount,0 as TaxRate,0 as Poundage, t2.TransNo, ISNULL(t2.SettleAccountID, 0) AS SettleAccountID,ISNULL(h.ID, 0) AS HouseID,isNull(h.Number,'') as HouseNumber, ISNULL(l.ID, 0) AS BuildID, 
                              ISNULL(y.ID, 0) AS CommunityID, ISNULL(p.ID, 0) AS HouseTypeID, isNull(i.ID,0) AS TollItemID, v.CurrencyID, t2.SettleTypeID, 0 AS SourceType, 
                              isnull(b.name,'')+'-'+isnull(h.Number,'') as Description, i.Name as TollItem, t2.PreparerID,'无' as PosMacID,0 as PosMac,0 as isPending,'2274393_'+V.BillNo as LotNo
        {2}
        FROM         jzForegiftSettle AS v Inner join jzForegiftSettleRefund  T1 ON v.ID = T1.ForegiftSettleID and (T1.RefundType=1 OR T1.RefundType=2 OR T1.RefundType=3)
        left join jzForgiftRefund as t2 on t2.ID=t1.ForgiftRefundID
        left join jzForegift a ON a.ID = v.ForegiftID
                      LEFT JOIN jzCustomer AS b ON a.CustomerID = b.ID LEFT JOIN
                      jzCustomerType AS c ON b.CustomerTypeID = c.ID LEFT JOIN
                              jzOrganization AS o ON b.OrganizationID = o.ID LEFT JOIN
                              jzSettleAccount AS s ON t2.SettleAccountID = s.ID LEFT JOIN
                              jzBank AS k ON s.BankID = k.ID LEFT JOIN
                              jzCurrency AS cy ON v.CurrencyID = cy.ID LEFT JOIN
                      (select ForegiftID,min(ForegiftItemID) as ForegiftItemID from 
                              ( 
                      select ForegiftID,ForegiftItemID from jzForgiftDetail 
                      ) ta group by ForegiftID
                        ) t on a.ID=t.ForegiftID LEFT JOIN
                              jzhouse AS h ON a.HouseID = h.ID LEFT JOIN
                              jzBuild AS l ON h.BuildID = l.ID LEFT JOIN
                              jzCommunity AS y ON l.CommunityID = y.ID LEFT JOIN
                              jzHouseUseTypeDetail AS p ON h.HouseUseTypeDetailID = p.ID
                              left join jzForegiftItem i on t.ForegiftItemID=i.ID
        WHERE  {3} (v.IsTrans = 0) and (T2.IsTrans=0) and v.id={1}
        ", 965, bill, GetRecBaseDataSelect(config, 1),(bSourceCheck?"":"(v.CheckID>0) and ")));
            
            // Closes the derived table. The ORDER BY can only apply to the whole union this way,
            // and it groups rows by EntityID and then by record ID.
            sb.AppendLine(") t order by EntityID,ID");

            // Only the text is returned; no query runs here.
            return sb.ToString();
        }

        /// <summary>
        /// Returns receipt SQL with three branches. Branch 424 covers fee amounts and cash items
        /// for settlements whose details sum to a positive ToMarginAmount or FeeAmount. Branch 746
        /// covers amounts moved to prepaid, taken from one of two tables depending on metadata.
        /// Branch 965 is a single negated total of the settled foregift. Each branch ends with an
        /// AccountNumber column so the union stays aligned, and only branch 746 fills it from the
        /// voucher setup of OrgID.
        /// </summary>
        public static string GetRecForegiftSettleTransSql(ObjectContext objContext, int OrgID, ShareCenterConfig config, int bill, bool bSourceCheck)
        {
            var sb = new StringBuilder();

            // Opens the derived table closed after the last branch; Format with no placeholders
            // leaves the text as is.
            sb.AppendLine(string.Format(@"select * from (", new object[] { }));

            // T1 admits the settlement only when its details sum to a positive ToMarginAmount or
            // FeeAmount. The t union then gives one fee row per settlement and toll item (tagged
            // 2274394, only when the fee sum is positive), plus one row per cash item (2274604).
            // DetailBill is 'F' plus DetailID for fee rows and 'T' plus DetailID otherwise; for
            // example, fee DetailID 15 gives 'F15'. Because t is left-joined, a settlement that
            // passes T1 but has no matching t rows still yields one row with null detail columns.
            sb.AppendLine(string.Format(@"SELECT {0} AS EntityID,V.ID as ForegiftSettleID, v.ID,t.DetailEntityID,t.DetailID,case when t.DetailEntityID=2274394 then 'F' else 'T' end+Cast(t.DetailID as nvarchar(20)) as DetailBill, v.BillNO, a.CustomerID, v.Date, MONTH(v.Date) AS Period, v.Date as ReceDate, ISNULL(v.OrganizationID, 0) AS OrganizationID, 
                              b.Name AS Customer, t.Amount,0 as TaxRate,t.TaxAmount, 0.00 as Poundage, v.TransNo, ISNULL(v.SettleAccountID, 0) AS SettleAccountID,ISNULL(h.ID, 0) AS HouseID,isNull(h.Number,'') as HouseNumber, ISNULL(l.ID, 0) AS BuildID, 
                              ISNULL(y.ID, 0) AS CommunityID, ISNULL(p.ID, 0) AS HouseTypeID, ISNULL(t.TollItemID, 0) AS TollItemID, v.CurrencyID, v.SettleTypeID, 0 AS SourceType, 
                              isnull(b.name,'')+'-'+isnull(h.Number,'') as Description, i.Name AS TollItem, v.PreparerID,'无' as PosMacID,0 as PosMac,0 as isPending,'2274393_'+V.BillNo as LotNo
        {2} ,' ' as AccountNumber
        FROM         jzForegiftSettle AS v Inner join 
        (SELECT     ForegiftSettleID
        FROM jzForegiftSettleDetail GROUP BY ForegiftSettleID
        HAVING (SUM(ToMarginAmount) > 0) OR (SUM(FeeAmount) > 0)) T1 ON v.ID = T1.ForegiftSettleID
        left join jzForegift a ON a.ID =v.ForegiftID
                      LEFT JOIN jzCustomer AS b ON a.CustomerID = b.ID LEFT JOIN
                              jzCustomerType AS c ON b.CustomerTypeID = c.ID LEFT JOIN
                              jzOrganization AS o ON b.OrganizationID = o.ID LEFT JOIN
                              jzSettleAccount AS s ON v.SettleAccountID = s.ID LEFT JOIN
                              jzBank AS k ON s.BankID = k.ID LEFT JOIN
                              jzCurrency AS cy ON a.CurrencyID = cy.ID LEFT JOIN
                              (SELECT 2274394 AS DetailEntityID,MIN(TA.ID) AS DetailID,TA.ForegiftSettleID,SUM(TA.FeeAmount) AS Amount,0.00 AS TaxAmount,MAX(TA.Description) AS Description,TB.TollItemID FROM jzForegiftSettleDetail AS TA INNER JOIN jzForegiftSettle AS TB ON TA.ForegiftSettleID = TB.ID GROUP BY TA.ForegiftSettleID,TB.TollItemID HAVING (SUM(TA.FeeAmount) > 0)
                              UNION ALL
                               SELECT 2274604 AS DetailEntityID,ID,ForegiftSettleID,Amount,TaxAmount,'' as Description,TollItemID FROM jzForegiftSettleCashItem) AS t ON v.ID = t.ForegiftSettleID LEFT JOIN
                              jzhouse AS h ON a.HouseID = h.ID LEFT JOIN
                              jzBuild AS l ON h.BuildID = l.ID LEFT JOIN
                              jzCommunity AS y ON l.CommunityID = y.ID LEFT JOIN
                              jzHouseUseTypeDetail AS p ON h.HouseUseTypeDetailID = p.ID LEFT JOIN
                              jzTollItem AS i ON t.TollItemID = i.ID
        WHERE  {3} (v.IsTrans = 0) and v.id={1}  
        ", 424, bill, GetRecBaseDataSelect(config, 0), (bSourceCheck ? "" : "(v.CheckID>0) and ")));

            // Separator before the prepaid branch; its SQL depends on the metadata check below.
            sb.AppendLine(" union all ");

            // Looks up entity metadata by a fixed ID. A null result sends the code to the
            // jzForegiftSettleDetail branch.
            DataEntity dataEntity = new DataEntityFactory(objContext).FindObject(2275111);
            // Starts as an empty list so feeList is never null when it is read below.
            EntityObjectList feeList = new EntityObjectList();
            if (dataEntity != null)
            {
                // Asks that entity for records with ForegiftSettleID equal to the bill, only to
                // find out whether any exist.
                feeList = EntityObjectFactory.GetInstance(objContext, dataEntity.EntityID).Find("ForegiftSettleID={0}", bill);
            }
            // When the entity is unknown or has no records for this bill, prepaid amounts are
            // built from jzForegiftSettleDetail.ToPreAmount; otherwise they come from
            // jzForegiftSettleToPreJnl.
            if (dataEntity == null || feeList.Count == 0)
            {
                // The inner join on t drops the settlement unless some detail has ToPreAmount>0,
                // and it produces one row per toll item. Tax is worked out per detail as
                // Round(ToPreAmount*(TaxRate/100)/((100+TaxRate)/100),2) and then summed. For
                // example, 212 at rate 6 gives 12.00. TaxRate is the largest rate in the group. vs
                // picks the largest voucher account number per toll item for OrgID, and a missing
                // match becomes ''.
                sb.AppendLine(string.Format(@"select {0} as EntityID,V.ID as ForegiftSettleID,v.ID,t.DetailEntityID,t.DetailID,ltrim(str(DetailID)) as DetailBill,v.BillNo,a.CustomerID,v.Date
        ,Month(v.Date) as Period,v.Date as ReceDate,isNull(b.OrganizationID,0) as OrganizationID,b.Name as Customer,isnull(t.Amount,0) as Amount,isNull(t.TaxRate,0) as TaxRate,isnull(t.TaxAmount,0) as TaxAmount,0 as Poundage
        ,v.TransNo,isNull(v.SettleAccountID,0) as SettleAccountID,isNull(h.id,0) as HouseID,isNull(h.Number,'') as HouseNumber,isNull(l.id,0) as BuildID,isNull(y.id,0) as CommunityID
        ,isNull(p.id,0) as HouseTypeID
        ,isNull(t.TollItemID,0) as TollItemID,v.CurrencyID,v.SettleTypeID,0 as isPending,isnull(b.name,'')+'-'+isnull(h.Number,'') as Description,isnull(i.Name,'物业预收收费') as TollItem,v.PreparerID,'无' as PosMacID,0 as PosMac,0 as isPending,'2274393_'+V.BillNo as LotNo
        {2}  ,isNull(vs.AccountNumber,'') as AccountNumber
        from jzForegiftSettle v  inner join jzForegift a on a.ID=v.ForegiftID 
                        left join jzCustomer b on a.CustomerID=b.ID
                        left join jzCustomerType c on b.CustomerTypeID=c.ID
                        left join jzOrganization o on b.OrganizationID=o.ID
                        left join jzSettleAccount s on v.SettleAccountID=s.ID
                        left join jzBank k on s.BankID=k.ID
                        left join jzCurrency cy on a.CurrencyID=cy.ID
                        inner join (SELECT 2274394 AS DetailEntityID,MIN(ID) AS DetailID,ForegiftSettleID,MIN(ForgiftDetailID) AS ForgiftDetailID,MAX(Description) AS Description,SUM(ToPreAmount) AS Amount,Max(TaxRate) as TaxRate, Sum(Round(ToPreAmount * (TaxRate / 100.00) / ((100 + TaxRate) / 100.00), 2)) AS TaxAmount,TollItemID 
                              FROM jzForegiftSettleDetail WHERE (ToPreAmount > 0) GROUP BY ForegiftSettleID,TollItemID) t on v.ID=t.ForegiftSettleID
        left join jzHouse h on a.HouseID=h.ID
        left join jzBuild l on h.buildid =l.id
        left join jzCommunity y on l.CommunityID=y.ID
        left join jzHouseUseTypeDetail p on h.HOuseUseTypeDetailID=p.ID
        left join jzTollItem i on t.TollItemID=i.ID
left join ( select c.TollItemID,isnull(Max(d.Number),'')  as AccountNumber from jzVoucherOrgSet a left join jzzsVoucherSchems b on a.zsVoucherSchemsID=b.ID
                      left join jzzsVoucherSchemsAP c on c.zsVoucherSchemsID=b.ID
                      left join jzzsVoucherAccountID d on c.TaxSubject=d.ID
                      where a.OrganizationID={4}
              group by c.tollItemID
) vs on t.TollItemID=vs.TollItemID

                        where {3} v.isTrans=0 and v.id={1}", 746, bill, GetRecBaseDataSelect(config, 0), (bSourceCheck ? "" : "(v.CheckID>0) and "), OrgID));
            }
            else
            {
                // Same layout as the other branch, but amounts, tax amounts and rates are summed
                // directly from jzForegiftSettleToPreJnl rows with Amount>0, grouped by toll item
                // and tagged 2275111. Tax is not recomputed here.
                sb.AppendLine(string.Format(@"select {0} as EntityID,V.ID as ForegiftSettleID,v.ID,t.DetailEntityID,t.DetailID,ltrim(str(DetailID)) as DetailBill,v.BillNo,a.CustomerID,v.Date
        ,Month(v.Date) as Period,v.Date as ReceDate,isNull(b.OrganizationID,0) as OrganizationID,b.Name as Customer,isnull(t.Amount,0) as Amount,isNull(t.TaxRate,0) as TaxRate,isnull(t.TaxAmount,0) as TaxAmount,0 as Poundage
        ,v.TransNo,isNull(v.SettleAccountID,0) as SettleAccountID,isNull(h.id,0) as HouseID,isNull(h.Number,'') as HouseNumber,isNull(l.id,0) as BuildID,isNull(y.id,0) as CommunityID
        ,isNull(p.id,0) as HouseTypeID
        ,isNull(t.TollItemID,0) as TollItemID,v.CurrencyID,v.SettleTypeID,0 as isPending,isnull(b.name,'')+'-'+isnull(h.Number,'') as Description,isnull(i.Name,'物业预收收费') as TollItem,v.PreparerID,'无' as PosMacID,0 as PosMac,0 as isPending,'2274393_'+V.BillNo as LotNo
        {2}  ,isNull(vs.AccountNumber,'') as AccountNumber
        from jzForegiftSettle v  inner join jzForegift a on a.ID=v.ForegiftID 
                        left join jzCustomer b on a.CustomerID=b.ID
                        left join jzCustomerType c on b.CustomerTypeID=c.ID
                        left join jzOrganization o on b.OrganizationID=o.ID
                        left join jzSettleAccount s on v.SettleAccountID=s.ID
                        left join jzBank k on s.BankID=k.ID
                        left join jzCurrency cy on a.CurrencyID=cy.ID
                        inner join (SELECT 2275111 AS DetailEntityID,MIN(ID) AS DetailID,ForegiftSettleID,MAX(Description) AS Description,SUM(Amount) AS Amount,Max(TaxRate) as TaxRate,Sum(TaxAmount) AS TaxAmount,TollItemID 
                              FROM jzForegiftSettleToPreJnl WHERE (Amount > 0) GROUP BY ForegiftSettleID,TollItemID) t on v.ID=t.ForegiftSettleID
        left join jzHouse h on a.HouseID=h.ID
        left join jzBuild l on h.buildid =l.id
        left join jzCommunity y on l.CommunityID=y.ID
        left join jzHouseUseTypeDetail p on h.HOuseUseTypeDetailID=p.ID
        left join jzTollItem i on t.TollItemID=i.ID
left join ( select c.TollItemID,isnull(Max(d.Number),'')  as AccountNumber from jzVoucherOrgSet a left join jzzsVoucherSchems b on a.zsVoucherSchemsID=b.ID
                      left join jzzsVoucherSchemsAP c on c.zsVoucherSchemsID=b.ID
                      left join jzzsVoucherAccountID d on c.TaxSubject=d.ID
                      where a.OrganizationID={4}
              group by c.tollItemID
) vs on t.TollItemID=vs.TollItemID
                        where {3} v.isTrans=0 and v.id={1}", 746, bill, GetRecBaseDataSelect(config, 0), (bSourceCheck ? "" : "(v.CheckID>0) and "), OrgID));

            }

            // Separator before the negated total branch.
            sb.AppendLine(" union all ");

            // Adds ToPreAmount, ToMarginAmount and FeeAmount over all details of the settlement,
            // treating nulls as 0, and emits the total as a negative amount, only when it is
            // positive. For example, 100 + 50 + null gives Amount -150. The foregift item comes
            // from the detail with the lowest ForgiftDetailID, and DetailBill is empty. The base
            // data uses selector 1, as the refund branch of the receipt SQL does.
            sb.AppendLine(string.Format(@"SELECT  {0} AS EntityID,V.ID as ForegiftSettleID, v.ID,t.DetailEntityID,t.DetailID,'' as DetailBill, v.BillNO, a.CustomerID, v.Date, MONTH(v.Date) AS Period, v.Date as ReceDate, ISNULL(b.OrganizationID, 0) AS OrganizationID, 
                              b.Name AS Customer, -1*t.Amount as Amount,0 as TaxRate,0.00 as TaxAmount,0 as Poundage, v.TransNo, ISNULL(v.SettleAccountID, 0) AS SettleAccountID,ISNULL(h.ID, 0) AS HouseID,isNull(h.Number,'') as HouseNumber, ISNULL(l.ID, 0) AS BuildID, 
                              ISNULL(y.ID, 0) AS CommunityID, ISNULL(p.ID, 0) AS HouseTypeID, isNull(i.ID,0) AS TollItemID, v.CurrencyID, v.SettleTypeID, 0 AS SourceType, 
                              isnull(b.name,'')+'-'+isnull(h.Number,'') as Description, i.Name as TollItem, v.PreparerID,'无' as PosMacID,0 as PosMac,0 as isPending,'2274393_'+V.BillNo as LotNo
        {2},' ' as AccountNumber
        FROM         jzForegiftSettle AS v Inner Join jzForegift a ON a.ID = v.ForegiftID
                      LEFT JOIN jzCustomer AS b ON a.CustomerID = b.ID LEFT JOIN
                      jzCustomerType AS c ON b.CustomerTypeID = c.ID LEFT JOIN
                              jzOrganization AS o ON b.OrganizationID = o.ID LEFT JOIN
                              jzSettleAccount AS s ON v.SettleAccountID = s.ID LEFT JOIN
                              jzBank AS k ON s.BankID = k.ID LEFT JOIN
                              jzCurrency AS cy ON v.CurrencyID = cy.ID 
                     inner JOIN (SELECT ta.DetailEntityID,ta.DetailID,ta.ForegiftSettleID,ta.ForgiftDetailID,ta.Amount,tb.ForegiftItemID 
                                 FROM (SELECT 2274394 AS DetailEntityID,MIN(ID) AS DetailID,ForegiftSettleID,MIN(ForgiftDetailID) AS ForgiftDetailID,SUM(ISNULL(ToPreAmount,0) + ISNULL(ToMarginAmount,0) + ISNULL(FeeAmount,0)) AS Amount 
                                       FROM jzForegiftSettleDetail GROUP BY ForegiftSettleID) AS ta LEFT OUTER JOIN jzForgiftDetail AS tb ON ta.ForgiftDetailID = tb.ID WHERE (ta.Amount > 0)) t on v.ID=t.ForegiftSettleID LEFT JOIN
                              jzhouse AS h ON a.HouseID = h.ID LEFT JOIN
                              jzBuild AS l ON h.BuildID = l.ID LEFT JOIN
                              jzCommunity AS y ON l.CommunityID = y.ID LEFT JOIN
                              jzHouseUseTypeDetail AS p ON h.HouseUseTypeDetailID = p.ID
                              left join jzForegiftItem i on t.ForegiftItemID=i.ID
        WHERE  {3} (v.IsTrans = 0) and v.id={1}
        ", 965, bill, GetRecBaseDataSelect(config, 1), (bSourceCheck ? "" : "(v.CheckID>0) and ")));

            // Closes the derived table so the ORDER BY covers all three branches together.
            sb.AppendLine(") t order by EntityID,ID");

            return sb.ToString();
        }
        
        /// <summary>
        /// Returns payment SQL for settlement refunds of type 4, tagged EntityID 965. The left join
        /// to jzForgiftRefundDetail can give one row per refund detail, each repeating the
        /// refund-level Amount next to its own td.RefundAmount. Rows are kept only when both the
        /// settlement and the refund are untransferred.
        /// </summary>
        public static string GetPayForegiftSettleTransSql_Old(ObjectContext objContext, int OrgID, ShareCenterConfig config, int bill, bool bSourceCheck)
        {
            StringBuilder sb = new StringBuilder();
            // If the settlement entity has an advance column, IsAdvance becomes yes or no text
            // from v.IsAdvance; otherwise it is always the "no" text. This keeps the SQL from
            // naming a column that may not exist.
            string isA = isExistAdvanceCol(objContext, 2274393)? "case when v.IsAdvance=1 then '是' else '否' end" : "'否'";

            // Opens the derived table closed before the ORDER BY.
            sb.AppendLine(string.Format(@"select * from (", new object[] { }));
            
            // Date is the check date when the refund has a check, otherwise the refund date;
            // Period still uses the refund date. Submitter is the checking user's name, or the
            // preparer's name when there is none. Province and City prefer the bank province and
            // city tables and fall back to the bank record's own fields. The payment base data
            // comes from GetPayBaseDataSelect with 965 and 2, and isA fills the IsAdvance slot.
            sb.AppendLine(string.Format(@"select {0} as EntityID,V.ID as ForegiftSettleID,t2.ID,t2.BillNo,a.CustomerID,isnull(JC.CheckDate,t2.Date) as Date,0 as SourceType,0 as ToJnlID
            ,Month(t2.Date) as Period,t2.Date as ReceDate,isNull(b.OrganizationID,0) as OrganizationID,b.Name as Customer,t2.RefundAmount as Amount 
            ,t2.TransNo,isNull(t2.SettleAccountID,0) as SettleAccountID,isNull(h.id,0) as HouseID,h.Number as HouseNumber,isNull(l.id,0) as BuildID,isNull(y.id,0) as CommunityID
            ,isNull(p.id,0) as HouseTypeID,v.BankDescription
            ,isNull(i.ID,0) as TollItemID,v.CurrencyID,t2.SettleTypeID,0 as isPending,t2.Description,i.Name as TollItem,t2.PreparerID,isnull(bp.Name,ba.Province) as Province,isnull(bc.Name,ba.County) as City
            ,td.RefundAmount ,td.Description as DetailAbstract,{4} as IsAdvance,isnull(cu.name,cuF.name) as Submitter
            ,v.BankAccNumber as RecBankAccount,v.BankAccName  as RecBankAccountName,ba.Name as RecBankName,'2274393_'+V.BillNo as LotNo,V.BillNo as FSBillNo
            {2}
            from jzForegiftSettle AS v inner join jzForegiftSettleRefund t1 on t1.RefundType = 4 and t1.ForegiftSettleID=v.id
            left join jzForgiftRefund as t2 on t2.ID=t1.ForgiftRefundID
            left Join jzSysUser cuF on t2.PreparerID=cuF.id
            left join jzForegift a on a.id=t2.ForegiftID
                            left join jzCustomer b on a.CustomerID=b.ID
                            left join jzCustomerType c on b.CustomerTypeID=c.ID
                            left join jzOrganization o on b.OrganizationID=o.ID
                            left join jzSettleAccount s on t2.SettleAccountID=s.ID
                            left join jzBank k on s.BankID=k.ID
                            left join jzCurrency cy on v.CurrencyID=cy.ID
                            left join jzBankProvince bp on bp.id=v.BankProvinceID
                            left join jzBankCity bc on bc.id=v.BankCityID
                            left join jzForgiftRefundDetail td on t2.ID=td.ForgiftRefundID
                            left join jzForgiftDetail t on td.ForgiftDetailID=t.id
                            left join jzBankNameAndNumber ba on v.BankNameAndNumberID=ba.id
            left join jzCheck JC on jc.ID=t2.CheckID
            left Join jzSysUser cu on jc.SysUserID=cu.id
            left join jzHouse h on a.HouseID=h.ID
            left join jzBuild l on h.buildid =l.id
            left join jzCommunity y on l.CommunityID=y.ID
            left join jzHouseUseTypeDetail p on h.HOuseUseTypeDetailID=p.ID
            left join jzForegiftItem i on t.ForegiftItemID=i.ID
                            where {3} v.isTrans=0 and T2.isTrans=0 and v.id={1}
            ", 965, bill, GetPayBaseDataSelect(config, 965, 2), (bSourceCheck ? " " : "  "),isA));
            
            // Wraps the single branch so it shares the outer sort used by the receipt builders.
            sb.AppendLine(") t order by EntityID,ID");

            // Returns only the text; the caller supplies the connection that runs it.
            return sb.ToString();
        }
    }
}
