/*
 * Holds the in-memory groupings used when bills from this system are gathered under EAS documents.
 * PayBill, ReceBill and PrePayBill each pair one EAS document object with a list of details and a
 * separate Hashtable. UnDoBill pairs an EAS object with a single entity ID and bill ID. BillDetail
 * collects plain bill IDs for one entity and can map each bill ID to a settlement ID.
 * RecBillDetail collects BillDetailItem rows that carry bill, detail-entity, detail-bill and
 * settlement IDs, and can test whether a triple is already present. BillLotParms carries lot
 * settings with preset defaults.
 */
using System.Collections;
using System.Collections.Generic;
using Jallevex.Common;
using Jallevex.Common.Log;
using Jallevex.Common.Log;
using Jallevex.Core;
using Jallevex.Core.Qualifiers;
using Newtonsoft.Json;
using Jallevex.Framework;



using System.Collections.Generic;
using Jallevex.Common;
using Jallevex.Core.Qualifiers;
using Jallevex.BusinessObject;
using Jallevex.Framework;
using Jallevex.Core;
using System.Web;
using Jallevex.ExtendPort.Data;
using Jallevex.Runtime.BusiLogic;
using Jallevex.Common.Enum;
using Jallevex.Common.Log;
using Jallevex.ExtendPort.Data.ShareCenter;

namespace Jallevex.ExtendPort.Data.ShareCenter
{
    public class PayBill
    {
        //EAS付款单
        public easPaymentBill easpaybill
        {
            get;
            set;
        }//定义付款单对应的单据明细
        public List<BillDetail> details
        {
            get;
            set;
        }//<实体ID,BillDetail>
    /// <summary>
    /// Created with each instance, so it is never null at the start; nothing in the class keeps it
    /// in step with details, so callers must fill both.
    /// </summary>
    public Hashtable htBillDetail = new Hashtable();
    }

    //收款单
    public class ReceBill
    {
        //EAS收款单
        public easRecBill easRecBill
        {
            get;
            set;
        }//定义付款单对应的单据明细
        public List<RecBillDetail> details
        {
            get;
            set;
        }//<实体ID,BillDetail>
        public string GroupID
        {
            get;
            set;
        }//分组ID      充值单确认专用
        public int priEntityID
        {
            get;
            set;
        }//主单实体ID
    /// <summary>
    /// As in PayBill, it starts empty and is filled apart from details.
    /// </summary>
    public Hashtable htBillDetail = new Hashtable();
    }

    public class PrePayBill
    {
        public easPrePayBill easprepaybill
        {
            get;
            set;
        }//定义付款单对应的单据明细
        public List<BillDetail> details
        {
            get;
            set;
        }//<实体ID,BillDetail>

    public Hashtable htBillDetail = new Hashtable();
    }

    /// <summary>
    /// Groups bill IDs under one entity ID. LstBillID is non-null after either constructor, but
    /// htForegiftSettle exists only after the three-argument constructor or the two-argument
    /// AddBills.
    /// </summary>
    public class BillDetail
    {
        public int EntityID
        {
            get;
            set;
        }//ECS实体


        public List<int> LstBillID
        {
            get;
            set;
        }

        // 封顶结算单号
        public Hashtable htForegiftSettle
        {
            get;
            set;
        }


        /// <summary>
        /// Leaves htForegiftSettle null, so a caller reading it must check for null unless
        /// AddBills(int, int) has run.
        /// </summary>
        public BillDetail(int _EntityID, int BillID)
        {
            this.EntityID = _EntityID;
            this.LstBillID = new List<int>();
            LstBillID.Add(BillID);
        }


        /// <summary>
        /// Appends without a duplicate check, so the same bill ID can appear twice.
        /// </summary>
        public void AddBills(int BillID)
        {
            this.LstBillID.Add(BillID);
        }


        public BillDetail(int _EntityID, int BillID, int ForegiftSettleID)
        {
            this.EntityID = _EntityID;
            this.LstBillID = new List<int>();
            LstBillID.Add(BillID);
            // Inside a constructor the property is still null, so this always creates the table.
            if (htForegiftSettle == null)
            {
                this.htForegiftSettle = new Hashtable();
            }
            htForegiftSettle[BillID] = ForegiftSettleID;
        }


        public void AddBills(int BillID, int ForegiftSettleID)
        {
            this.LstBillID.Add(BillID);
            if (htForegiftSettle == null)
            {
                this.htForegiftSettle = new Hashtable();
            }
            // The indexer overwrites by bill ID. AddBills(7, 100) followed by AddBills(7, 200)
            // lists 7 twice in LstBillID but keeps only 200 in htForegiftSettle.
            htForegiftSettle[BillID] = ForegiftSettleID;
        }
    }

    /// <summary>
    /// Collects detail rows for one entity. The parameterless constructor leaves LstBillID null, so
    /// a list must be assigned before AddBills or any direct use of the list; only Contains accepts
    /// null.
    /// </summary>
    public class RecBillDetail
    {
        public int EntityID
        {
            get;
            set;
        }//ECS实体
        public List<BillDetailItem> LstBillID
        {
            get;
            set;
        }

        public RecBillDetail()
        {
        }

        /// <param name="_EntityID"></param>
        /// <param name="BillID">主单ID</param>
        /// <param name="DetailEntityID">明细父实体ID</param>
        /// <param name="DetailID">明细父ID</param>
        public RecBillDetail(int _EntityID, int BillID, int DetailEntityID, int DetailID)
        {
            this.EntityID = _EntityID;
            this.LstBillID = new List<BillDetailItem>();
            BillDetailItem bill = new BillDetailItem();
            bill.BillID = BillID;
            bill.DetailEntityID = DetailEntityID;
            bill.DetailBillID = DetailID;
            // The settlement ID is 0 whenever the overload without one is used.
            bill.ForegiftSettleID = 0;

            LstBillID.Add(bill);
        }

        /// <param name="_EntityID">明细实体ID</param>
        /// <param name="BillID">主单ID</param>
        /// <param name="DetailEntityID">封顶结算单实体ID</param>
        /// <param name="DetailID">封顶结算单ID</param>
        /// <param name="ForegiftSettleID">账单ID</param>
        public RecBillDetail(int _EntityID, int BillID, int DetailEntityID, int DetailID, int ForegiftSettleID)
        {
            this.EntityID = _EntityID;
            this.LstBillID = new List<BillDetailItem>();
            BillDetailItem bill = new BillDetailItem();
            bill.BillID = BillID;
            bill.DetailEntityID = DetailEntityID;
            bill.DetailBillID = DetailID;
            bill.ForegiftSettleID = ForegiftSettleID;

            LstBillID.Add(bill);
        }

        /// <summary>
        /// There is no duplicate check here either; callers can call Contains first to avoid
        /// repeating a bill/detail triple.
        /// </summary>
        public void AddBills(int BillID, int DetailEntityID, int DetailID)
        {
            BillDetailItem bill = new BillDetailItem();
            bill.BillID = BillID;
            bill.DetailEntityID = DetailEntityID;
            bill.DetailBillID = DetailID;
            bill.ForegiftSettleID = 0;

            this.LstBillID.Add(bill);
        }

        public void AddBills(int BillID, int DetailEntityID, int DetailID, int ForegiftSettleID)
        {
            BillDetailItem bill = new BillDetailItem();
            bill.BillID = BillID;
            bill.DetailEntityID = DetailEntityID;
            bill.DetailBillID = DetailID;
            bill.ForegiftSettleID = ForegiftSettleID;

            this.LstBillID.Add(bill);
        }

    /// <summary>
    /// Matches on bill, detail entity and detail bill only and ignores ForegiftSettleID. A row (5,
    /// 30, 9, settlement 12) matches Contains(5, 30, 9), and a null or empty list returns false.
    /// </summary>
    public bool Contains(int BillID, int DetailEntityID, int DetailID)
        {
            if (LstBillID == null || LstBillID.Count == 0)
            {
                return false;
            }
            foreach(var bill in LstBillID)
            {
                if (bill.BillID == BillID && bill.DetailEntityID == DetailEntityID && bill.DetailBillID == DetailID)
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// One row of a RecBillDetail: the main bill, the detail's entity and ID, and a settlement ID
    /// that is 0 when none was given.
    /// </summary>
    public class BillDetailItem
    {
        public int BillID
        {
            get;
            set;
        }
        public int DetailEntityID
        {
            get;
            set;
        }
        public int DetailBillID
        {
            get;
            set;
        }
        public int ForegiftSettleID
        {
            get;
            set;
        }
    }
    //反结账
    public class UnDoBill
    {
        //EAS
        public easUnDoBill easundobill
        {
            get;
            set;
        }
        /// <summary>
        /// The entity ID and bill ID this UnDoBill is tied to, kept next to its EAS object.
        /// </summary>
        public int EntityID
        {
            get;
            set;
        }
        public int billid
        {
            get;
            set;
        }
    }


    /// <summary>
    /// Holds settings only: Enabled defaults to true, each numeric ID to 0 and TransNo to an empty
    /// string, so a new instance reads as enabled with every ID zero.
    /// </summary>
    public class BillLotParms
    {


        private bool _bLotMode = true;
        public bool Enabled
        {
            get
            {
                return _bLotMode;

            }
            set
            {
                _bLotMode = value;
            }
        }

        int _orgID = 0;
        public int Organization
        {
            get
            {
                return _orgID;
            }
            set
            {
                _orgID = value;
            }
        }

        int _settleTypeID = 0;
        public int SettleType
        {
            get
            {
                return _settleTypeID;
            }
            set
            {
                _settleTypeID = value;
            }
        }

        int _entityID = 0;
        public int EntityID
        {
            get
            {
                return _entityID;
            }
            set
            {
                _entityID = value;
            }
        }

        int _settleaccountID = 0;
        public int SettleAccount
        {
            get
            {
                return _settleaccountID;
            }
            set
            {
                _settleaccountID = value;
            }
        }

        int _posmacID = 0;
        public int PosMacID
        {
            get
            {
                return _posmacID;
            }
            set
            {
                _posmacID = value;
            }
        }

        string _transNo = "";
        public string TransNo
        {
            get
            {
                return _transNo;
            }
            set
            {
                _transNo = value;
            }
        }
    }
}
