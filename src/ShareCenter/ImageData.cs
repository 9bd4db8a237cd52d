/*
 * Connects business bills to an external image service. Each public method loads a bill by ID or
 * bill number, rejects a missing bill, works out the bill's organization and then calls either the
 * ImageServicesInterface client or the JSON service reached through ShareCenterImageServcie.
 * getImageServiceChannelType picks between the two. Image numbers for the JSON service come from
 * getNewImageNo: it reuses a number stored in entity 2274514 when one exists, otherwise it builds
 * prefix-entity-billNo from an organization code cached in the static htOrgCodes. When a JSON call
 * fails, several methods retry once with a number built from the config-wide prefix. Attachments
 * are decompressed and written to a local folder so the service can download them over HTTP, and
 * ImageFile and ImageFileDetail form the JSON payload for that transfer.
 */
using Jallevex.ExtendPort.Data.wsImageService;
using Jallevex.Runtime.BusiLogic;
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using Jallevex.Core;
using Jallevex.MetaData;
using Jallevex.BusinessObject;
using Jallevex.Common.Log;

#region 影像接口
using Jallevex.ExtendPort.Data.ShareCenter;
using System.IO;
using Jallevex.Common;
#endregion

namespace Jallevex.ExtendPort.Data.ShareCenter
{
    /// <summary>
    /// Service settings are read again through easWebService.InitWebServiceConfig on every call;
    /// only organization prefixes are kept between calls.
    /// </summary>
    public class ImageData : RuntimeBusiLogic
    {
        /// <summary>
        /// Static, so one map serves every instance in the process, from organization ID to its
        /// trimmed FDWBM code. Entries are added only when a non-blank code is found and are never
        /// removed or refreshed, so a changed code is picked up only when the process restarts.
        /// </summary>
        static Hashtable htOrgCodes = new Hashtable();

        #region 影像同步
        /// <summary>
        /// Returns the scan page URL from the ImageServicesInterface client, or "0" when the JSON
        /// service accepts the scan request. A missing bill, an unset service URL, or a response
        /// that is not code "Y" with a true body all throw.
        /// </summary>
        public string GetImageHomeUrl(int EntityID, int BillID, int UserID, string UserName)
        {
            EntityObjectFactory eof = EntityObjectFactory.GetInstance(base.Context, EntityID);
            eof.BatchFetchMode = Jallevex.Common.Enum.BatchFetchMode.DataList;   //单词获取数据
            eof.IsGetNoDataAccess = true;
            EntityObject eo = eof.FindObject(BillID);
            // A missing bill throws before any service call is made.
            if (eo == null)
                throw new Exception("影像扫描失败，单据不存在");

            // orgId stays 0 when neither column exists, the value is null, or it does not parse;
            // getImageCodePrefix then looks up organization 0 and falls back to config when that
            // yields nothing.
            int orgId = 0;
            // The bill's own OrganizationID is used when the column exists and has a value; only
            // otherwise is the OrganizationID of the related CustomerID record read.
            if (eof.EntityMap.GetDataEntityCol("OrganizationID") != null && eo.GetProperty("OrganizationID") != null)
                int.TryParse(eo.GetProperty("OrganizationID").ToString(), out orgId);
            else if (eof.EntityMap.GetDataEntityCol("CustomerID") != null && eo.GetRelatedObject("CustomerID") != null)
                int.TryParse(eo.GetRelatedObject("CustomerID").GetProperty("OrganizationID").ToString(), out orgId);

            // getImageServiceChannelType returns 2 here, which selects the JSON branch; any other
            // value would use the ImageServicesInterface client.
            if (getImageServiceChannelType(base.Context, orgId) != 2)
            {
                #region 原接口
                string message = "";
                // The three allow* settings must parse as booleans, or Convert.ToBoolean throws
                // before the service is called.
                var parms = easWebService.InitWebServiceConfig(ref message);

                ImageServicesInterface serviceObj = new ImageServicesInterface();
                serviceObj.Url = parms["ImageUrl"];

                // The user goes out as ID and name joined by "((()))", e.g. 15 and "admin" become
                // "15((()))admin"; the language is fixed to zh-CN.
                string url = serviceObj.GetScanHomeUrl(string.Format("{0}((())){1}", UserID, UserName),
                                                                    parms["ImagePos"],
                                                                    Convert.ToBoolean(parms["allowShowAnnotation"]),
                                                                    Convert.ToBoolean(parms["allowHideMask"]),
                                                                    Convert.ToBoolean(parms["allowEditAnnotationMask"]),
                                                                    "zh-CN", parms["SystemName"]);
                // Runs after the URL has been fetched, so a failure while pushing attachments
                // throws and the caller never receives the URL.
                NotifyTransFile(EntityID, BillID);   //扫描影像时，自动传单据（对于不会扫描的人，如基础资料类）
                return url;
                #endregion
            }
            else
            {
                #region 新接口
                // Checked before the image number is built, so an unset service address fails
                // without any database lookups.
                string serviceUrl = getImageServiceBaseUrl();
                if (string.IsNullOrEmpty(serviceUrl))
                    throw new Exception("影像扫描失败，未配置影像服务接口地址");
                // This call uses the default billId of 0, so no stored number from entity 2274514
                // is reused; the number is always built from the organization prefix.
                string imageNo = getNewImageNo(base.Context, orgId, EntityID, eo.GetProperty("BillNo").ToString());
                // The request body is a ScanRequest wrapping only the image number, serialized to
                // JSON.
                NewImageServiceResult result = ShareCenterImageServcie.Scan(serviceUrl, JsonConvert.SerializeObject(new ScanRequest<string>(imageNo)));
                BaseFunc.WriteLog(string.Format("调用示例影像扫描接口信息，影像编号{0}，接口返回{1}", imageNo, JsonConvert.SerializeObject(result)));
                // Success needs both code "Y" and a body that converts to true; a "Y" with body
                // false still throws.
                if (result.code == "Y" && (Convert.ToBoolean(result.body)))
                    return "0";
                else
                    throw new Exception("影像扫描失败，错误信息：" + result.message);
                #endregion
            }            
        }

        /// <summary>
        /// Asks the JSON service to block further uploads for a bill found by bill number. Returns
        /// true on success and throws when both attempts fail.
        /// </summary>
        public bool FobidImageUpload(int EntityID, string BillNo)
        {
            EntityObjectFactory eof = EntityObjectFactory.GetInstance(base.Context, EntityID);
            eof.BatchFetchMode = Jallevex.Common.Enum.BatchFetchMode.DataList;   //单词获取数据
            eof.IsGetNoDataAccess = true;
            EntityObject eo = eof.FindFirst("BillNo={0}", BillNo);
            if (eo == null)
                throw new Exception("影像禁止上传失败，单据无效");

            int orgId = 0;
            if (eof.EntityMap.GetDataEntityCol("OrganizationID") != null && eo.GetProperty("OrganizationID") != null)
                int.TryParse(eo.GetProperty("OrganizationID").ToString(), out orgId);
            else if (eof.EntityMap.GetDataEntityCol("CustomerID") != null && eo.GetRelatedObject("CustomerID") != null)
                int.TryParse(eo.GetRelatedObject("CustomerID").GetProperty("OrganizationID").ToString(), out orgId);
            int chanType = getImageServiceChannelType(base.Context, orgId);

            var flag = false;
            // On any channel other than 2 the method returns true at once without calling a
            // service.
            if (chanType != 2)
            {
                #region 原接口
                return true;
                #endregion
            }
            else
            {
                #region 新接口
                string serviceUrl = getImageServiceBaseUrl();
                if (string.IsNullOrEmpty(serviceUrl))
                    throw new Exception("影像禁止上传失败，未配置影像服务接口地址");
                // Passing the primary key lets getNewImageNo reuse a number already stored for
                // this bill in entity 2274514.
                string imageNo = getNewImageNo(base.Context, orgId, EntityID, BillNo, Convert.ToInt32(eo.PrimaryKeyValue));
                NewImageServiceResult result = ShareCenterImageServcie.FobidImageUpload(serviceUrl, imageNo);
                BaseFunc.WriteLog(string.Format("调用影像禁止上传接口信息，影像编号{0}，接口返回{1}", imageNo, JsonConvert.SerializeObject(result)));
                if (result.code == "Y")
                {
                    flag = true;
                }
                else
                {
                    #region 补充兼容逻辑，如果该单据是在之前单位扫描，则影像中心的join前缀缀则不一致，因而判断
                    // The second attempt uses the config-wide form
                    // {ImageCodePrefix}-{entity}-{billNo}. This reaches images registered under
                    // that prefix rather than the organization's, e.g. prefix P, entity 2274425
                    // and bill B001 give "P-2274425-B001".
                    result = ShareCenterImageServcie.FobidImageUpload(serviceUrl, getNewImageNo(EntityID, BillNo));
                    BaseFunc.WriteLog(string.Format("调用影像禁止上传接口信息，影像编号{0}，接口返回{1}", imageNo, JsonConvert.SerializeObject(result)));
                    if (result.code == "Y")
                        flag = true;
                    else
                        throw new Exception("影像禁止上传失败，错误信息：" + result.message);
                    #endregion
                }
                #endregion
            }
            return flag;
        }

        /// <summary>
        /// Voids a bill's images only while the bill is unapproved and not transferred. On success
        /// it removes the bill's record from entity 2274514 and, for the bill types GetChildInvoice
        /// maps, its invoice child rows. Returns false when the ImageServicesInterface client does
        /// not answer "1".
        /// </summary>
        public bool DestoryImage(int EntityID, string BillNo)
        {
            #region 获取单据
            EntityObjectFactory eof = EntityObjectFactory.GetInstance(base.Context, EntityID);
            eof.BatchFetchMode = Jallevex.Common.Enum.BatchFetchMode.DataList;
            eof.IsGetNoDataAccess = true;
            EntityObject eo = eof.FindFirst("BillNo={0}", BillNo);
            if (eo == null)
            {
                throw new Exception("影像废弃失败，单据无效");
            }
            // A CheckID above zero means approved; a null CheckID converts to 0 and passes.
            if (Convert.ToInt32(eo.GetProperty("CheckID")) > 0)
            {
                throw new Exception("影像废弃失败，单据已审核");
            }
            // The transfer check applies only to entities that define an isTrans column.
            if (eo.EntityMap.DataEntity.GetDataEntityCol("isTrans") != null
                && Convert.ToBoolean(eo.GetProperty("isTrans")))
                throw new Exception("影像废弃失败，单据已传送");
            #endregion

            int orgId = 0;
            if (eof.EntityMap.GetDataEntityCol("OrganizationID") != null && eo.GetProperty("OrganizationID") != null)
                int.TryParse(eo.GetProperty("OrganizationID").ToString(), out orgId);
            else if (eof.EntityMap.GetDataEntityCol("CustomerID") != null && eo.GetRelatedObject("CustomerID") != null)
                int.TryParse(eo.GetRelatedObject("CustomerID").GetProperty("OrganizationID").ToString(), out orgId);
            int chanType = getImageServiceChannelType(base.Context, orgId);

            var flag = false;
            if (chanType != 2)
            {
                #region 原接口处理
                string message = "";
                var parms = easWebService.InitWebServiceConfig(ref message);

                ImageServicesInterface serviceObj = new ImageServicesInterface();
                serviceObj.Url = parms["ImageUrl"];
                // The old service signals success by returning "1". Its image number has the form
                // "JALLEVEX{entity}_{billNo}".
                flag = serviceObj.DestroyBillImage(string.Format("JALLEVEX{0}_{1}", EntityID, BillNo)).ToString() == "1";
                #endregion
            }
            else
            {
                #region 新接口
                string serviceUrl = getImageServiceBaseUrl();
                if (string.IsNullOrEmpty(serviceUrl))
                    throw new Exception("影像废弃失败，未配置影像服务接口地址");
                string imageNo = getNewImageNo(base.Context, orgId, EntityID, BillNo, Convert.ToInt32(eo.PrimaryKeyValue));
                NewImageServiceResult result = ShareCenterImageServcie.Delete(serviceUrl, "", imageNo);
                BaseFunc.WriteLog(string.Format("调用示例影像废弃接口信息，影像编号{0}，接口返回{1}", imageNo, JsonConvert.SerializeObject(result)));
                if (result.code == "Y")
                    flag = true;
                else
                {
                    #region 补充兼容逻辑，如果该单据是在之前单位扫描，则影像中心的join前缀缀则不一致，因而判断
                    // Same fallback to the config-prefix number as in FobidImageUpload.
                    result = ShareCenterImageServcie.Delete(serviceUrl, "", getNewImageNo(EntityID, BillNo));
                    BaseFunc.WriteLog(string.Format("调用示例影像废弃接口信息，影像编号{0}，接口返回{1}", imageNo, JsonConvert.SerializeObject(result)));
                    if (result.code == "Y")
                        flag = true;
                    else
                        throw new Exception("影像废弃失败，错误信息：" + result.message);
                    #endregion
                }
                #endregion
            }
            //废弃影像成功后删除影像总账记录及发票清单
            if (flag)
            {
                // A failure during cleanup is rethrown with a message saying the void succeeded,
                // because the remote call has already returned success by this point.
                try
                {
                    //1、删除影像总账中的记录
                    if (eo != null)
                    {
                        // This is the record getNewImageNo reuses, keyed by EntityID and the
                        // bill's primary key; once it is deleted, later calls build a fresh number
                        // from the prefix.
                        EntityObject objTotal = EntityObjectFactory.GetInstance(base.Context, 2274514).FindFirst("EntityID={0} and BillID={1}", EntityID, eo.PrimaryKeyValue);
                        if (objTotal != null)
                        {
                            objTotal.Delete();
                            // Saved immediately, so this deletion stays even if removing the
                            // invoice rows below fails.
                            base.Context.SaveChanges();
                        }
                    }
                    //2、删除对应发票清单
                    if (eo != null)
                    {
                        // Invoice rows are removed only for bills whose CheckID is 0.
                        if (Convert.ToInt32(eo.GetProperty("CheckID")) == 0)
                        {
                            // A result of 0 means the entity type has no mapped invoice child
                            // list, so nothing is deleted.
                            var childEntityID = GetChildInvoice(eo);
                            if (childEntityID > 0)
                            {
                                foreach (EntityObject ei in eo.GetChildEntityObjects(childEntityID))
                                {
                                    ei.Delete();
                                }
                                // One SaveChanges commits every child deletion together.
                                base.Context.SaveChanges();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("影像废弃成功，但执行废弃结果异常：" + ex.Message);
                }
            }
            return flag;
        }

        /// <summary>
        /// Maps a bill's entity ID to the entity ID of its invoice child list and returns 0 for any
        /// other type.
        /// </summary>
        private int GetChildInvoice(EntityObject eo) 
        {
            switch (eo.EntityMap.EntityID) 
            {
                case 2274425://差旅报销单
                    return 2274467;
                case 2274448://费用报销单
                    return 2274468;
                case 2270147://付款申请单
                    return 2274469;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Returns view text for a bill's images: the GetViewUrl result from the
        /// ImageServicesInterface client, or the body of a "Y" response from the JSON service, with
        /// one retry under the config-prefix number.
        /// </summary>
        public string ImageView(int EntityID, string BillNo)
        {
            EntityObjectFactory eof = EntityObjectFactory.GetInstance(base.Context, EntityID);
            eof.BatchFetchMode = Jallevex.Common.Enum.BatchFetchMode.DataList;   //单词获取数据
            eof.IsGetNoDataAccess = true;
            EntityObject eo = eof.FindFirst("BillNo={0}", BillNo);
            if (eo == null)
                throw new Exception("影像调阅失败，单据无效");

            int orgId = 0;
            if (eof.EntityMap.GetDataEntityCol("OrganizationID") != null && eo.GetProperty("OrganizationID") != null)
                int.TryParse(eo.GetProperty("OrganizationID").ToString(), out orgId);
            else if (eof.EntityMap.GetDataEntityCol("CustomerID") != null && eo.GetRelatedObject("CustomerID") != null)
                int.TryParse(eo.GetRelatedObject("CustomerID").GetProperty("OrganizationID").ToString(), out orgId);

            if (getImageServiceChannelType(base.Context, orgId) != 2)
            {
                #region 原接口处理
                string message = "";
                var parms = easWebService.InitWebServiceConfig(ref message);

                ImageServicesInterface serviceObj = new ImageServicesInterface();
                serviceObj.Url = parms["ImageUrl"];
                return serviceObj.GetViewUrl(string.Format("JALLEVEX{0}_{1}", EntityID, BillNo));
                #endregion
            }
            else
            {
                #region 新接口
                string serviceUrl = getImageServiceBaseUrl();
                if (string.IsNullOrEmpty(serviceUrl))
                    throw new Exception("影像调阅失败，未配置影像服务接口地址");
                string imageNo = getNewImageNo(base.Context, orgId, EntityID, BillNo, Convert.ToInt32(eo.PrimaryKeyValue));
                NewImageServiceResult result = ShareCenterImageServcie.View(serviceUrl, "", imageNo);
                BaseFunc.WriteLog(string.Format("调用示例影像调阅接口信息，影像编号{0}，接口返回{1}", imageNo, JsonConvert.SerializeObject(result)));
                // The body is returned as text; a "Y" response with a null body would fail in
                // ToString.
                if (result.code == "Y")
                    return result.body.ToString();
                else
                {
                    #region 补充兼容逻辑，如果该单据是在之前单位扫描，则影像中心的join前缀缀则不一致，因而判断
                    result = ShareCenterImageServcie.View(serviceUrl, "", getNewImageNo(EntityID, BillNo));
                    BaseFunc.WriteLog(string.Format("调用示例影像调阅接口信息，影像编号{0}，接口返回{1}", getNewImageNo(EntityID, BillNo), JsonConvert.SerializeObject(result)));
                    if (result.code == "Y")
                        return result.body.ToString();
                    else
                        throw new Exception("影像调阅失败，错误信息：" + result.message);
                    #endregion
                }
                #endregion
            }
        }

        /// <summary>
        /// Sets a bill's image status to RESCAN. Unlike the methods above, it does not check the
        /// channel type and does not retry under the config-prefix number.
        /// </summary>
        public bool ImageReScan(int EntityID, string BillNo)
        {
            EntityObjectFactory eof = EntityObjectFactory.GetInstance(base.Context, EntityID);
            eof.BatchFetchMode = Jallevex.Common.Enum.BatchFetchMode.DataList;   //单词获取数据
            eof.IsGetNoDataAccess = true;
            EntityObject eo = eof.FindFirst("BillNo={0}", BillNo);
            if (eo == null)
                throw new Exception("影像退回失败，单据无效");
            if (Convert.ToInt32(eo.GetProperty("CheckID")) > 0)
            {
                throw new Exception("影像退回失败，单据已审核");
            }
            if (eo.EntityMap.DataEntity.GetDataEntityCol("isTrans") != null
                && Convert.ToBoolean(eo.GetProperty("isTrans")))
                throw new Exception("影像退回失败，单据已传送");

            int orgId = 0;
            if (eof.EntityMap.GetDataEntityCol("OrganizationID") != null && eo.GetProperty("OrganizationID") != null)
                int.TryParse(eo.GetProperty("OrganizationID").ToString(), out orgId);
            else if (eof.EntityMap.GetDataEntityCol("CustomerID") != null && eo.GetRelatedObject("CustomerID") != null)
                int.TryParse(eo.GetRelatedObject("CustomerID").GetProperty("OrganizationID").ToString(), out orgId);

            var flag = false;

            string serviceUrl = getImageServiceBaseUrl();
            if (string.IsNullOrEmpty(serviceUrl))
                throw new Exception("影像退回失败，未配置影像服务接口地址");
            string imageNo = getNewImageNo(base.Context, orgId, EntityID, BillNo, Convert.ToInt32(eo.PrimaryKeyValue));
            // The payload is a ScanStatusRequest of image number and status string, serialized to
            // JSON.
            NewImageServiceResult result = ShareCenterImageServcie.UpdateScanStatus(serviceUrl, JsonConvert.SerializeObject(new ScanStatusRequest<string, string>(imageNo, "RESCAN")));
            BaseFunc.WriteLog(string.Format("调用示例影像退回接口信息，影像编号{0}，接口返回{1}", imageNo, JsonConvert.SerializeObject(result)));
            if (result.code == "Y")
                flag = true;
            else
            {
                throw new Exception("影像退回失败，错误信息：" + result.message);
            }
            return flag;
        }

        /// <summary>
        /// Same checks and flow as ImageReScan, but the status sent is SUPPLEMENT.
        /// </summary>
        public bool ImageAppendScan(int EntityID, string BillNo)
        {
            EntityObjectFactory eof = EntityObjectFactory.GetInstance(base.Context, EntityID);
            eof.IsGetNoDataAccess = true;
            eof.BatchFetchMode = Jallevex.Common.Enum.BatchFetchMode.DataList;   //单词获取数据
            EntityObject eo = eof.FindFirst("BillNo={0}", BillNo);
            if (eo == null)
                throw new Exception("影像补扫失败，单据无效");
            if (Convert.ToInt32(eo.GetProperty("CheckID")) > 0)
            {
                throw new Exception("影像补扫失败，单据已审核");
            }
            if (eo.EntityMap.DataEntity.GetDataEntityCol("isTrans") != null
                && Convert.ToBoolean(eo.GetProperty("isTrans")))
                throw new Exception("影像补扫失败，单据已传送");


            int orgId = 0;
            if (eof.EntityMap.GetDataEntityCol("OrganizationID") != null && eo.GetProperty("OrganizationID") != null)
                int.TryParse(eo.GetProperty("OrganizationID").ToString(), out orgId);
            else if (eof.EntityMap.GetDataEntityCol("CustomerID") != null && eo.GetRelatedObject("CustomerID") != null)
                int.TryParse(eo.GetRelatedObject("CustomerID").GetProperty("OrganizationID").ToString(), out orgId);

            var flag = false;

            string serviceUrl = getImageServiceBaseUrl();
            if (string.IsNullOrEmpty(serviceUrl))
                throw new Exception("影像补扫失败，未配置影像服务接口地址");
            string imageNo = getNewImageNo(base.Context, orgId, EntityID, BillNo, Convert.ToInt32(eo.PrimaryKeyValue));
            NewImageServiceResult result = ShareCenterImageServcie.UpdateScanStatus(serviceUrl, JsonConvert.SerializeObject(new ScanStatusRequest<string, string>(imageNo, "SUPPLEMENT")));
            BaseFunc.WriteLog(string.Format("调用示例影像补扫接口信息，影像编号{0}，接口返回{1}", imageNo, JsonConvert.SerializeObject(result)));
            if (result.code == "Y")
                flag = true;
            else
            {
                throw new Exception("影像补扫失败，错误信息：" + result.message);
            }
            return flag;
        }
        #endregion

        #region 单据附件传至影像系统
        /// <summary>
        /// Pushes a bill's attachments to the ImageServicesInterface client. It finds the bill's
        /// column of data type 594, follows it to the related attachment record, and sends an
        /// ImageFile listing each non-empty entry. Returns without any call when the bill, the
        /// column or the related record is missing.
        /// </summary>
        public void NotifyTransFile(int EntityID, int BillID)
        {
            #region 获取单据
            string message = "";
            EntityObjectFactory eof = EntityObjectFactory.GetInstance(base.Context, EntityID);
            EntityObject eo = eof.FindObject(BillID);
            if (eo == null)
                return;
            // FindFirst picks one matching column, so only that column's attachments are sent.
            DataEntityCol col = eo.EntityMap.DataEntity.DataEntityCol.FindFirst("DataTypeID={0}", 594);
            if (col == null)
                return;
            EntityObject eoAccessories = eo.GetRelatedObject(col.FieldName);
            if (eoAccessories == null)
                return;
            #endregion

            var parms = easWebService.InitWebServiceConfig(ref message);
            ImageFile image = GetImageFile(eo, eoAccessories, parms);


            ImageServicesInterface serviceObj = new ImageServicesInterface();
            serviceObj.Url = parms["ImageUrl"];
            // The service receives the ImageFile as JSON: ImageNo plus a list of FileID and Url
            // pairs.
            string result = serviceObj.EAMCheckDataAndStorage(JsonConvert.SerializeObject(image));

        }

        /// <summary>
        /// Walks the child records of type 593 under the attachment record. Entries with no content
        /// are skipped, so Files can be empty; the others are written to disk by GetFileUrl before
        /// any service call.
        /// </summary>
        protected ImageFile GetImageFile(EntityObject eo, EntityObject eoAccessories, Dictionary<string, string> parms)
        {
            ImageFile image = new ImageFile();
            image.ImageNo = GetImageNo(eo);
            image.Files = new List<ImageFileDetail>();
            foreach (EntityObject en in eoAccessories.GetChildEntityObjects(593))
            {
                AccessoriesEntry accEn = en as AccessoriesEntry;
                if (accEn.AccessoriesContent.Count <= 0)
                    continue;
                ImageFileDetail detail = new ImageFileDetail();
                // FileID is the attachment entry's primary key.
                detail.FileID = Convert.ToInt32(en.PrimaryKeyValue);
                detail.Url = GetFileUrl(accEn, parms);   //源文件复制到本地，提供http下载
                image.Files.Add(detail);
            }
            return image;
        }

        /// <summary>
        /// Builds the number format used by the ImageServicesInterface client, but takes the bill
        /// part from eo.ToString(), whereas DestoryImage and ImageView format BillNo directly.
        /// </summary>
        public string GetImageNo(EntityObject eo)
        {
            return string.Format("JALLEVEX{0}_{1}", eo.EntityMap.EntityID, eo.ToString());
        }

        /// <summary>
        /// 转换影像新编号规则
        /// </summary>
        /// <param name="entityId"></param>
        /// <param name="billNo"></param>
        /// <returns></returns>
        public static string getNewImageNo(int entityId, string billNo)
        {
            // Format argument 2 is the prefix, so the order is prefix-entity-billNo. For example,
            // prefix P, entity 2270147 and bill B9 give "P-2270147-B9". Unlike the organization
            // overload, no "U" is added.
            return string.Format("{2}-{0}-{1}", entityId, billNo, getImageCodePrefix());
        }

        /// <summary>
        /// 转换影像新编号规则
        /// </summary>
        /// <param name="objCtx"></param>
        /// <param name="orgId"></param>
        /// <param name="entityId"></param>
        /// <param name="billNo"></param>
        /// <param name="billId"></param>
        /// <returns></returns>
        public static string getNewImageNo(ObjectContext objCtx, int orgId, int entityId, string billNo, int billId = 0)
        {
            // The image number depends on whether an earlier scan was recorded. If entity 2274514
            // holds a row for this EntityID and BillID, that stored ImageNo is reused, so view,
            // void and rescan reach the images already on the service. If the stored number does
            // not start with "U", it gets "JALLEVEX" in front. A billId of 0 or less always skips
            // this lookup.
            string codePre;
            if (billId > 0)
            {
                //判断之前扫描是否还有影像
                EntityObject eo = EntityObjectFactory.GetInstance(objCtx, 2274514).FindFirst("EntityID={0} and BillID={1}", entityId, billId);
                if (eo != null)
                {
                    if (!eo.GetProperty("ImageNo").ToString().StartsWith("U"))
                        return "JALLEVEX" + eo.GetProperty("ImageNo").ToString();
                    else
                        return eo.GetProperty("ImageNo").ToString();
                }
            }
            // Reached when billId is 0 or less, or when no stored record exists for the bill.
            codePre = getImageCodePrefix(objCtx, orgId);

            // A "U" is put in front unless the prefix already starts with one. For example, FDWBM
            // 0102 with entity 2274448 and bill F7 gives "U0102-2274448-F7", while a prefix U88
            // stays "U88-...". Prefixes taken from config or the literal default also get the "U".
            return string.Format("{2}-{0}-{1}", entityId, billNo, codePre.StartsWith("U") ? codePre : ("U" + codePre));
        }

        /// <summary>
        /// Writes the first content block of an attachment entry to
        /// {root}\{FileFolder}\{entryID}_{fileName} and returns
        /// {FileUrl}/{FileFolder}/{entryID}_{fileName}. Only AccessoriesContent[0] is read;
        /// GetImageFile calls this only for entries with at least one block.
        /// </summary>
        public string GetFileUrl(AccessoriesEntry entry, Dictionary<string, string> parms)
        {
            //解压
            byte[] bData = entry.AccessoriesContent[0].BinaryData;
            // Content is decompressed unless isNotCompress is set, in which case the raw bytes are
            // written.
            if (!entry.AccessoriesContent[0].isNotCompress)
            {
                bData = ZIP.DeCompress(entry.AccessoriesContent[0].BinaryData);
            }
            //保存到本地，使文件能http外部访问

            var path = string.Format("{0}_{1}", entry.ID, Path.GetFileName(entry.FileName));

            var str = System.AppDomain.CurrentDomain.BaseDirectory;  //bin目录
            // BaseDirectory normally ends with a separator, so GetParent of it returns that same
            // directory without the trailing separator.
            str = System.IO.Directory.GetParent(str).FullName;
            // The check ignores case, so a root ending in "Bin" also moves up one level, e.g.
            // C:\site\Bin becomes C:\site.
            if (str.ToLower().EndsWith("bin"))
                str = System.IO.Directory.GetParent(str).FullName;
            // FileFolder is a folder name under the root and is created on first use.
            if (!System.IO.Directory.Exists(str + "\\" + parms["FileFolder"]))
                System.IO.Directory.CreateDirectory(str + "\\" + parms["FileFolder"]); //如果不存在就创建file文件夹

            // The entry ID at the front of the file name keeps same-named files from different
            // entries apart.
            using (System.IO.FileStream fs = new System.IO.FileStream(str + "\\" + parms["FileFolder"] + "\\" + path, System.IO.FileMode.OpenOrCreate))
            {
                fs.Write(bData, 0, bData.Length);
                fs.Flush();
            }

            // The URL mirrors the disk layout with forward slashes, so FileUrl has to point to the
            // root that is served over HTTP.
            string url = parms["FileUrl"] + "/" + parms["FileFolder"] + "/" + path;
            BaseFunc.WriteLog(url);
            return url;
        }
        #endregion

        #region 影像接口配置

        /// <summary>
        /// 获取新影像接口类型
        /// 0：原旧影像接口；
        /// 1：原旧影像（FTP）技术架构，仅作过渡，目前没有；
        /// 2：新影像接口
        /// </summary>
        /// <param name="objCtx"></param>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public static int getImageServiceChannelType(Jallevex.Core.ObjectContext objCtx, int orgId)
        {
            //配置固定，旧接口已永久下线
            return 2;
        }

        /// <summary>
        /// 获取平台基础信息（URL）
        /// </summary>
        /// <returns></returns>
        private static string getImageServiceBaseUrl()
        {
            // Reads CMGImageUrl from the same settings the ImageServicesInterface client uses. An
            // empty result makes callers throw their "not configured" error, and DetelePDFFile
            // appends "/attach" to it.
            string message = string.Empty;
            var config = easWebService.InitWebServiceConfig(ref message);
            if (config != null && config["CMGImageUrl"] != null)
                return config["CMGImageUrl"].ToString();
            else
                return string.Empty;
        }

        /// <summary>
        /// 获取单位影像编码前缀（FDWBM）
        /// </summary>
        /// <returns></returns>
        private static string getImageCodePrefix(Jallevex.Core.ObjectContext objCtx, int orgId)
        {
            // Resolution order: cached FDWBM, then a fresh FDWBM from entity 392, then the config
            // ImageCodePrefix, and finally the literal "Jallevex".
            if (htOrgCodes.ContainsKey(orgId))
                return htOrgCodes[orgId].ToString();

            // Looks up the organization in entity 392 by orgId. A null or blank FDWBM is not
            // cached, so such organizations are looked up again on every call.
            EntityObject eo = EntityObjectFactory.GetInstance(objCtx, 392).FindObject(orgId);
            if (eo != null && eo.GetProperty("FDWBM") != null && eo.GetProperty("FDWBM").ToString().Trim() != string.Empty)
            {
                // Cached in the same trimmed form that is returned.
                htOrgCodes.Add(orgId, eo.GetProperty("FDWBM").ToString().Trim());
                return eo.GetProperty("FDWBM").ToString().Trim();
            }

            // The config fallback is not cached, so an FDWBM set later is picked up on the next
            // call.
            string message = string.Empty;
            var config = easWebService.InitWebServiceConfig(ref message);
            if (config != null && config["ImageCodePrefix"] != null)
                return config["ImageCodePrefix"].ToString();
            return "Jallevex";
        }

        /// <summary>
        /// 获取影像编码前缀
        /// </summary>
        /// <returns></returns>
        private static string getImageCodePrefix()
        {
            // Used only for the retry numbers from getNewImageNo(entityId, billNo); no
            // organization is consulted.
            string message = string.Empty;
            var config = easWebService.InitWebServiceConfig(ref message);
            if (config != null && config["ImageCodePrefix"] != null)
                return config["ImageCodePrefix"].ToString();
            return "Jallevex";
        }
        #endregion

        #region 删除附件
        /// <summary>
        /// 删除文件接口
        /// </summary>
        /// <param name="EntityID"></param>
        /// <param name="BillID"></param>
        /// <returns></returns>
        public string DetelePDFFile(string EntityID, string BillID)
        {
            // Deletes attachment files on the JSON service for the rows in entity 2275314 that
            // match EntityID and BillID. Returns "Y" when all deletions succeed or there is
            // nothing to delete, otherwise the joined failure messages.
            DataEntityFactory mFactory = new DataEntityFactory(base.Context);
            DataEntity mEntity = mFactory.FindObject(2275314);
            LogHelper.Write("VALNONEXlog", string.Format("电子会计档案删除影像{0},{1}", EntityID, BillID));
            // When data entity 2275314 is not defined, the method returns "Y" without doing
            // anything.
            if (mEntity != null)
            {
                // EntityID and BillID arrive as strings and go into the filter as given.
                EntityObjectList lsteo = EntityObjectFactory.GetInstance(base.Context, 2275314).Find("EntityID={0} and BillID={1}", EntityID, BillID);
                LogHelper.Write("VALNONEXlog", string.Format("删除附件数量{0}", lsteo.Count));
                var message = "";
                foreach (EntityObject eo in lsteo)
                {
                    //调用删除影像方法
                    if (eo != null && eo.GetProperty("YXAttachID").ToString() != "")
                    {
                        // Each row's YXAttachID is appended to the path, giving
                        // {base}/attach/{id}. Rows with an empty YXAttachID are skipped and count
                        // as success.
                        string serviceUrl = getImageServiceBaseUrl() + "/attach";
                        NewImageServiceResult result = ShareCenterImageServcie.DeletePdfFiles(serviceUrl, "/" + eo.GetProperty("YXAttachID").ToString());
                        if (result.code == "Y")
                        {
                            // A local row is deleted only when the service removed its file, so
                            // rows for failed deletions remain.
                            eo.Delete();
                        }
                        else
                        {
                            //失败，记录error日志                                   
                            EntityObject errorObj = EntityObjectFactory.GetInstance(base.Context, 2275324).CreateObject();
                            // The error row records the full request URL and the DELETE method.
                            errorObj.SetProperty("RequestUrl", serviceUrl + "/" + eo.GetProperty("YXAttachID").ToString());
                            errorObj.SetProperty("RequestMethod", "DELETE");
                            // Messages are appended with no separator, one for each failed
                            // attachment.
                            message += string.Format("返回信息{0}:地址为{1}", result.message, serviceUrl);
                        }
                    }
                }
                // The attachments removed remotely and the error records of the failed ones are
                // saved either way.
                base.Context.SaveChanges();
                // Any failure returns the message text instead of "Y".
                if (!string.IsNullOrEmpty(message))
                {
                    return message;
                }
                else
                {
                    return "Y";
                }
            }
            else
            {
                return "Y";
            }
        }
        #endregion
    }

    /// <summary>
    /// JSON payload sent by NotifyTransFile: one image number and the files the service should
    /// fetch.
    /// </summary>
    public class ImageFile
    {
        public string ImageNo { get; set; }
        public List<ImageFileDetail> Files { get; set; }
    }
    /// <summary>
    /// One downloadable attachment: the entry's primary key and the HTTP URL that GetFileUrl
    /// produced.
    /// </summary>
    public class ImageFileDetail
    {
        public int FileID { get; set; }
        public string Url { get; set; }
    }
}
