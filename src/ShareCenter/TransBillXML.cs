/*
 * Bill numbers for the share-center transfer come from two paths. The context-taking getBillLotNo
 * draws the next daily sequence from a counter row in its own transaction on a separate context,
 * giving numbers made of a prefix, an optional org code, a type code, the date and a zero-padded
 * sequence. The other overload touches no database. It joins a one-letter code from
 * getBillPortCode, a two-digit code from getBillEntityCode, the bill number and an optional detail
 * number.
 */
using System;

using Jallevex.Core;
using Jallevex.Framework;
using System.Data.SqlClient;
using Jallevex.DAL;
using Newtonsoft.Json;

namespace Jallevex.ExtendPort.Data.ShareCenter
{
    public class TransBillXML
    {
        /// <summary>
        /// Built once from the application base directory.
        /// </summary>
        static string path = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "easwebservicebillno.xml";

        #region 获取流水号
        public static string getBillLotNo(ObjectContext objContent, easPortType iType,string orgCode)
        {
            // A separate context on the same connection string, with the global cache off, lets
            // the counter update commit or roll back on its own transaction.
            ObjectContext objContent_TG = new ObjectContext(new SqlDataStore());
            objContent_TG.ConnectionString = objContent.ConnectionString;
            objContent_TG.ForbidGlobalCache = true;
            SqlDataStore store = (SqlDataStore)objContent_TG.DataStore;
            EntityObjectFactory objOrgFactory = EntityObjectFactory.GetInstance(objContent_TG, 422);
            EntityObject objOrg = objOrgFactory.FindObject(1);
            // Each exit below commits or rolls back: the early return on a missing factory, both
            // normal returns, and the catch, which rethrows after rolling back.
            store.DbStore.BeginTransaction();
            try
            {
            EntityObjectFactory objFactory = EntityObjectFactory.GetInstance(objContent_TG, 2274546);
            if (objFactory == null)
            {
                store.DbStore.Rollback();
                return "";
            }
            string preCode = "JZ";
            string preCodeX = "";
            string Number = "";
            int numLen = 4;
            string Name = "";
            // Chooses the counter key (Number), type code and default width; RecLotNo puts a dash
            // after JZ, has no type code and uses six digits.
            switch (iType)
            {
                case easPortType.RecBill:
                    preCodeX += "SK";
                    Number = "rec";
                    Name = "收款工单";
                    break;
                case easPortType.PayBill:
                    preCodeX += "FK";
                    Number = "pay";
                    Name = "付款工单";
                    break;
                case easPortType.PrePayBill:
                    preCodeX += "PP";
                    Number = "prepay";
                    Name = "预付工单";
                    break;
                case easPortType.FaCardBill:
                    preCodeX += "GZ";
                    Number = "facard";
                    Name = "固定资产工单";
                    break;
                case easPortType.APBill:
                    preCodeX += "AP";
                    Number = "ap";
                    Name = "应付工单";
                    break;
                case easPortType.RecLotNo:
                    preCodeX = "";
                    preCode += "-";
                    Number = "lotno";
                    numLen = 6;
                    Name = "收款工单批号";
                    break;
            }
            // Used only when no counter row exists yet, with sequence 1 padded to numLen. Example:
            // PayBill with orgCode "A1" gives "JZA1FK", then yyyyMMdd, then "0001".
            string sLotNo = string.Format("{0}{1}{2}{3}{4}1", preCode, orgCode, preCodeX, DateTime.Now.ToString("yyyyMMdd"), new string('0', numLen-1));

            objFactory.IsUpdLock = true;
            EntityObject eoBillNo = objFactory.FindFirst("Number={0} and Forbidden={1}", Number, 0);
            // First use of a key creates its counter at 1 for today with the org code enabled,
            // matching the default number above.
            if (eoBillNo == null)
            {
                eoBillNo = objFactory.CreateObject();
                eoBillNo.SetProperty("Number", Number);
                eoBillNo.SetProperty("Name", string.Format("{0}{1}", Name, Number));
                eoBillNo.SetProperty("preCode", preCodeX);
                eoBillNo.SetProperty("curDate", DateTime.Now.Date);
                eoBillNo.SetProperty("curValue", 1);
                eoBillNo.SetProperty("numLen", numLen);
                eoBillNo.SetProperty("preOrgCode", true);
                objContent_TG.SaveChanges();
                store.DbStore.Commit();
                return sLotNo;
            }
            // From here the stored row decides the type code, the width and whether the org code
            // is included; a negative width falls back to 4.
            preCodeX = eoBillNo.GetProperty("preCode").ToString();
            numLen = Convert.ToInt32(eoBillNo.GetProperty("numLen"));
            if (numLen < 0) { numLen = 4; }
            int iSrc = Convert.ToInt32(eoBillNo.GetProperty("curValue"));
            string sDate = Convert.ToDateTime(eoBillNo.GetProperty("curDate")).ToString("yyyyMMdd");
            // The sequence restarts at 1 on a new day and otherwise increments; the new date is
            // saved along with it.
            if (sDate.Equals(DateTime.Now.ToString("yyyyMMdd")))
            {
                iSrc = iSrc + 1;
            }
            else
            {
                iSrc = 1;
                eoBillNo.SetProperty("curDate", DateTime.Now.Date);
                sDate = DateTime.Now.ToString("yyyyMMdd");
            }
            eoBillNo.SetProperty("curValue", iSrc);
            // Pads the sequence to numLen digits, e.g. numLen 4 and iSrc 37 give "0037"; a
            // sequence longer than numLen is written unpadded, so the number grows longer.
            sLotNo = string.Format("{0}{1}{2}{3}{4}{5}", preCode, (bool)eoBillNo.GetProperty("preOrgCode")?orgCode:"", preCodeX,sDate,(numLen>iSrc.ToString().Length)?new string('0', numLen - iSrc.ToString().Length):"", iSrc);
            objContent_TG.SaveChanges();
            store.DbStore.Commit();
            return sLotNo;
            }
            catch
            {
                store.DbStore.Rollback();
                throw;
            }
        }

        public enum easPortType
        {
            RecBill=0,
            PayBill=1,
            PrePayBill=2,
            FaCardBill=3,
            APBill=4,
            RecLotNo=5,
            TollConverter = 6,
        }

        /// <summary>
        /// Example: RecBill, EntityID 424, BillNo "B100" and BillDetailNo "3" give "R01_B100_3"; a
        /// null or empty detail drops the last segment.
        /// </summary>
        public static string getBillLotNo(easPortType iType,int EntityID, string BillNo, string BillDetailNo, bool bForegiftSettle=false)
        {
            string sPortCode = getBillPortCode(iType);
            string sEntityCode = getBillEntityCode(EntityID, false, iType);
            return string.Format("{0}{1}_{2}{3}",sPortCode,sEntityCode,BillNo,string.IsNullOrEmpty(BillDetailNo)?"":string.Format("_{0}",BillDetailNo));
        }

        /// <summary>
        /// Unlisted types map to "N".
        /// </summary>
        public static string getBillPortCode(easPortType iType)
        {
            switch (iType)
            {
                case easPortType.RecBill: return "R";
                case easPortType.PayBill: return "P";
                case easPortType.PrePayBill: return "Y";
                case easPortType.FaCardBill: return "F";
                case easPortType.APBill: return "A";
                case easPortType.RecLotNo: return "L";
                case easPortType.TollConverter: return "C";
            }
            return "N";
        }

        /// <summary>
        /// Some entities change code with bForegiftSettle or with the port type, e.g. 965 gives
        /// "10" for RecBill and "23" otherwise; unlisted entities get "00".
        /// </summary>
        public static string getBillEntityCode(int EntityID, bool bForegiftSettle, easPortType iType)
        {
            switch (EntityID)
            {
                case 424://收款
                    if (!bForegiftSettle) { return "01"; }
                    return "08";
                case 425://发票
                    return "02";
                case 746:
                    if (!bForegiftSettle) { return "03"; }
                    return "09";
                case 993://预收
                    return "04";
                case 468://付款
                    return "05";
                case 2270132://收发票
                    return "06";
                case 2270131:
                    return "07";
                case 2274397://请款
                    return "20";
                case 544://预付款
                    return "21";
                case 2270148://应付单
                    return "22";
                case 2270147://应付工单核销
                    return "30";
                case 2274425://固定资产
                    if (iType == easPortType.FaCardBill) { return "50"; }
                    return "41";
                case 2274448:
                    return "42";
                case 965://外部采购单
                    if (iType == easPortType.RecBill) { return "10"; }
                    return "23";
            }
            return "00";
        }

        #endregion
    }
}
