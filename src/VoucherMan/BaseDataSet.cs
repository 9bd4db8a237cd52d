/*
 * Turns hashtables of account settings into saved entity rows. Each entry's key is a composite
 * string that is split into integer IDs. The matching row is then found and updated, created if
 * absent, or deleted. GenAccountData handles keys separated by underscores and fills the Account
 * and VoucherItemRuleID columns. YuanYAccountData handles keys separated by vertical tabs and
 * fills child-house, cost-center and account-entity columns. Each public method stages all its
 * rows first, then commits them with a single SaveChanges.
 */
using System;
using System.Collections;
using Jallevex.Core;

namespace Jallevex.ExtendPort.Data.VoucherMan
{
    class BaseDataSet : Jallevex.Runtime.BusiLogic.RuntimeBusiLogic
    {
        /// <summary>
        /// 会计科目配置对应值
        /// </summary>
        /// <param name="ht"></param>
        public void GenAccountData(Hashtable ht)
        {
            // A key reads "Org_Map_ActType_Entity_Bill", optionally followed by
            // "_ChildEntity_ChildItem". For example, "3_10_2_7_55" gives OrgID 3, MapID 10,
            // ActTypeID 2 and BillID 55. A non-numeric part makes Convert.ToInt32 throw before
            // anything is saved.
            foreach (DictionaryEntry de in ht)
            {
                Hashtable htData = (Hashtable)de.Value;
                string[] temp = de.Key.ToString().Split('_');
                int OrgID = Convert.ToInt32(temp[0]);
                int MapID = Convert.ToInt32(temp[1]);
                int ActTypeID = Convert.ToInt32(temp[2]);
                int EntityID= Convert.ToInt32(temp[3]);
                int BillID = Convert.ToInt32(temp[4]);
                // Any key with more than five parts must have at least seven, because indexes 5
                // and 6 are both read.
                if (temp.Length > 5)
                {
                    int ChildEntityID= Convert.ToInt32(temp[5]);
                    int ChildItemID = Convert.ToInt32(temp[6]);
                    GenBaseData(OrgID, MapID, ActTypeID, EntityID, BillID, ChildEntityID, ChildItemID, htData);
                }
                else
                {
                    GenBaseData(OrgID, MapID, ActTypeID, EntityID, BillID, htData);
                }
            }
            // Every row staged by the loop commits together. On failure, RejectChanges drops all
            // pending changes before the exception is rethrown, so the context keeps none of them.
            try
            {
                this.Context.SaveChanges();
            }
            catch (Exception e)
            {
                this.Context.RejectChanges();
                throw e;
            }
        }
        private void GenBaseData(int OrgID, int MapID, int ActTypeID, int EntityID, int BillID, Hashtable htData)
        {
            EntityObjectFactory factory = EntityObjectFactory.GetInstance(this.Context, 2274474);
            EntityObject obj = null;
            // Only the first row matching org, map, action type and bill is touched; any further
            // matches stay as they are.
            obj = factory.FindFirst("OrganizationID={0} and BaseDataAccountMapID={1} and BaseDataActTypeID={2} and BillID={3}", OrgID, MapID, ActTypeID, BillID);
            // A blank Account removes the existing row only when VoucherItemRuleID is also 0, as
            // in the child overload.
            if (obj != null && base.IsNull(htData["Account"], "").ToString() == "" && Convert.ToInt32(htData["VoucherItemRuleID"]) == 0)
            {
                obj.Delete();
                return;
            }
            // Key columns are written only on a new object. Existing rows keep them, and only
            // Account and VoucherItemRuleID are overwritten.
            if (obj == null)
            {
                obj = factory.CreateObject();
                obj.SetProperty("OrganizationID", OrgID);
                obj.SetProperty("BaseDataAccountMapID", MapID);
                obj.SetProperty("BaseDataActTypeID", ActTypeID);
                obj.SetProperty("BillID", BillID);
            }
            obj.SetProperty("Account", htData["Account"]);
            obj.SetProperty("VoucherItemRuleID", htData["VoucherItemRuleID"]);
        }
        private void GenBaseData(int OrgID, int MapID, int ActTypeID, int EntityID, int BillID, int ChildEntityID, int ChildItemID, Hashtable htData)
        {
            EntityObjectFactory factory = EntityObjectFactory.GetInstance(this.Context, 2274474);
            EntityObject obj = null;
                // The lookup also matches ChildItemID, so each child item gets its own row under
                // the same org, map, type and bill.
                obj = factory.FindFirst("OrganizationID={0} and BaseDataAccountMapID={1} and BaseDataActTypeID={2} and BillID={3} and ChildItemID={4}", OrgID, MapID, ActTypeID, BillID, ChildItemID);
            if (obj != null && base.IsNull(htData["Account"], "").ToString() == "" && Convert.ToInt32(htData["VoucherItemRuleID"]) == 0)
            {
                obj.Delete();
                return;
            }
            if (obj == null)
            {
                obj = factory.CreateObject();
                obj.SetProperty("OrganizationID", OrgID);
                obj.SetProperty("BaseDataAccountMapID", MapID);
                obj.SetProperty("BaseDataActTypeID", ActTypeID);
                obj.SetProperty("BillID", BillID);
                obj.SetProperty("ChildItemID", ChildItemID);
            }
            obj.SetProperty("Account", htData["Account"]);
            obj.SetProperty("VoucherItemRuleID", htData["VoucherItemRuleID"]);
        }

        public void YuanYAccountData(Hashtable ht)
        {
            foreach (DictionaryEntry de in ht)
            {
                Hashtable htData1 = (Hashtable)de.Value;
                // The parts are Org, Map, Bill, ChildHouseID, CostCenter and ChildHouse. Note that
                // index 4 is the cost center and index 5 is the child house.
                string[] temp1 = de.Key.ToString().Split('\u000b');
                int OrgID = Convert.ToInt32(temp1[0]);
                int MapID = Convert.ToInt32(temp1[1]);
                int BillID = Convert.ToInt32(temp1[2]);
                string ChildHouseID = temp1[3];
                string ChildHouse = temp1[5];
                string CostCenter = temp1[4];
                // Entries whose cost-center part is empty are skipped entirely, so they never
                // create, update or delete a row.
                if (CostCenter != null && CostCenter.ToString() != "")
                {
                    YuanYBaseData(OrgID, MapID, BillID, ChildHouseID, ChildHouse, CostCenter, htData1);
                }

            }
            try
            {
                this.Context.SaveChanges();
            }
            catch (Exception e)
            {
                this.Context.RejectChanges();
                throw e;
            }
        }
        private void YuanYBaseData(int OrgID, int MapID, int BillID,string ChildHouseID ,string ChildHouse, string CostCenter, Hashtable htData1)
        {
            EntityObjectFactory factory = EntityObjectFactory.GetInstance(this.Context, 2275672);
            EntityObject obj = null;
            // The lookup ignores child house and cost center. Entries that share org, map and bill
            // therefore overwrite the same row, and Hashtable enumeration order decides which
            // entry wins.
            obj = factory.FindFirst("OrganizationID={0} and BaseDataAccountMapID={1} and BillID={2}", OrgID, MapID, BillID);
            // Deletion depends on the CostCenterID in the value table, whereas the stored
            // CostCenterID comes from the key.
            if (obj != null && base.IsNull(htData1["CostCenterID"], "").ToString() == "" && Convert.ToInt32(htData1["AccountEntityID"]) == 0)
            {
                obj.Delete();
                return;
            }
            // A found row whose primary key is below 1 is treated as missing, and a fresh object
            // replaces it.
            if (obj == null || (int)obj.PrimaryKeyValue < 1)
            {
                // A row is created only when neither the cost center nor AccountEntityID is "0";
                // otherwise nothing is staged. The value table must contain AccountEntityID, or
                // ToString fails on null.
                if (CostCenter.ToString() != "0" && htData1["AccountEntityID"].ToString() != "0")
                {
                    obj = factory.CreateObject();
                    obj.SetProperty("OrganizationID", OrgID);
                    obj.SetProperty("BaseDataAccountMapID", MapID);
                    obj.SetProperty("ChildHouseID", ChildHouseID);
                    obj.SetProperty("ChildHouse", ChildHouse);
                    obj.SetProperty("CostCenterID", CostCenter);
                    obj.SetProperty("BillID", BillID);
                    obj.SetProperty("AccountEntityID", htData1["AccountEntityID"]);
                }
            }
            else
            {
                // An update leaves org, map and bill unchanged and overwrites only the descriptive
                // columns.
                obj.SetProperty("ChildHouseID", ChildHouseID);
                obj.SetProperty("ChildHouse", ChildHouse);
                obj.SetProperty("CostCenterID", CostCenter);
                obj.SetProperty("AccountEntityID", htData1["AccountEntityID"]);
            }
        }
    }
}
