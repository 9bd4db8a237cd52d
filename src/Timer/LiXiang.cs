/*
 * Plain data holders for one header record and its line records, with no logic beyond storing
 * values. LiXiangMain carries organisation, warehouse, supplier and in-or-out fields, a push flag
 * with its message, and two line lists. LiXiangDetailList rows hold a rate and three amounts;
 * WHBillDetail rows hold bill lines with quantity, price, material and tax fields. The two
 * constructors set defaults so new objects can be filled and their lists appended to without null
 * checks. WHBillDetail has no constructor, so its strings start null and its numbers zero.
 */
using Jallevex.Core;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace Jallevex.ExtendPort.Data.Timer
{
    /// <summary>
    /// A header filled field by field. IsPushed and ErrMsg hold the outcome of a push and stay
    /// false and null until something sets them.
    /// </summary>
    public class LiXiangMain
    {
        private int _orgID;
        private string _orgName;
        private int _wareHouseID;
        private string _warehuseName;
        private string _warehouseCode;
        private string _supplier;//供应商
        private string _inOrOut;
        private int _inOrOutID;
        private string _zhuTiBianHao;
        private string _liXiangShiJian;
        private string _shouYiKaiShi;
        private string _shouYiJieShu;

        private string _nsrsbh;
        private string _leixing;

        private bool _isPushed;//是否成功
        private string _errMsg;//成功错误消息

        private List<LiXiangDetailList> _detailList;
        private List<WHBillDetail> _lstBillDetail;

        public int OrgID
        {
            get { return _orgID; }
            set { _orgID = value; }
        }
        public string OrgName
        {
            get { return _orgName; }
            set { _orgName = value; }
        }
        public int WareHouseID
        {
            get { return _wareHouseID; }
            set { _wareHouseID = value; }
        }
        public string WareHouseName
        {
            get { return _warehuseName; }
            set { _warehuseName = value; }
        }
        public string WareHouseCode
        {
            get { return _warehouseCode; }
            set { _warehouseCode = value; }
        }
        public string Supplier
        {
            get { return _supplier; }
            set { _supplier = value; }
        }
        public string InOrOut
        {
            get { return _inOrOut; }
            set { _inOrOut = value; }
        }
        public int InOrOutID
        {
            get { return _inOrOutID; }
            set { _inOrOutID = value; }
        }
        public string zhuTiBianHao
        {
            get { return _zhuTiBianHao; }
            set { _zhuTiBianHao = value; }
        }
        public string liXiangShiJian
        {
            get { return _liXiangShiJian; }
            set { _liXiangShiJian = value; }
        }
        public string shouYiKaiShi
        {
            get { return _shouYiKaiShi; }
            set { _shouYiKaiShi = value; }
        }
        public string shouYiJieShu
        {
            get { return _shouYiJieShu; }
            set { _shouYiJieShu = value; }
        }

        public string nsrsbh
        {
            get { return _nsrsbh; }
            set { _nsrsbh = value; }
        }
        public string leixing
        {
            get { return _leixing; }
            set { _leixing = value; }
        }

        public bool IsPushed
        {
            get { return _isPushed; }
            set { _isPushed = value; }
        }
        public string ErrMsg
        {
            get { return _errMsg; }
            set { _errMsg = value; }
        }
        /// <summary>
        /// Setting this replaces the list the constructor created, and assigning null brings back
        /// the null case the constructor avoids.
        /// </summary>
        public List<LiXiangDetailList> detailList
        {
            get { return _detailList; }
            set { _detailList = value; }
        }
        public List<WHBillDetail> lstBillDetail
        {
            get { return _lstBillDetail; }
            set { _lstBillDetail = value; }
        }

        /// <summary>
        /// Sets most string fields to empty and both lists to new empty lists, so callers can
        /// append lines at once. OrgName, WareHouseCode and ErrMsg are left null and the numeric
        /// IDs zero, so code reading those must allow for null.
        /// </summary>
        public LiXiangMain()
        {
            zhuTiBianHao = "";
            WareHouseName = "";
            Supplier = "";
            shouYiKaiShi = "";
            shouYiJieShu = "";
            nsrsbh = "";
            InOrOut = "";
            liXiangShiJian = "";
            leixing = "";
            detailList = new List<LiXiangDetailList>();
            lstBillDetail = new List<WHBillDetail>();
        }

    }

    /// <summary>
    /// One line of the header's detailList: a material class, a subject code string, a rate and
    /// three amounts, all stored as given with nothing tying them together.
    /// </summary>
    public class LiXiangDetailList
    {
        private string _materialClass;
        private string _keMuBianHao;
        private decimal _shuiLv;//税率
        private decimal _hsje;//含税金额
        private decimal _bhsje;//不含税金额
        private decimal _sj;//税金

        public string MaterialClass
        {
            get { return _materialClass; }
            set { _materialClass = value; }
        }
        public string keMuBianHao
        {
            get { return _keMuBianHao; }
            set { _keMuBianHao = value; }
        }
        public decimal shuiLv
        {
            get { return _shuiLv; }
            set { _shuiLv = value; }
        }
        public decimal hsje
        {
            get { return _hsje; }
            set { _hsje = value; }
        }
        public decimal bhsje
        {
            get { return _bhsje; }
            set { _bhsje = value; }
        }
        /// <summary>
        /// Nothing here computes this from hsje and bhsje; for example, hsje 113 and bhsje 100
        /// yield sj 13 only if the caller sets it.
        /// </summary>
        public decimal sj
        {
            get { return _sj; }
            set { _sj = value; }
        }

        /// <summary>
        /// Starts every amount at 0.00M, which keeps a scale of two decimal places, and the strings
        /// at empty rather than null.
        /// </summary>
        public LiXiangDetailList()
        {
            _bhsje = 0.00M;
            _hsje = 0.00M;
            _keMuBianHao = "";
            _materialClass = "";
            _shuiLv = 0.00M;
            _sj = 0.00M ;
        }
    }

    /// <summary>
    /// 出入库单据实体类
    /// </summary>
    public class WHBillDetail
    {
        /// <summary>
        /// BillNO and InOrOutID tie a line to its bill and to the in-or-out kind on the header's
        /// InOrOutID; nothing here checks that they match.
        /// </summary>
        private string _BillNO;
        private int _InOrOutID;
        private string _MaterialCode;
        private string _MaterialName;
        private decimal _Qty;
        private decimal _Price;
        private decimal _Amount;
        /// <summary>
        /// Each text field travels with an ID field: MaterialUseType with MaterialUseTypeID, and
        /// MaterialClass with MaterialClassID. They are set separately and can disagree.
        /// </summary>
        private string _MaterialUseType;//物料用途
        private int _MaterialUseTypeID;//物料用途ID

        private string _MaterialClass;//物料分类  
        private int _MaterialClassID;//物料分类ID

        //购进相关
        private decimal _TaxRate;       //税率
        private decimal _TaxAmount;       //含税金额
        private decimal _NoTaxAmount;       //不含税金额
        private decimal _Tax;       //税额 = 含税金额 - 不含税金额

        public string BillNO
        {
            get { return _BillNO; }
            set { _BillNO = value; }
        }
        public int InOrOutID
        {
            get { return _InOrOutID; }
            set { _InOrOutID = value; }
        }
        public string MaterialCode
        {
            get { return _MaterialCode; }
            set { _MaterialCode = value; }
        }
        public string MaterialName
        {
            get { return _MaterialName; }
            set { _MaterialName = value; }
        }
        public decimal Qty
        {
            get { return _Qty; }
            set { _Qty = value; }
        }
        public decimal Price
        {
            get { return _Price; }
            set { _Price = value; }
        }
        /// <summary>
        /// Amount is stored as given, not computed from Qty times Price; for example, Qty 2 and
        /// Price 5 leave Amount at 0 until the caller sets 10.
        /// </summary>
        public decimal Amount
        {
            get { return _Amount; }
            set { _Amount = value; }
        }

        public string MaterialUseType
        {
            get { return _MaterialUseType; }
            set { _MaterialUseType = value; }
        }
        public int MaterialUseTypeID
        {
            get { return _MaterialUseTypeID; }
            set { _MaterialUseTypeID = value; }
        }
        public string MaterialClass
        {
            get { return _MaterialClass; }
            set { _MaterialClass = value; }
        }
        public int MaterialClassID
        {
            get { return _MaterialClassID; }
            set { _MaterialClassID = value; }
        }
        public decimal TaxRate
        {
            get { return _TaxRate; }
            set { _TaxRate = value; }
        }
        public decimal TaxAmount
        {
            get { return _TaxAmount; }
            set { _TaxAmount = value; }
        }
        public decimal NoTaxAmount
        {
            get { return _NoTaxAmount; }
            set { _NoTaxAmount = value; }
        }
        /// <summary>
        /// Setting TaxAmount or NoTaxAmount does not update Tax. To keep its rule, set Tax from
        /// them, for example 113 minus 100 gives 13.
        /// </summary>
        public decimal Tax
        {
            get { return _Tax; }
            set { _Tax = value; }
        }
    }
}
