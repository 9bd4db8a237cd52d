/*
 * Approval logic that puts an electronic seal on attached PDFs through an external HTTP signing
 * service. On approval, once base validation passes, it reads the service settings from a
 * configuration record found by name and checks the organization's seal account. For each child
 * row that names a file to sign, it decompresses the stored PDF and posts it base64-encoded. It
 * writes the returned signed PDF under NotePrint, stores a compressed copy as a new attachment,
 * and marks the row, the parent record and the linked sign records as signed. Any failure sets
 * strMessage and returns false; reverse approval is refused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Jallevex.Core;
using Jallevex.BusinessObject;
using Jallevex.Common;
using Newtonsoft.Json;
using System.Net;

namespace Jallevex.ExtendPort.Data.SignCommon
{
    /// <summary>
    /// 电子签章审批数据层
    /// </summary>
    public class ElecSignatureApproveData : Jallevex.Runtime.BusiLogic.RuntimeBusiLogic
    {
        /// <summary>
        /// 页面审核数据校验
        /// </summary>
        /// <param name="eo"></param>
        /// <param name="IsCheck"></param>
        /// <param name="strMessage"></param>
        /// <returns></returns>
        protected override bool CheckValidate(EntityObject eo, bool IsCheck, ref string strMessage)
        {
            // Signing runs only when the base check passes; otherwise its result is returned
            // unchanged at the end.
            bool flag = base.CheckValidate(eo, IsCheck, ref strMessage);
            #region 签章逻辑
            if (flag)
            {
                //判断是否为反审批
                if (!IsCheck)
                {
                    // A false IsCheck is the reverse-approval path, and it is refused whenever
                    // base validation has passed.
                    strMessage = "电子签章审批不允许反审核";
                    return false;
                }
                // Each child row carries an AccessoriesEntryID and a SignFileName, and the loop
                // below handles the rows one at a time.
                EntityObjectList eol = eo.GetChildEntityObjects(2275996);
                #region 第三方接口配置读取
                // The endpoint names are appended directly to sWeb_Url with no separator, so the
                // configured value has to end where a path segment can follow.
                string sApp_Id = "";
                string sApp_Secret = "";
                string sWeb_Url = "";
                string sOpen_Id = "";
                EntityObject electronicSignatureUseSetEO = EntityObjectFactory.GetInstance(this.Context, 2275739).FindFirst("Name={0}", "北京数字认证接口");
                if (electronicSignatureUseSetEO != null)
                {
                    sApp_Id = electronicSignatureUseSetEO.GetProperty("app_id").ToString();
                    sApp_Secret = electronicSignatureUseSetEO.GetProperty("app_secret").ToString();
                    sWeb_Url = electronicSignatureUseSetEO.GetProperty("weburl").ToString();
                    sOpen_Id = electronicSignatureUseSetEO.GetProperty("open_id").ToString();
                }
                #endregion
                // The organization supplies TaxIDNumber for both requests, CompanyName for the
                // status query and ProjectCode for the sealing request's creditCode.
                EntityObject organize = eo.GetRelatedObject("OrganizationID");
                //调用数字接口前，先验证是否开户
                BeiJingSignQueryInput sqInput = new BeiJingSignQueryInput()
                {
                    appId = sApp_Id ,
                    unCreditCode = organize.GetProperty("TaxIDNumber").ToString(),
                    firmName = organize.GetProperty("CompanyName").ToString()
                };
                string sjson = JsonConvert.SerializeObject(sqInput);
                //http调用
                string sqUrl = sWeb_Url + "queryEsealStatusServer";
                // The account status is checked once, before any file is sent; a statusCode other
                // than "200" stops approval with the service's own message.
                string sqResult = HttpPost(sqUrl, sjson);
                // The first entry of the returned seals list decides the seal type used for every
                // file in this approval.
                BeiJingSignQueryOut sqOut = JsonConvert.DeserializeObject<BeiJingSignQueryOut>(sqResult);
                if (sqOut.statusCode !="200")
                {
                    strMessage = sqOut.statusMessage;
                    return false;
                }

                // Rows with an empty SignFileName are skipped entirely and keep their current
                // state.
                foreach (EntityObject pdfentryeo in eol)
                {
                    int AccessoriesEntryID = 0; //正文附件主键
                    int SignAccEntryID = 0; //已签章后正文附件主键
                    // The original attachment key is kept so the matching sign detail record can
                    // be found after sealing.
                    AccessoriesEntryID = Convert.ToInt32(pdfentryeo.GetProperty("AccessoriesEntryID"));

                    #region 进行附件下载和调用电子印章接口进行正文附件电子签章，然后 原始附件进行下载，新拟附件进行上传
                    AccessoriesEntryFactory Accessories = new AccessoriesEntryFactory(Context);
                    string txtSignFileName = pdfentryeo.GetProperty("SignFileName").ToString(); //已拟待签章文件
                    if (txtSignFileName != "")
                    {
                        string Path = string.Format("/NotePrint/{0}", txtSignFileName);
                        string filePath = AppDomain.CurrentDomain.BaseDirectory + Path;
                        string notePrintFolder = AppDomain.CurrentDomain.BaseDirectory + "/NotePrint/";
                        // Paths that resolve outside NotePrint are rejected, so a name such as
                        // "../x.pdf" ends approval with an error.
                        if (!IsInsideFolder(notePrintFolder, filePath))
                        {
                            strMessage = "签章文件名无效";
                            return false;
                        }
                        string FilePath = System.IO.Path.GetDirectoryName(filePath);
                        if (!System.IO.Directory.Exists(FilePath))       //如果指定目录不存在
                        {
                            System.IO.Directory.CreateDirectory(FilePath);    //则创建指定目录文件夹
                        }
                        if (System.IO.File.Exists(filePath))
                        {
                            System.IO.File.Delete(filePath);
                        }

                        // Stored attachment content is compressed, so the first content entry is
                        // decompressed into the raw PDF bytes that are sent.
                        AccessoriesEntry AE = Accessories.FindObject(pdfentryeo.GetProperty("AccessoriesEntryID"));

                        byte[] tByte = null;
                        tByte = ZIP.DeCompress(AE.AccessoriesContent[0].BinaryData);

                        #region 调用北京数科电子签章服务端进行电子签章
                        
                        
                        BeiJingSignOperateInput bSign = new BeiJingSignOperateInput()
                        {
                            appId = sApp_Id,
                            signType = "2",  //对pdf，ofd文件进行单文件文件内容加盖电子印章服务
                            creditCode = organize.GetProperty("ProjectCode").ToString()
                        };
                        // A fresh docId is used for every request; the "N" format gives 32 hex
                        // digits with no hyphens.
                        bSign.docId = Guid.NewGuid().ToString("N");
                        Businessparamsign bPSign = new Businessparamsign()
                        {
                            unCreditCode = organize.GetProperty("TaxIDNumber").ToString(),

                            seals = new List<Seal>() { new Seal() {
                                      // The seal is placed at the "#Signature#" keyword inside the
                                      // document, and its type comes from GetSealType.
                                      isSignDate = "2",
                                      sealType = GetSealType(sqOut.seals[0].sealType),
                                      keyword = "#Signature#",
                                      keywordType = "0",
                                      coverType = "1"
                                    } }
                        };
                        bSign.businessParamSigns = new List<Businessparamsign>() { bPSign };
                        string filebyte64 = "";
                        // The whole file travels base64-encoded inside the JSON body, which makes
                        // the payload about a third larger than the PDF.
                        filebyte64 = (System.Convert.ToBase64String(tByte));
                        Fileinfo fileinfo = new Fileinfo()
                        {
                            fileName = "测试",                            
                            downloadParam = new Downloadparam() {downLoadType="1",
                                                                  fileExtensionName="pdf",
                                                                  fileBase64= filebyte64 }
                           
                        };
                        bSign.fileInfo = new List<Fileinfo>() { fileinfo };
                        //http调用
                        string url = sWeb_Url + "esealServer";
                        string json = JsonConvert.SerializeObject(bSign);
                        string result = HttpPost(url, json);
                        BeiJingSignOperateOut bsoOut = JsonConvert.DeserializeObject<BeiJingSignOperateOut>(result);

                        // A failure here returns false, but files from earlier rows have already
                        // been written by the SaveChanges calls further down.
                        if (bsoOut.statusCode != "200")
                        {
                            strMessage = bsoOut.statusMessage;
                            return false;
                        }
                        #endregion

                        // The signed PDF comes back base64-encoded in fileBase64.
                        byte[] outdata = System.Convert.FromBase64String(bsoOut.fileBase64);

                        // The marker is inserted before the last dot, so "a.b.pdf" becomes
                        // "a.b（已签章）.pdf".
                        string NewFileName = txtSignFileName.Substring(0, txtSignFileName.LastIndexOf('.')) + "（已签章）" + txtSignFileName.Substring(txtSignFileName.LastIndexOf('.'));

                        string FilePath1 = AppDomain.CurrentDomain.BaseDirectory + string.Format("/NotePrint/" + NewFileName);
                        // The name has changed, so the folder check is repeated on the new path.
                        if (!IsInsideFolder(notePrintFolder, FilePath1))
                        {
                            strMessage = "签章文件名无效";
                            return false;
                        }
                        if (System.IO.File.Exists(FilePath1))
                        {
                            System.IO.File.Delete(FilePath1);
                        }

                        using (System.IO.FileStream fs1 = new System.IO.FileStream(FilePath1, System.IO.FileMode.Create))
                        {
                            fs1.Write(outdata, 0, outdata.Length);
                            fs1.Close();
                        }

                        #region 附件上传
                        // The signed bytes are compressed again to match how attachment binary
                        // data is stored, mirroring the DeCompress call above.
                        byte[] data = ZIP.Compress(outdata);
                        if (data != null)
                        {
                            //上传附件
                            EntityObject aeobj = EntityObjectFactory.GetInstance(this.Context, 594).CreateObject();
                            // A new attachment header is created; its key links the entry record
                            // below through AccessoriesID.
                            aeobj.SetProperty("Logic", 0);
                            EntityObjectFactory eoFactory = EntityObjectFactory.GetInstance(this.Context, 593);
                            
                            // The new attachment holds exactly one entry, so its RecordNum is 1.
                            int i = 1;
                            {

                                EntityObject eo1 = eoFactory.CreateObject();
                                eo1.SetProperty("AccessoriesID", aeobj.PrimaryKeyValue);
                                eo1.SetProperty("Exp", "签章后附件");
                                string FileName = NewFileName;
                                eo1.SetProperty("FileName", FileName);
                                // FileSize is in whole kilobytes with a floor of 1: 500 bytes
                                // gives 0 and is stored as 1, and 3000 bytes gives 2.
                                eo1.SetProperty("FileSize", outdata.Length / 1024 < 1 ? 1 : outdata.Length / 1024);
                                eo1.SetProperty("SysUserID", this.Context.UserID);
                                eo1.SetProperty("UpdateTime", DateTime.Now);
                                eo1.SetProperty("RecordNum", i);
                                eo1.SetProperty("OriginalPath", "c:\\");
                                eo1.SetProperty("FileType", "pdf");

                                EntityObject eo2 = Jallevex.Core.EntityObjectFactory.GetInstance(this.Context, 597).CreateObject();
                                eo2.SetProperty("AccessoriesEntryID", eo1.PrimaryKeyValue);  //内存中创建
                                eo2.SetProperty("BinaryData", data);
                                // This saves the header, entry and content together, and the
                                // entry's key is read after the save.
                                this.Context.SaveChanges();
                                this.Context.ForbidGlobalCache = true;
                                SignAccEntryID = Convert.ToInt32(eo1.PrimaryKeyValue);
                            }
                        }

                        //保存电子签章记录状态为“已签章，审批表主表状态为已签章”
                        eo.SetProperty("SignStatus", "已签章");
                        // SignAccEntryID stays 0 when compression returned null, because no
                        // attachment was created in that case.
                        pdfentryeo.SetProperty("SignAccessoriesEntryID", SignAccEntryID);
                        pdfentryeo.SetProperty("SignFileNameNew", NewFileName);

                        //签批单签章状态
                        EntityObjectFactory OSRFactory = EntityObjectFactory.GetInstance(this.Context, 2275805);
                        // The parent sign record, reached through OrgSignRecordID, is marked
                        // signed when it exists.
                        EntityObject OSR = OSRFactory.FindObject(eo.GetProperty("OrgSignRecordID"));
                        if (OSR != null)
                        {
                            OSR.SetProperty("SignStatus", "已签章");
                        }
                        // The detail record is matched on the original attachment key and receives
                        // the same status, new attachment key and new file name.
                        EntityObject OSR2 = EntityObjectFactory.GetInstance(this.Context, 2275825).FindFirst("AccessoriesEntryID={0}",AccessoriesEntryID);
                        OSR2.SetProperty("SignStatus", "已签章");
                        OSR2.SetProperty("SignAccessoriesEntryID", SignAccEntryID);
                        OSR2.SetProperty("SignFileNameNew", NewFileName);

                        #region 所有附件都签章后，将签批单置为已签章
                        // Saving first lets the query below see this row's new status.
                        this.Context.SaveChanges();
                        // The left join returns every detail of the parent sign record. If none
                        // exist, the single row carries a null status, which reads as "" and
                        // counts as unsigned.
                        string strSql = string.Format(@"select b.SignStatus  , b.* from jzOrgSignRecord a 
                                    left join jzOrgSignRecordDetail b on a.ID=b.OrgSignRecordID
                                     where a.id={0}", Convert.ToInt64(eo.GetProperty("OrgSignRecordID")));

                        Jallevex.Core.NativeQueryCommand cmd2 = new Jallevex.Core.NativeQueryCommand();
                        cmd2.CommandText = strSql;
                        System.Data.DataTable dtSign = this.Context.GetDataTableFromDataStore(cmd2); //获取签章附件信息
                        if (dtSign != null && dtSign.Rows.Count > 0)
                        {
                            // The first unsigned detail resets the parent to "未签章". With three
                            // details and two signed, the parent stays unsigned until the last
                            // file is sealed.
                            foreach (System.Data.DataRow dr in dtSign.Rows)
                            {
                                if (dr["SignStatus"].ToString() != "已签章")
                                {
                                    OSR = OSRFactory.FindObject(eo.GetProperty("OrgSignRecordID"));
                                    if (OSR != null)
                                    {
                                        OSR.SetProperty("SignStatus", "未签章");
                                        this.Context.SaveChanges();
                                        break;
                                    }
                                }
                            }
                        }
                        #endregion
                        #endregion
                    }
                    #endregion

                }
            }
            #endregion
            // Reaching this point means every named file was sealed, or there was nothing to seal.
            return flag;
        }
        /// <summary>
        /// 数据保存校验
        /// </summary>
        /// <param name="eo"></param>
        /// <param name="strMessage"></param>
        /// <returns></returns>
        public override bool SaveValidate(EntityObject eo, ref string strMessage)
        {
            // Save validation defers entirely to the base logic.
            return base.SaveValidate(eo, ref strMessage);
        }
        /// <summary>
        /// 数据删除校验(页面列表记录)
        /// </summary>
        /// <param name="eo"></param>
        /// <param name="strMessage"></param>
        /// <returns></returns>
        protected override bool DeleteValidate(EntityObject eo, ref string strMessage)
        {
            // Delete validation defers entirely to the base logic.
            return base.DeleteValidate(eo, ref strMessage);
        }

        /// <summary>
        /// Maps a seal type name from the status query to the code the sealing request expects.
        /// Unmatched names, null included, fall to the default and get the same code as "公章".
        /// </summary>
        public string GetSealType(string sealTypeName)
        {
            string sealType = "1";
            switch (sealTypeName)
            {
                case "公章":
                    sealType = "1";
                    break;
                case "合同章":
                    sealType = "2";
                    break;
                case "法定代表人人名章":
                    sealType = "3";
                    break;
                case "财务专用章":
                    sealType = "5";
                    break;
                case "项目专用章":
                    sealType = "8";
                    break;
                case "人力资源章":
                    sealType = "10";
                    break;
                default:
                    sealType = "1";
                    break;
            }
            return sealType;
        }

        /// <summary>
        /// Both paths are made absolute before comparing. The root is forced to end in one
        /// separator, so a sibling folder such as "NotePrintX" does not match "NotePrint", and the
        /// prefix test ignores case.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            string root = System.IO.Path.GetFullPath(baseFolder).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
            string full = System.IO.Path.GetFullPath(path);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Sends the JSON as a UTF-8 POST and returns the whole response body decoded as UTF-8;
        /// HTTP error statuses raise a WebException from GetResponse.
        /// </summary>
        private string HttpPost(string Url, string postDataStr)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Url);
            request.Method = "POST";
            request.ContentType = "application/json";
            byte[] payload;
            payload = System.Text.Encoding.UTF8.GetBytes(postDataStr);
            // ContentLength is the UTF-8 byte count, not the character count: each Chinese
            // character takes 3 bytes.
            request.ContentLength = payload.Length;
            using (System.IO.Stream writer = request.GetRequestStream())
            {
                writer.Write(payload, 0, payload.Length);
                writer.Close();
            }

            System.Net.HttpWebResponse response;
            response = (System.Net.HttpWebResponse)request.GetResponse();
            System.IO.Stream s;
            s = response.GetResponseStream();
            string strValue = "";
            using (System.IO.StreamReader Reader = new System.IO.StreamReader(s, System.Text.Encoding.UTF8))
            {
                strValue = Reader.ReadToEnd();
            }
            return strValue;
        }
    }

}
