/*
 * Plain data objects for a batch payment service: token details, a shared merchant base, and the
 * request and response shapes for uploading a batch file, announcing it and downloading its
 * results. Several fields carry fixed defaults, so a new object is ready once the merchant, file
 * and per-batch fields are filled.
 */
using System;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using Jallevex.Core;

namespace Jallevex.ExtendPort.Data.GDRCPay
{
    #region 代付webService定义

    public class TokenInfo
    {
        public string encryptKey { get; set; }//加密秘钥
        public string accessToken { get; set; }//accessToken
    }

    public class BaseDto
    {
        public string mercNo { get; set; }//商户号
        public string mercName { get; set; }//商户名称
        public string fileName { get; set; }//文件
    }

    public class WithholdingUploadDto : BaseDto
    {
        public string bizType { get; set; } = "0025";//业务类型，不可改变
        public string channelNo { get; set; } = "quanolin";//银行渠道
        public string fileStreams { get; set; }
    }

    public class WithholdingUploadNotifyDto : BaseDto
    {
        public string bizType { get; set; } = "0025"; //业务类型
        public string bankLegalNo { get; set; } = "0801"; //银行法人号
        public string bankName { get; set; } = "示例金融机构"; //银行名称
        public string regionCode { get; set; } //地区号
        public string batchNo { get; set; }  //档案号，区域批号
        public int totalNum { get; set; } //总条数
        public decimal totalAmt { get; set; } //总金额
        public string payType { get; set; } = "018"; //代发业务类型
        public string flag { get; set; } = "1"; //1网关批量代付，2代收企业开户 
        public string trdIdNo { get; set; } = "YOUR_TRD_ID_NO"; //	通道商户号（归集户）
        public string fileStreams { get; set; }
    }

    public class WithholdingResultDownloadDto : BaseDto
    {

        public string channelNo { get; set; } = "quanolin";//银行渠道
        /// <summary>
        /// Set from local time when the object is created, in yyyy-MM-dd HH:mm:ss form, so it has
        /// to be reassigned to query a different transaction date.
        /// </summary>
        public string transDate { get; set; } = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");//交易时间
    }

    public class DownloadReturnDto
    {
        public string msg { get; set; }
        public string biz_content { get; set; }
        public string code { get; set; }
        public string biz_code { get; set; }
        public string biz_msg { get; set; }
        public string sign { get; set; }
       
    }

    public class DownloadDto
    {
        public string fileStreams { get; set; }
    }
    #endregion
}
