/*
 * Two IExternalCmd handlers that react to a business object by queueing rows in the entity 2274080
 * call list. ExternalDataExtraction finds the extraction definitions tied to the object's entity.
 * It turns each enabled one into a parameter string through GetEntityParms and getEntity, then
 * records it with SaveToCallList. ExternalJnl handles command types 2 and 3 using the object's
 * InvoiceNumber: type 2 queues a pending row when no number is set, and type 3 refuses once a
 * number exists. Both SaveToCallList versions skip creating a row when a matching uncalled row
 * already exists.
 */
using System.Collections.Generic;
using Jallevex.Core;
using Jallevex.Runtime.BusiLogic;
using Jallevex.BusinessObject;
using System;
using Jallevex.Common;

namespace Jallevex.ExtendPort.Data
{
    internal class ExternalDataExtraction : RuntimeBusiLogic, IExternalCmd
    {
        /// <summary>
        /// Always returns an empty string, so results are reported only through call-list rows.
        /// Each distinct DataExtractionID is handled once even when several matching rows share it.
        /// </summary>
        public string CallExternalCmd(EntityObject eo, EntityObject eot, int CmdType, string WebUrl)
        {
            // Declared outside the try so the catch can record the extraction being processed when
            // the failure happened; it stays 0 if the failure comes before the first row is read.
            int iExtractionID = 0;
            try
            {
                string msg = "";
                if (eo == null) return msg;
                int entityID = eo.EntityMap.EntityID;
                EntityObjectFactory eof_extraction = EntityObjectFactory.GetInstance(Context, 2274253);
                EntityObjectFactory eof_parms = EntityObjectFactory.GetInstance(Context, 2274251);
                if (eof_extraction == null || eof_parms == null) return msg;

                EntityObjectList eol_extraction = eof_extraction.Find("DataEntityID={0}", new object[] { entityID });

                if (eol_extraction == null || eol_extraction.Count == 0) return msg;

                System.Collections.Generic.List<int> extractionIDList = new System.Collections.Generic.List<int>();

                EntityObjectList eol_extractionparms;
                string parms = "";
                string log = ""; ;
                foreach (EntityObject eo_item in eol_extraction)
                {
                    iExtractionID = int.Parse(eo_item.GetProperty("DataExtractionID").ToString());
                    if (!extractionIDList.Contains(iExtractionID))
                    {
                        extractionIDList.Add(iExtractionID);

                        EntityObject eoParent = eo_item.GetRelatedObject("DataExtractionID");

                        // Extractions whose parent has Forbidden set produce no call-list row.
                        if ((bool)eoParent.GetProperty("Forbidden"))
                            continue;

                        // Re-queries all rows of this extraction for the current entity, so every
                        // parameter of the extraction is gathered in one pass.
                        eol_extractionparms = eof_extraction.Find("DataExtractionID={0} AND DataEntityID={1}", new object[] { eoParent.PrimaryKeyValue,entityID });

                        // log receives per-parameter error text; when it is non-empty,
                        // SaveToCallList marks the new row as already called.
                        parms = GetEntityParms(eo, eot, eol_extractionparms, out log);

                        SaveToCallList(eo, CmdType, log, parms, iExtractionID);
                    }
                }
                return msg;
            }
            catch (Exception e)
            {
                // Records the exception message as the description with an empty parameter string,
                // which makes SaveToCallList mark the row as called.
                SaveToCallList(eo, CmdType, e.Message, "", iExtractionID);
            }
            return "";
        }

        /// <summary>
        /// Builds "ParmName=value" pairs joined by character 11 (vertical tab), for example
        /// "A=7\vB=2" for two parameters. msg collects the error text of every parameter whose
        /// value could not be computed, and that parameter is still emitted with the value it had,
        /// usually empty.
        /// </summary>
        private string GetEntityParms(EntityObject eo,EntityObject eot,EntityObjectList eol_Parms,out string msg)
        {
            string parms = "";
            msg = "";
            // No parameter rows gives an empty parameter string and a non-empty msg.
            if (eol_Parms == null || eol_Parms.Count == 0)
            {
                msg = "实体为空";
                return parms;
            }
            
            int iEntityID = eo.EntityMap.EntityID;

            EntityObject eoObj = null;
            string sColRelation="", sFieldName="";
            string sValue = "";
            //得到各参数的值
            foreach (EntityObject eo_item in eol_Parms)
            {
                sColRelation = eo_item.GetProperty("ColRelation").ToString();
                
                sFieldName = eo_item.GetProperty("FieldName").ToString();
                sValue = "";

                // Called with eo's own entity id, so it resolves to eo; a row emits no pair only
                // when getEntity returns null.
                eoObj = getEntity(iEntityID, eo, eot);

                if (eoObj != null)
                {

                    try
                    {
                        // Matched case-insensitively. Every date case casts the field to DateTime,
                        // so a non-date or null field throws and lands in the catch below.
                        switch (sColRelation.ToLower())
                        {
                            case "year":
                                sValue = ((DateTime)eoObj.GetProperty(sFieldName)).Year.ToString();
                                break;
                            case "month":
                                DateTime date1 = (DateTime)eoObj.GetProperty(sFieldName);
                                sValue = date1.Month.ToString();
                                break;
                            case "day":
                                DateTime date2 = (DateTime)eoObj.GetProperty(sFieldName);
                                sValue = date2.Day.ToString();
                                break;
                            case "quarter":
							DateTime date = (DateTime)eoObj.GetProperty(sFieldName);
							// Gives the month divided by 3, rounded up. May gives 5/3=1, plus 1
							// for the remainder 2, so 2. June gives 6/3=2 with no remainder, so 2.
							// December gives 4.
							int Quarter = date.Month/3;
							int temp;
							if((date.Month)%3!=0)
							 temp = 1;
							else
							 temp = 0;
							int month = Quarter+temp;
						     
							sValue = month.ToString();
						     
						     break;                    
                            case "yyyy-mm":
                                DateTime date3 = (DateTime)eoObj.GetProperty(sFieldName);
                                sValue = date3.ToString("yyyy-MM");
                                break;
                            case "yyyy-mm-dd":
                                DateTime date4 = (DateTime)eoObj.GetProperty(sFieldName);
                                sValue = date4.ToString("yyyy-MM-dd");
                                break;
                            // Walks from the house to its BuildID, then from the building to its
                            // CommunityID, and returns that community's OrganizationID; a missing
                            // house or building leaves the value empty.
                            case "org_house":
                                int houseid = (int)eoObj.GetProperty(sFieldName);
                                EntityObject eoHouse = EntityObjectFactory.GetInstance(Context, 244).FindObject(houseid);
                                if (eoHouse == null) break;
                                EntityObject eoBuild = EntityObjectFactory.GetInstance(Context, 240).FindObject((int)eoHouse.GetProperty("BuildID"));
                                if (eoBuild == null) break;
                                sValue = EntityObjectFactory.GetInstance(Context, 207).FindObject((int)eoBuild.GetProperty("CommunityID")).GetProperty("OrganizationID").ToString();
                                break;
                            // Returns the customer's OrganizationID, or an empty value when no
                            // customer has that id.
                            case "org_customer":
                                int customerid = (int)eoObj.GetProperty(sFieldName);
                                EntityObject eo_customer = EntityObjectFactory.GetInstance(Context, 228).FindObject(customerid);
                                if (eo_customer == null) break;
                                sValue = eo_customer.GetProperty("OrganizationID").ToString();
                                break;
                            default:
                                // Any other relation gives the field's own value as text.
                                sValue = eoObj.GetProperty(sFieldName).ToString();
                                break;
                        }
                    }
                    catch (Exception e)
                    {
                        msg += string.Format("参数[{0}]:{1}", eo_item.GetProperty("ParmName").ToString(), e.Message);
                    }
                    // Appended even after a failure, so every row with a resolved object yields
                    // exactly one pair.
                    parms += string.Format("{0}={1}{2}", eo_item.GetProperty("ParmName").ToString(), sValue, ((char)11).ToString());
                }
            }
            // Drops the trailing separator left by the last pair.
            parms = parms.TrimEnd(new char[] { (char)11 });
            return parms;
        }

        /// <summary>
        /// Returns eo when its entity id matches, otherwise eot when that matches, otherwise null;
        /// eo is checked first, so it wins when both share the id.
        /// </summary>
        private EntityObject getEntity(int iEntityID, EntityObject eo, EntityObject eot)
        {
            if (eo == null) return null;
            if (eo.EntityMap.EntityID == iEntityID) return eo;
            if (eot == null) return null;
            if (eot.EntityMap.EntityID == iEntityID) return eot;
            return null;
        }

        /// <summary>
        /// 保存记录到数据提取任务定时器
        /// </summary>
        protected void SaveToCallList(EntityObject eo, int CmdType, string Description,string Parms,int DataExtractionID)
        {
            // An uncalled row with the same entity and exact parameter string blocks a new one, so
            // repeated triggers with unchanged values queue only one row.
            if (EntityObjectFactory.GetInstance(Context, 2274080).FindFirst("isCalled=0 AND EntityID={0} AND DataEParm={1}", new object[] { eo.EntityMap.EntityID,Parms }) != null)
                return;

            EntityObject eoCallList = EntityObjectFactory.GetInstance(Context, 2274080).CreateObject();
            eoCallList.SetProperty("EntityID", eo.EntityMap.EntityID);
            eoCallList.SetProperty("BillID", eo.PrimaryKeyValue);
            eoCallList.SetProperty("BillNo", eo.ToString());
            eoCallList.SetProperty("CmdType", CmdType);
            eoCallList.SetProperty("Description", Description);

            eoCallList.SetProperty("DataEParm", Parms);
            eoCallList.SetProperty("DataEID", DataExtractionID);
            //如果有描述，则标记为已处理
            if (!string.IsNullOrEmpty(Description))
                eoCallList.SetProperty("isCalled", true);
        }
    }


    /// <summary>
    /// 付款单外部接口
    /// </summary>
    public  class ExternalJnl:RuntimeBusiLogic,IExternalCmd
    {
        /// <summary>
        /// True only when system profile 560 reads as the text "5"; a missing value gives false.
        /// </summary>
        public bool IsZTBillType
        {
            get
            {
                object obj = SystemProfile.GetSystemProfileValueByID(this.Context, 560);
                if (obj != null && (obj).ToString() == "5")
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// Only CmdType 2 and 3 act; any other type returns an empty string. A non-empty return
        /// carries a refusal or exception message.
        /// </summary>
        public string CallExternalCmd(Jallevex.Core.EntityObject eo, Jallevex.Core.EntityObject eot, int CmdType, string WebUrl)
        {
            try
            {
              
                if (CmdType == 2)
                {
                    Jallevex.ExtendPort.Data.InvoiceZT.ZTLogHelper.Write("ZTExternalCmdLog", string.Format("CallExternalCmd→{0}:{1}", eo.PrimaryKeyValue, eo.GetProperty("InvoiceNumber")));
                    //备注：付款单处理只要存储的日志记录的方法不做调整 兼容外部接口时捕获到的日志记录为待开票，把日志记录行ID当作作为开票更新开票信息的关键字上送PT
                    if (eo != null && (eo.GetProperty("InvoiceNumber") == null || string.IsNullOrEmpty(eo.GetProperty("InvoiceNumber").ToString())))
                    {
                        // The description is the text plus the current time.
                        SaveToCallList(eo, CmdType, string.Format("待开票-{0}", System.DateTime.Now.ToString("yyyy-MM-dd:HH:mm:ss")));
                    }
                }
                else if (CmdType == 3)
                {
                    // A number counts only at eight or more characters after trimming, so a
                    // shorter or blank value does not block.
                    if (!string.IsNullOrEmpty(eo.GetProperty("InvoiceNumber").ToString()) && eo.GetProperty("InvoiceNumber").ToString().Trim().Length >= 8)
                    {
                        return "存在开票标记，不可以反审核！";
                    }
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            return "";
        }

        /// <summary>
        /// 保存记录到数据提取任务定时器
        /// </summary>
        protected void SaveToCallList(EntityObject Eo, int CmdType, string Description)
        {
            //如果已经存在，则不再处理
            if (EntityObjectFactory.GetInstance(Context, 2274080).FindFirst("isCalled=0 AND EntityID={0} AND BillId={1}", new object[] { Eo.EntityMap.EntityID, Eo.PrimaryKeyValue }) != null)
                return;

            // Re-checks the invoice number, so no row is queued for an object that already has
            // one, whatever the caller checked.
            if (Eo.GetProperty("InvoiceNumber") != null && !string.IsNullOrEmpty(Eo.GetProperty("InvoiceNumber").ToString()))
                return;

            EntityObject eoCallList = EntityObjectFactory.GetInstance(Context, 2274080).CreateObject();
            eoCallList.SetProperty("EntityID", Eo.EntityMap.EntityID);
            eoCallList.SetProperty("BillID", Eo.PrimaryKeyValue);
            eoCallList.SetProperty("BillNo", Eo.ToString());

            //备注：付款单处理只要存储的日志记录的方法不做调整 兼容外部接口时捕获到的日志记录为待开票，把日志记录行ID当作作为开票更新开票信息的关键字上送PT

            eoCallList.SetProperty("CmdType", CmdType);
            eoCallList.SetProperty("Description", Description);


            //任务计算器不再计算公式
            eoCallList.SetProperty("DataEID", -1);
            // Left false so that later calls for the same bill hit the duplicate check above
            // instead of queueing another row.
            eoCallList.SetProperty("isCalled", false);

        }

        /// <summary>
        /// 判断是否推送
        /// </summary>
        /// <returns></returns>
        private bool IsPush(DateTime date, int custid)
        {
            // Resolves the customer's OrganizationID so that profile 624 is read for that
            // organization.
            int orgid = (int)EntityObjectFactory.GetInstance(Context, 228).FindFirst("id={0}", new object[] { custid }).GetProperty("OrganizationID");
            object PushYear = SystemProfile.GetSystemProfileValueByID(Context, 624, orgid);
            // Strictly later: a date equal to the configured value gives false.
            if (date > Convert.ToDateTime(PushYear))
            {
                return true;
            }
            else
                return false;
        }
    }
}
