/*
 * Data shapes for exchanging bank transaction records. CMBSPushDataToERP is one record,
 * CMBSPushDataToERPHead carries sender, receiver, interface and message identifiers with a send
 * date and time, and CMBSPushDataToERPList bundles one head with an array of records.
 * ERPIsReceived names an account and a date range, and ERPIsReceivedList wraps an array of them.
 * Each member is a string or array held in a private backing field with a plain get/set, so
 * nothing is parsed, validated or defaulted. Amounts, balances and times stay as text for callers
 * to convert. The classes are marked Serializable, and under XmlSerializer their public property
 * names become element names.
 */
using System;
using System.Xml.Serialization;

namespace Jallevex.ExtendPort.Data.BankTransfer
{
    /// <summary>
    /// 招行银企互联下载业务实体
    /// </summary>
    [Serializable]
    public class CMBSPushDataToERP
    {
        /// <summary>
        /// 《流水唯一标识》金银花接口中带给ERP的流水编号(与ERP特定字段联合构成ERP来账记录的唯一标识)。
        /// </summary>
        private string _SERIAL_ID;
        /// <summary>
        /// 《本方银行账号》账户交易明细查询返回的账号信息。
        /// </summary>
        private string _BANK_ACC;
        /// <summary>
        /// 《本方账户性质》账户交易明细查询返回的账户性质信息。
        /// </summary>
        private string _ACC_NAME;
        /// <summary>
        /// 《银行名称》账户交易明细查询返回的开户行名称信息。
        /// </summary>
        private string _BANK_NAME;
        /// <summary>
        /// 《对方银行帐号》账户交易明细查询返回的对方账户信息。
        /// </summary>
        private string _OPP_ACC_NO;
        /// <summary>
        /// 《对方户名》账户交易明细查询返回的对方户名信息。
        /// </summary>
        private string _OPP_ACC_NAME;
        /// <summary>
        /// 《对方开户行名》账户交易明细查询返回的对方开户行名称信息。
        /// </summary>
        private string _OPP_ACC_BANK;
        /// <summary>
        /// 交易金额的收付标识
        /// </summary>
        private string _CD_SIGN;
        /// <summary>
        /// 《交易金额》账户交易明细查询返回的交易金额信息。
        /// </summary>
        private string _AMT;
        /// <summary>
        /// 《交易性质代码》账户交易明细查询返回的交易性质代码。
        /// </summary>
        private string _F_LY;
        /// <summary>
        /// 《交易后余额》账户交易明细查询返回的交易后余额信息。
        /// </summary>
        private string _BAL;
        /// <summary>
        /// 《银企对账码》账户交易明细查询返回的企业流水号。
        /// </summary>
        private string _BIF_CODE;
        /// <summary>
        /// 《币种》账户交易明细查询返回的币种信息。
        /// </summary>
        private string _CUR;
        /// <summary>
        /// 《交易摘要》账户交易明细查询返回的交易摘要信息。
        /// </summary>
        private string _ABS;

        /// <summary>
        /// Backing field for POSTSCRIPT. It is stored and returned unchanged like the documented
        /// fields above, and this class gives it no further meaning.
        /// </summary>
        private string _POSTSCRIPT;
        /// <summary>
        /// 《交易时间》账户交易明细查询返回的交易日期和交易时间信息拼接返回。
        /// </summary>
        private string _TRANS_TIME;
        /// <summary>
        /// 《交易用途》账户交易明细查询返回的交易用途信息。
        /// </summary>
        private string _USES;

        /// <summary>
        /// _EXT1 through _EXT15 are fifteen spare text slots, each exposed by a matching EXTn
        /// property below. Nothing in this class assigns them, so they stay null unless a caller
        /// sets them.
        /// </summary>
        private string _EXT1;

        private string _EXT2;

        private string _EXT3;

        private string _EXT4;

        private string _EXT5;

        private string _EXT6;

        private string _EXT7;

        private string _EXT8;

        private string _EXT9;

        private string _EXT10;

        private string _EXT11;

        private string _EXT12;

        private string _EXT13;

        private string _EXT14;

        private string _EXT15;
        
        
        /// <summary>
        /// 流水唯一标识 (与ERP特定字段联合构成ERP来账记录的唯一标识)。
        /// </summary>
        public string SERIAL_ID
        {
            // Its own documentation says this ID is unique only together with an ERP-side field,
            // so matching records on SERIAL_ID alone does not identify one record.
            get { return this._SERIAL_ID; }
            set { this._SERIAL_ID = value; }
        }
        /// <summary>
        /// 本方银行账号
        /// </summary>
        public string BANK_ACC
        {
            get { return this._BANK_ACC; }
            set { this._BANK_ACC = value; }
        }
        /// <summary>
        /// 本方账户性质
        /// </summary>
        public string ACC_NAME
        {
            get { return this._ACC_NAME; }
            set { this._ACC_NAME = value; }
        }
        /// <summary>
        /// 账户交易明细查询返回的开户行名称信息
        /// </summary>
        public string BANK_NAME
        {
            get { return this._BANK_NAME; }
            set { this._BANK_NAME = value; }
        }
        /// <summary>
        /// 对方银行帐号
        /// </summary>
        public string OPP_ACC_NO
        {
            get { return this._OPP_ACC_NO; }
            set { this._OPP_ACC_NO = value; }
        }
        /// <summary>
        /// 对方户名
        /// </summary>
        public string OPP_ACC_NAME
        {
            get { return this._OPP_ACC_NAME; }
            set { this._OPP_ACC_NAME = value; }
        }
        /// <summary>
        /// 对方开户行名
        /// </summary>
        public string OPP_ACC_BANK
        {
            get { return this._OPP_ACC_BANK; }
            set { this._OPP_ACC_BANK = value; }
        }
        /// <summary>
        /// 交易金额的收付标识
        /// </summary>
        public string CD_SIGN
        {
            // Kept as its own string beside AMT. No mapping of its values is defined in this
            // class.
            get { return this._CD_SIGN; }
            set { this._CD_SIGN = value; }
        }
        /// <summary>
        /// 交易金额
        /// </summary>
        public string AMT
        {
            // Held as text, so any decimal parsing of the amount, and the culture used to do it,
            // is left to the caller. The same applies to BAL.
            get { return this._AMT; }
            set { this._AMT = value; }
        }
        /// <summary>
        /// 交易性质代码
        /// </summary>
        public string F_LY
        {
            get { return this._F_LY; }
            set { this._F_LY = value; }
        }
        /// <summary>
        /// 交易后余额
        /// </summary>
        public string BAL
        {
            get { return this._BAL; }
            set { this._BAL = value; }
        }
        /// <summary>
        /// 银企对账码
        /// </summary>
        public string BIF_CODE
        {
            get { return this._BIF_CODE; }
            set { this._BIF_CODE = value; }
        }
        /// <summary>
        /// 币种
        /// </summary>
        public string CUR
        {
            get { return this._CUR; }
            set { this._CUR = value; }
        }
        /// <summary>
        /// 交易摘要
        /// </summary>
        public string ABS
        {
            get { return this._ABS; }
            set { this._ABS = value; }
        }

        public string POSTSCRIPT
        {
            get { return this._POSTSCRIPT; }
            set { this._POSTSCRIPT = value; }
        }
        /// <summary>
        /// 交易日期和交易时间
        /// </summary>
        public string TRANS_TIME
        {
            // One string holding date and time joined together. No format is enforced here, so
            // parsing must match whatever the producer wrote.
            get { return this._TRANS_TIME; }
            set { this._TRANS_TIME = value; }
        }
        /// <summary>
        /// 交易用途
        /// </summary>
        public string USES
        {
            get { return this._USES; }
            set { this._USES = value; }
        }

        public string EXT1
        {
            get { return this._EXT1; }
            set { this._EXT1 = value; }
        }

        public string EXT2
        {
            get { return this._EXT2; }
            set { this._EXT2 = value; }
        }

        public string EXT3
        {
            get { return this._EXT3; }
            set { this._EXT3 = value; }
        }

        public string EXT4
        {
            get { return this._EXT4; }
            set { this._EXT4 = value; }
        }

        public string EXT5
        {
            get { return this._EXT5; }
            set { this._EXT5 = value; }
        }

        public string EXT6
        {
            get{ return this._EXT6;}
            set{ this._EXT6=value;}
        }

        public string EXT7
        {
            get{return this._EXT7;}
            set{this._EXT7=value;}
        }

        public string EXT8
        {
            get{return this._EXT8;}
            set{this._EXT8=value;}
        }

        public string EXT9
        {
            get{return this._EXT9;}
            set{this._EXT9=value;}
        }

        public string EXT10
        {
            get{return this._EXT10;}
            set{this._EXT10=value;}
        }

        public string EXT11
        {
            get{return this._EXT11;}
            set{this._EXT11=value;}
        }

        public string EXT12
        {
            get{return this._EXT12;}
            set{this._EXT12=value;}
        }

        public string EXT13
        {
            get{return this._EXT13;}
            set{this._EXT13=value;}
        }

        public string EXT14
        {
            get{return this._EXT14;}
            set{this._EXT14=value;}
        }

        public string EXT15
        {
            get{return this._EXT15;}
            set{this._EXT15=value;}
        }
    }

    /// <summary>
    /// Header for a CMBSPushDataToERPList. Each value is a free-form string, so sendDate and
    /// sendTime are neither checked nor combined here, and filling messageId with a distinct value
    /// is up to the caller.
    /// </summary>
    [Serializable]
    public class CMBSPushDataToERPHead
    {
        private string _SYS_SENDER;

        private string _SYS_RECIEVER;

        private string _InterfaceId;

        private string _messageId;

        private string _sendDate;

        private string _sendTime;

        /// <summary>
        /// sys_sender
        /// </summary>
        public string SYS_SENDER
        {
            get { return this._SYS_SENDER; }
            set { this._SYS_SENDER = value; }
        }
        /// <summary>
        /// sys_receiver
        /// </summary>
        public string SYS_RECIEVER
        {
            // Serializers that use property names write SYS_RECIEVER exactly as spelled here, so
            // the counterpart must use that same element name.
            get { return this._SYS_RECIEVER; }
            set { this._SYS_RECIEVER = value; }
        }

        public string InterfaceId
        {
            get { return this._InterfaceId; }
            set { this._InterfaceId = value; }
        }

        public string messageId
        {
            get { return this._messageId; }
            set { this._messageId = value; }
        }

        public string sendDate
        {
            get { return this._sendDate; }
            set { this._sendDate = value; }
        }

        public string sendTime
        {
            get { return this._sendTime; }
            set { this._sendTime = value; }
        }
    }

    /// <summary>
    /// Envelope pairing one HEAD with the BFS_PAYBACK record array. Under XmlSerializer defaults,
    /// the array becomes a BFS_PAYBACK element wrapping one CMBSPushDataToERP element per record,
    /// and a null head or array is omitted.
    /// </summary>
    [Serializable]
    public class CMBSPushDataToERPList
    {
        private CMBSPushDataToERPHead _HEAD;

        /// <summary>
        /// The array is handed out and stored by reference, so changing its elements after get or
        /// set changes this list's contents.
        /// </summary>
        private CMBSPushDataToERP[] _BFS_PAYBACK;

        /// <summary>
        /// HEAD
        /// </summary>
        public CMBSPushDataToERPHead HEAD
        {
            get { return this._HEAD; }
            set { this._HEAD = value; }
        }

        /// <summary>
        /// BFS_PAYBACK
        /// </summary>
        public CMBSPushDataToERP[] BFS_PAYBACK
        {
            get { return this._BFS_PAYBACK; }
            set { this._BFS_PAYBACK = value; }
        }
    }

    /// <summary>
    /// Names one bank account and a query window. START_DATE and END_DATE are plain strings, so
    /// their format and whether the end date is inclusive are settled by the code that fills and
    /// reads them.
    /// </summary>
    [Serializable]
    public class ERPIsReceived
    {
        private string _BANK_ACC;

        private string _START_DATE;

        private string _END_DATE;

        
        /// <summary>
        /// 对账银行账号
        /// </summary>
        public string BANK_ACC
        {
            get { return this._BANK_ACC; }
            set { this._BANK_ACC = value; }
        }
        /// <summary>
        /// 查询开始时间
        /// </summary>
        public string START_DATE
        {
            get { return this._START_DATE; }
            set { this._START_DATE = value; }
        }
        /// <summary>
        /// 查询结束时间
        /// </summary>
        public string END_DATE
        {
            get { return this._END_DATE; }
            set { this._END_DATE = value; }
        }

    }

    /// <summary>
    /// Wraps an ERPIsReceived array. items may be null or empty, and nothing in this class checks
    /// for either.
    /// </summary>
    [Serializable]
    public class ERPIsReceivedList
    {
        private ERPIsReceived[] _items;

        /// <summary>
        /// 招行银企互联下载业务实体ERPIsReceived
        /// </summary>
        public ERPIsReceived[] items
        {
            get { return this._items; }
            set { this._items = value; }
        }
    }
}
