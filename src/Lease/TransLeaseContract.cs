/*
 * Sends lease contract bills to an external workflow REST service, so that each new contract,
 * change, continuation and stop starts a flow there. Every public method follows the same path:
 * skip when no API URL is configured, load the bill, and stop if it is missing or already has a
 * CheckID. It then fetches a token and the OA user id, uploads attachments through Common and
 * fills a TempContractContent. That content becomes XML inside a TempTransContractRequest, which
 * is serialized to JSON and posted to flow_url plus the template code. The result is a Hashtable
 * whose status is "1" on success, or "0" with a msg on failure.
 */
using Jallevex.BaseSystem.BaseInfo;
using Jallevex.Core;
using Jallevex.Runtime.BusiLogic;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Linq;

namespace Jallevex.ExtendPort.Data.Lease
{
    /// <summary>
    /// Holds no instance state of its own; each call reaches entities through the inherited
    /// Context.
    /// </summary>
    public class TransLeaseContract : RuntimeBusiLogic
    {
        /// <summary>
        /// Pushes a new lease contract bill and returns one of three shapes. It returns status "1"
        /// alone when ApiUrl is empty or the post succeeded, and status "0" plus msg on a user,
        /// upload or post failure. It returns an empty Hashtable when the bill is not found or
        /// CheckID is above zero, so callers must not assume a status key is present.
        /// </summary>
        public Hashtable TransLeaseContractNew(int billId, string usernumber)
        {
            Hashtable ht = new Hashtable();
            // An unset API URL is reported as success, letting the caller carry on when the
            // integration is not configured.
            if (string.IsNullOrEmpty(Common.ApiUrl))
            {
                ht.Add("status", "1");
                return ht;
            }
            EntityObject obj = EntityObjectFactory.GetInstance(this.Context, 705).FindObject(billId);
            // A CheckID greater than zero ends the call with no keys added. A null or zero CheckID
            // lets it continue, since Convert.ToInt32 maps a null object to 0.
            if (obj == null || Convert.ToInt32(obj.GetProperty("CheckID")) > 0)
            {
                return ht;
            }
            // The same token is reused for the user lookup, the attachment upload and the final
            // post, so it must be fetched first.
            string token = Common.getToken();
            string personID = Common.getOAUserId(usernumber, token);
            // An empty id from the OA lookup aborts before anything is uploaded or sent.
            if (personID == string.Empty)
            {
                ht.Add("status", "0");
                ht.Add("msg", "获取OA系统用户失败");
                return ht;
            }
            TempTransContractRequest tempRequest = new TempTransContractRequest();
            tempRequest.subject = Common.NewTitle;
            tempRequest.templateCode = Common.NewTemplateCode;
            tempRequest.senderLoginName = usernumber;
            TempContractContent tempContent = new TempContractContent();
            tempContent.contractno = obj.GetProperty("BillNO").ToString();
            // New and stop bills use today's date as the apply date, while change and continue
            // bills use the bill's own Date field.
            tempContent.applyDate = DateTime.Now.ToString("yyyy-MM-dd");
            tempContent.busiType = Convert.ToInt64(Common.BillAdd);
            tempContent.personId = personID;
            tempContent.contractContent = obj.GetProperty("Description").ToString();
            tempContent.Customer1 = obj.GetProperty("FZLHTJF").ToString();
            tempContent.Customer2 = obj.GetRelatedObject("CustomerID").GetProperty("Name").ToString();
            tempContent.Customer3 = obj.GetProperty("FZLHTBF").ToString();
            tempContent.Customer4 = obj.GetProperty("FZLHTDF").ToString();
            // Stays null when there is no attachment record and is then serialized as a null
            // formContentAtt.
            long[] atts = null;
            if (obj.GetRelatedObject("AccessoriesID") != null)
            {
                string msg = string.Empty;
                // UploadFiles reports failure through msg. A non-empty msg is treated as an upload
                // failure whether or not att is empty.
                string att = Common.UploadFiles(this.Context, new int[] { Convert.ToInt32(obj.GetProperty("AccessoriesID")) }, usernumber, token, ref msg);
                if (att != string.Empty && msg == string.Empty)
                {
                    // The returned string is turned into a long array by strToArray, and a null
                    // array is reported as an upload failure. Otherwise the ids are joined with
                    // commas into attchId, so ids 11 and 12 give "11,12".
                    atts = Common.strToArray(att);
                    if (atts == null)
                    {
                        ht.Add("status", "0");
                        ht.Add("msg", "附件上传失败");
                        return ht;
                    }
                    tempContent.attchId = atts == null ? "" : string.Join(",", atts);
                }
                else if (msg != string.Empty)
                {
                    // Reached when the upload set a message. When att and msg are both empty, the
                    // code falls through with attchId left unset and atts still null.
                    ht.Add("status", "0");
                    ht.Add("msg", "附件上传失败");
                    return ht;
                }
            }
            else
            {
                // No attachment record gives an empty attchId rather than a null one.
                tempContent.attchId = "";
            }
            tempRequest.token = token;
            tempRequest.formContentAtt = atts;
            tempRequest.transfertype = "xml";
            // The content travels as an XML string inside the JSON body, matching the transfertype
            // of "xml" set just above.
            tempRequest.data = Common.ToXmlBillContent(tempContent);
            string para = JsonConvert.SerializeObject(tempRequest);
            // The target is flow_url with the template code appended, so each bill kind posts to
            // its own template path.
            string result = Common.InvokeHttpService(flow_url + tempRequest.templateCode, para, token, "post");
            long responseNum = 0;
            // A reply that parses as a whole number counts as success, so "1024" gives status "1".
            // Any other text, such as an error message, gives status "0" and is appended to the
            // failure msg.
            if (Int64.TryParse(result, out responseNum))
            {
                ht.Add("status", "1");
            }
            else
            {
                ht.Add("status", "0");
                ht.Add("msg", "合同推送失败，" + result);
            }
            return ht;
        }

        /// <summary>
        /// Pushes a contract change bill with the same flow and return shapes as
        /// TransLeaseContractNew. The number comes from Number, the date from the bill's Date and
        /// the text from Desc. Attachments come from both the change bill and its linked contract.
        /// </summary>
        public Hashtable TransLeaseContractChange(int billId, string usernumber)
        {
            Hashtable ht = new Hashtable();
            if (string.IsNullOrEmpty(Common.ApiUrl))
            {
                ht.Add("status", "1");
                return ht;
            }
            EntityObject obj = EntityObjectFactory.GetInstance(this.Context, 2270507).FindObject(billId);
            if (obj == null || Convert.ToInt32(obj.GetProperty("CheckID")) > 0)
            {
                return ht;
            }
            // The linked contract is read here only for its attachment record.
            EntityObject contractobj = obj.GetRelatedObject("ContractID");
            string token = Common.getToken();
            string personID = Common.getOAUserId(usernumber, token);
            if (personID == string.Empty)
            {
                ht.Add("status", "0");
                ht.Add("msg", "获取OA系统用户失败");
                return ht;
            }
            TempTransContractRequest tempRequest = new TempTransContractRequest();
            tempRequest.subject = Common.ChangeTitle;
            tempRequest.templateCode = Common.ChangeTemplateCode;
            tempRequest.senderLoginName = usernumber;
            TempContractContent tempContent = new TempContractContent();
            tempContent.contractno = obj.GetProperty("Number").ToString();
            tempContent.applyDate = Convert.ToDateTime(obj.GetProperty("Date")).ToString("yyyy-MM-dd");
            tempContent.busiType = Convert.ToInt64(Common.BillChange);
            tempContent.personId = personID;
            tempContent.contractContent = obj.GetProperty("Desc").ToString();
            tempContent.Customer1 = obj.GetProperty("FZLHTJF").ToString();
            tempContent.Customer2 = obj.GetRelatedObject("CustomerID").GetProperty("Name").ToString();
            tempContent.Customer3 = obj.GetProperty("FZLHTBF").ToString();
            tempContent.Customer4 = obj.GetProperty("FZLHTDF").ToString();
            long[] atts = null;
            if (obj.GetRelatedObject("AccessoriesID") != null || contractobj.GetRelatedObject("AccessoriesID") != null)
            {
                string msg = string.Empty;
                // The contract's attachment id is placed before the bill's. If either
                // AccessoriesID is null, Convert.ToInt32 turns it into 0, so the array still has
                // two entries, e.g. { 0, 57 }.
                string att = Common.UploadFiles(this.Context, new int[] { Convert.ToInt32(contractobj.GetProperty("AccessoriesID")), Convert.ToInt32(obj.GetProperty("AccessoriesID")) }, usernumber, token, ref msg);
                if (att != string.Empty && msg == string.Empty)
                {
                    atts = Common.strToArray(att);
                    if (atts == null)
                    {
                        ht.Add("status", "0");
                        ht.Add("msg", "附件上传失败");
                        return ht;
                    }
                    tempContent.attchId = atts == null ? "" : string.Join(",", atts);
                }
                else if (msg != string.Empty)
                {
                    ht.Add("status", "0");
                    ht.Add("msg", "附件上传失败");
                    return ht;
                }
            }
            else
            {
                tempContent.attchId = "";
            }
            tempRequest.token = token;
            tempRequest.formContentAtt = atts;
            tempRequest.transfertype = "xml";
            tempRequest.data = Common.ToXmlBillContent(tempContent);
            string para = JsonConvert.SerializeObject(tempRequest);
            string result = Common.InvokeHttpService(flow_url + tempRequest.templateCode, para, token, "post");
            long responseNum = 0;
            if (Int64.TryParse(result, out responseNum))
            {
                ht.Add("status", "1");
            }
            else
            {
                ht.Add("status", "0");
                ht.Add("msg", "合同推送失败，" + result);
            }
            return ht;
        }

        /// <summary>
        /// Pushes a continuation bill, taking the contract number from ContractNum2, the date from
        /// Date and the text from Desc. Attachments are gathered from the bill and its linked
        /// contract, as in TransLeaseContractChange.
        /// </summary>
        public Hashtable TransLeaseContractHold(int billId, string usernumber)
        {
            Hashtable ht = new Hashtable();
            if (string.IsNullOrEmpty(Common.ApiUrl))
            {
                ht.Add("status", "1");
                return ht;
            }
            EntityObject obj = EntityObjectFactory.GetInstance(this.Context, 2270504).FindObject(billId);
            if (obj == null || Convert.ToInt32(obj.GetProperty("CheckID")) > 0)
            {
                return ht;
            }
            string token = Common.getToken();
            string personID = Common.getOAUserId(usernumber, token);
            if (personID == string.Empty)
            {
                ht.Add("status", "0");
                ht.Add("msg", "获取OA系统用户失败");
                return ht;
            }
            TempTransContractRequest tempRequest = new TempTransContractRequest();
            tempRequest.subject = Common.ContinueTitle;
            tempRequest.templateCode = Common.ContinueTemplateCode;
            tempRequest.senderLoginName = usernumber;
            TempContractContent tempContent = new TempContractContent();
            tempContent.contractno = obj.GetProperty("ContractNum2").ToString();
            tempContent.applyDate = Convert.ToDateTime(obj.GetProperty("Date")).ToString("yyyy-MM-dd");
            tempContent.busiType = Convert.ToInt64(Common.BillContinue);
            tempContent.personId = personID;
            tempContent.contractContent = obj.GetProperty("Desc").ToString();
            tempContent.Customer1 = obj.GetProperty("FZLHTJF").ToString();
            tempContent.Customer2 = obj.GetRelatedObject("CustomerID").GetProperty("Name").ToString();
            tempContent.Customer3 = obj.GetProperty("FZLHTBF").ToString();
            tempContent.Customer4 = obj.GetProperty("FZLHTDF").ToString();
            // Fetched after the content is filled, since it is needed only for the attachment
            // check and upload below.
            EntityObject contractobj = obj.GetRelatedObject("ContractID");
            long[] atts = null;
            if (obj.GetRelatedObject("AccessoriesID") != null || contractobj.GetRelatedObject("AccessoriesID") != null)
            {
                string msg = string.Empty;
                string att = Common.UploadFiles(this.Context, new int[] { Convert.ToInt32(contractobj.GetProperty("AccessoriesID")), Convert.ToInt32(obj.GetProperty("AccessoriesID")) }, usernumber, token, ref msg);
                if (att != string.Empty && msg == string.Empty)
                {
                    atts = Common.strToArray(att);
                    if (atts == null)
                    {
                        ht.Add("status", "0");
                        ht.Add("msg", "附件上传失败");
                        return ht;
                    }
                    tempContent.attchId = atts == null ? "" : string.Join(",", atts);
                }
                else if (msg != string.Empty)
                {
                    ht.Add("status", "0");
                    ht.Add("msg", "附件上传失败");
                    return ht;
                }
            }
            else
            {
                tempContent.attchId = "";
            }
            tempRequest.token = token;
            tempRequest.formContentAtt = atts;
            tempRequest.transfertype = "xml";
            tempRequest.data = Common.ToXmlBillContent(tempContent);
            string para = JsonConvert.SerializeObject(tempRequest);
            string result = Common.InvokeHttpService(flow_url + tempRequest.templateCode, para, token, "post");
            long responseNum = 0;
            if (Int64.TryParse(result, out responseNum))
            {
                ht.Add("status", "1");
            }
            else
            {
                ht.Add("status", "0");
                ht.Add("msg", "合同推送失败，" + result);
            }
            return ht;
        }

        /// <summary>
        /// Pushes a stop bill. Unlike the other three methods, it returns an empty Hashtable when
        /// no contract is linked. It fills the description and all four party fields from the
        /// linked contract rather than from the stop bill.
        /// </summary>
        public Hashtable TransLeaseContractStop(int billId, string usernumber)
        {
            Hashtable ht = new Hashtable();
            if (string.IsNullOrEmpty(Common.ApiUrl))
            {
                ht.Add("status", "1");
                return ht;
            }
            EntityObject obj = EntityObjectFactory.GetInstance(this.Context, 2270500).FindObject(billId);
            if (obj == null || Convert.ToInt32(obj.GetProperty("CheckID")) > 0)
            {
                return ht;
            }
            EntityObject contractobj = obj.GetRelatedObject("ContractID");
            if (contractobj == null)
            {
                return ht;
            }
            string token = Common.getToken();
            string personID = Common.getOAUserId(usernumber, token);
            if (personID == string.Empty)
            {
                ht.Add("status", "0");
                ht.Add("msg", "获取OA系统用户失败");
                return ht;
            }
            TempTransContractRequest tempRequest = new TempTransContractRequest();
            tempRequest.subject = Common.StopTitle;
            tempRequest.templateCode = Common.StopTemplateCode;
            tempRequest.senderLoginName = usernumber;
            TempContractContent tempContent = new TempContractContent();
            tempContent.contractno = obj.GetProperty("BillNO").ToString();
            tempContent.applyDate = DateTime.Now.ToString("yyyy-MM-dd");
            tempContent.busiType = Convert.ToInt64(Common.BillStop);
            tempContent.personId = personID;
            // These values come from contractobj, so the stop bill's own fields of the same names
            // are not read.
            tempContent.contractContent = contractobj.GetProperty("Description").ToString();
            tempContent.Customer1 = contractobj.GetProperty("FZLHTJF").ToString();
            tempContent.Customer2 = contractobj.GetRelatedObject("CustomerID").GetProperty("Name").ToString();
            tempContent.Customer3 = contractobj.GetProperty("FZLHTBF").ToString();
            tempContent.Customer4 = contractobj.GetProperty("FZLHTDF").ToString();
            long[] atts = null;
            if (obj.GetRelatedObject("AccessoriesID") != null || contractobj.GetRelatedObject("AccessoriesID") != null)
            {
                string msg = string.Empty;
                // Same two-entry order as the change and continue paths: the contract's attachment
                // id first, then the stop bill's.
                string att = Common.UploadFiles(this.Context, new int[] { Convert.ToInt32(contractobj.GetProperty("AccessoriesID")), Convert.ToInt32(obj.GetProperty("AccessoriesID")) }, usernumber, token, ref msg);
                if (att != string.Empty && msg == string.Empty)
                {
                    atts = Common.strToArray(att);
                    if (atts == null)
                    {
                        ht.Add("status", "0");
                        ht.Add("msg", "附件上传失败");
                        return ht;
                    }
                    tempContent.attchId = atts == null ? "" : string.Join(",", atts);
                }
                else if (msg != string.Empty)
                {
                    ht.Add("status", "0");
                    ht.Add("msg", "附件上传失败");
                    return ht;
                }
            }
            else
            {
                tempContent.attchId = "";
            }
            tempRequest.token = token;
            tempRequest.formContentAtt = atts;
            tempRequest.transfertype = "xml";
            tempRequest.data = Common.ToXmlBillContent(tempContent);
            string para = JsonConvert.SerializeObject(tempRequest);
            string result = Common.InvokeHttpService(flow_url + tempRequest.templateCode, para, token, "post");
            long responseNum = 0;
            if (Int64.TryParse(result, out responseNum))
            {
                ht.Add("status", "1");
            }
            else
            {
                ht.Add("status", "0");
                ht.Add("msg", "合同推送失败，" + result);
            }
            return ht;
        }

        /// <summary>
        /// Built once when the type is initialized, from the ApiUrl value at that moment. A later
        /// change to Common.ApiUrl does not reach this field, although the empty check in each
        /// method reads ApiUrl afresh.
        /// </summary>
        static string flow_url = Common.ApiUrl + "/seeyon/rest/flow/";
    }

    /// <summary>
    /// Outer JSON body of the post. JsonConvert writes each property under its own name, so
    /// renaming one changes the key the flow service receives.
    /// </summary>
    public class TempTransContractRequest
    {
        public string templateCode { get; set; }

        public string token { get; set; }

        public string senderLoginName { get; set; }

        public string subject { get; set; }

        /// <summary>
        /// The default already matches what every method assigns.
        /// </summary>
        public string transfertype { get; set; } = "xml";

        public string data { get; set; }

        /// <summary>
        /// Holds the parsed attachment ids from UploadFiles, or null when nothing was uploaded.
        /// </summary>
        public long[] formContentAtt { get; set; }

        /// <summary>
        /// Always sent as "1", since no method in this file sets it.
        /// </summary>
        public string param { get; set; } = "1";
    }

    /// <summary>
    /// Bill fields handed to Common.ToXmlBillContent to become the XML in
    /// TempTransContractRequest.data.
    /// </summary>
    public class TempContractContent
    {
        public string contractno { get; set; }

        public string applyDate { get; set; }

        public string personId { get; set; }

        public string contractContent { get; set; }

        public string Customer1 { get; set; }

        public string Customer2 { get; set; }

        public string Customer3 { get; set; }

        public string Customer4 { get; set; }

        /// <summary>
        /// Filled from Common.BillAdd, BillChange, BillContinue or BillStop via Convert.ToInt64.
        /// Each must convert to a 64-bit integer, or the call throws before anything is posted.
        /// </summary>
        public long busiType { get; set; }

        /// <summary>
        /// Holds the comma-joined attachment ids, empty when there is no attachment record.
        /// </summary>
        public string attchId { get; set; }
    }
}
