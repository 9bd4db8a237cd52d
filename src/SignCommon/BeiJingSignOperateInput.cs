/*
 * Request body for a signing operation: the app ID, sign type, credit code and document ID, one
 * Businessparamsign per party with the seals to place, the main files and any attachments. Files
 * and attachments both carry a Downloadparam holding a download type, address, document ID, file
 * extension and Base64 content.
 */
using System.Collections.Generic;

namespace Jallevex.ExtendPort.Data.SignCommon
{
    public class BeiJingSignOperateInput
    {
        public string appId { get; set; }
        public string signType { get; set; }
        public string creditCode { get; set; }
        public string docId { get; set; }
        /// <summary>
        /// Each entry pairs one unCreditCode with the Seal entries placed for it, each located by
        /// keyword and keywordType.
        /// </summary>
        public List<Businessparamsign> businessParamSigns { get; set; }
        public List<Fileinfo> fileInfo { get; set; }

        public List<AttachmentInfo> attachmentInfo { get; set; }


    }
    public class Businessparamsign
    {
        public string unCreditCode { get; set; }
        public List<Seal> seals { get; set; }

    }
    public class Seal
    {
        /// <summary>
        /// Every Seal field, isSignDate included, is a string, so flags and codes travel as text.
        /// </summary>
        public string isSignDate { get; set; }
        public string sealType { get; set; }
        public string keyword { get; set; }
        public string keywordType { get; set; }
        public string coverType { get; set; }

    }

    public class Fileinfo
    {
        public string fileName { get; set; }
        public string fileSize { get; set; }
        public Downloadparam downloadParam { get; set; }

    }

    public class Downloadparam
    {
        public string downLoadType { get; set; }
        public string fileDownloadAddress { get; set; }
        public string documentId { get; set; }
        public string fileExtensionName { get; set; }
        public string fileBase64 { get; set; }
    }
    public class AttachmentInfo
    {
        public string fileName { get; set; }
        public string fileSize { get; set; }
        public Downloadparam  downloadParam {get;set;}
    }
}
