/*
 * Picks and runs the voucher generator for a template. Each public GetVoucherData loads the
 * template entity through the factory for VoucherTemplate. It then lets GetVoucherHandler choose a
 * VoucherBase subclass from the template's VoucherBizTypeID, copies IsNeedCheck onto that handler
 * and returns the bills it produces. The ArrayList overload first looks for a related template
 * under VoucherTemplateID. When one exists, GetVoucherDataEx runs both templates bill by bill and
 * folds the related template's entries into the main output. The two GetVoucherHandler overloads
 * map business types to the same classes, but the dictionary overload accepts more types.
 */
using System;
using System.Collections.Generic;

using Jallevex.Core;
using Jallevex.Common.Enum;
using System.Collections;
using Jallevex.Common.Voucher;
using Jallevex.Common;
using Jallevex.MetaData;
using BizType = Jallevex.Common.Enum.VoucherBizType;


namespace Jallevex.ExtendPort.Data.VoucherData
{
    /// <summary>
    /// Carries one field condition as a name, a numeric type code, a comparison text and a value
    /// text; nothing in this class interprets them.
    /// </summary>
    public class VoucherFieldFilter
    {
        public string FieldName { get; set; }
        public int FieldType { get; set; }
        public string CompareType { get; set; }
        public string FieldValue { get; set; }
    }

    /// <summary>
    /// Context is not declared here; it is passed as-is to the template factory and to every
    /// handler built in this class.
    /// </summary>
    public class VoucherData : Jallevex.Runtime.BusiLogic.RuntimeBusiLogic
    {
        /// <summary>
        /// Entity ID passed to EntityObjectFactory.GetInstance by both GetVoucherData overloads to
        /// load voucher templates.
        /// </summary>
        public const int VoucherTemplate = 2274488;
        public const int VoucherDetailTemplate = 2274489;

        public const int VoucherBizType = 2274471;
        public const int VOucherBizEntityRelated = 2274475;

        public const int VoucherItem = 2274479;
        public const int VoucherItemDetail = 2274480;

        public const int VoucherTotalType = 2274491;
        public const int VoucherUser = 2274495;

        public const int VoucherCurrency = 2274504;

        /// <summary>
        /// Defaults to true and is copied onto every handler these methods build before that
        /// handler produces vouchers. WHVoucher, for one, then adds a CheckID&gt;0 condition to its
        /// filter. Set it before calling GetVoucherData.
        /// </summary>
        public bool IsNeedCheck = true;

        /// <summary>
        /// Runs the template's handler over a flat list of bill IDs. SchemeID identifies the
        /// template, and OrgID goes to the handler unchanged. Only this overload looks for a
        /// related template, so dictionary callers never get the merged output of GetVoucherDataEx.
        /// </summary>
        public List<VoucherBill> GetVoucherData(int SchemeID, int OrgID, ArrayList arrBills)
        { 
            EntityObjectFactory voucherSchemeFac = EntityObjectFactory.GetInstance(Context, VoucherTemplate);
            // Requests the template's one-to-many children and item-detail scheme in the same
            // fetch as the template itself.
            voucherSchemeFac.BatchFetchMode = BatchFetchMode.OneToManyCascadeOneToMany | BatchFetchMode.ItemDetailSchemeLoad;
            voucherSchemeFac.IsGetNoDataAccess = true;
            EntityObject eoTemplate = voucherSchemeFac.FindObject(SchemeID);

           
            // A non-null object under VoucherTemplateID means this template is paired with a
            // second one, and the pair is then processed bill by bill instead of in one batch.
            EntityObject eoCancelTemplate = eoTemplate.GetRelatedObject("VoucherTemplateID");
           
            if (eoCancelTemplate != null)
            {
                return GetVoucherDataEx(eoTemplate, eoCancelTemplate, OrgID, arrBills);
            }

            // Here the handler receives all bills at once, unlike the per-bill loop of
            // GetVoucherDataEx.
            VoucherBase voucherHandler = GetVoucherHandler(Context, OrgID, eoTemplate, arrBills);
            
            voucherHandler.IsNeedCheck = IsNeedCheck;
          
            return voucherHandler.GetVoucher();
        }

        /// <summary>
        /// Loads the template the same way as the ArrayList overload, but bills arrive grouped in a
        /// dictionary of int keys to ID lists; WHVoucher, for example, looks up its own list by
        /// EntityID. There is no related-template pass, and the handler's GetVoucherEx is called
        /// instead of GetVoucher.
        /// </summary>
        public List<VoucherBill> GetVoucherData(int SchemeID, int OrgID, System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<int>> arrBills)
        {
            EntityObjectFactory voucherSchemeFac = EntityObjectFactory.GetInstance(Context, VoucherTemplate);
            voucherSchemeFac.BatchFetchMode = BatchFetchMode.OneToManyCascadeOneToMany | BatchFetchMode.ItemDetailSchemeLoad;
            voucherSchemeFac.IsGetNoDataAccess = true;
            EntityObject eoTemplate = voucherSchemeFac.FindObject(SchemeID);
            VoucherBase voucherHandler = GetVoucherHandler(Context, OrgID, eoTemplate, arrBills);
            // An unmapped business type makes GetVoucherHandler return null; this overload turns
            // that into a plain Exception before any property is set on the handler.
            if (voucherHandler == null)
            {
                throw new Exception("凭证业务类型异常");
            }

            voucherHandler.IsNeedCheck = IsNeedCheck;

            return voucherHandler.GetVoucherEx(); 
        }

        /// <summary>
        /// Processes each bill on its own: the related (cancel) template runs first, then the main
        /// template, both over a one-element list holding just that bill. Only the main template's
        /// bills reach the result, with the related template's entries appended. Example: for bill
        /// 7, the related template returns one bill with 3 entries and the main template returns 2
        /// bills with 2 entries each. Two bills are added, and the first carries 5 entries.
        /// </summary>
        private List<VoucherBill> GetVoucherDataEx(EntityObject eoTemplate, EntityObject eoCancelTemplate, int OrgID, ArrayList arrBills)
        {
            List<VoucherBill> lsVoucherBill = new List<VoucherBill>();

            // Each element must be a boxed int, because foreach casts it; any other element type
            // throws InvalidCastException.
            foreach (int intBillID in arrBills)
            {
                ArrayList arrSubBills = new ArrayList();
                arrSubBills.Add(intBillID);
                List<VoucherBill> lsTempBill = new List<VoucherBill>();
                // This handler is built from eoCancelTemplate, so that template's business type,
                // not the main template's, decides the class.
                VoucherBase voucherCancelHandler = GetVoucherHandler(Context, OrgID, eoCancelTemplate, arrSubBills);
                // GetCancelBills runs on the same handler instance before GetVoucher, so whatever
                // it sets on that instance is already in place when vouchers are built.
                voucherCancelHandler.GetCancelBills();
             
                voucherCancelHandler.IsNeedCheck = IsNeedCheck;
                  // The caller's check flag goes to the cancel handler here and to the main
                  // handler built below.
                  lsTempBill = voucherCancelHandler.GetVoucher();

                

                // A fresh handler for the main template is built for the same single bill; no
                // handler instance is shared between the two templates.
                VoucherBase voucherHandler = GetVoucherHandler(Context, OrgID, eoTemplate, arrSubBills);
                voucherHandler.IsNeedCheck = IsNeedCheck;
                
                List<VoucherBill> lsBill = voucherHandler.GetVoucher();

                #region 合并分录

                // Entries are merged only if both templates produced something, because index 0
                // of lsBill receives all the entries.
                if (lsTempBill != null && lsTempBill.Count > 0 && lsBill != null && lsBill.Count > 0)
                {
                    // lsEntry is the Entrys list of the first main bill itself, so adding to it
                    // changes that bill in place. The related template's bills are then dropped,
                    // and only their entries survive, in their original order.
                    List<VoucherEntry> lsEntry = lsBill[0].Entrys;
                    foreach (VoucherBill SubBill in lsTempBill)
                    {
                        foreach (VoucherEntry SubEntry in SubBill.Entrys)
                        {
                            lsEntry.Add(SubEntry);
                        }
                    }
                }
                
                #endregion

                // Bills are appended in the order of arrBills, with each source bill's vouchers
                // kept together; an empty arrBills yields an empty list.
                foreach (VoucherBill Bill in lsBill)
                {
                    lsVoucherBill.Add(Bill);
                }
 
            }

            return lsVoucherBill;

        }

        /// <summary>
        /// Maps the template's VoucherBizTypeID to a handler built with a flat ID list, and returns
        /// null for any type not listed. Toll, ReceiveToll, Toll_Cancel, ReceiveVoucher,
        /// PreRefundBill, ReceiveVoucherBill, Toll_Adjust, PreInvoice and PaymentBill_Cancel are
        /// mapped only by the dictionary overload.
        /// </summary>
        public static VoucherBase GetVoucherHandler(ObjectContext objContext, int OrgID, EntityObject eoTemplate, ArrayList arrBills)
        {
            // The property value is unboxed straight to the enum, so it must be a boxed value of
            // the enum or of its underlying integral type; otherwise the cast throws
            // InvalidCastException.
            switch ((BizType)eoTemplate.GetProperty("VoucherBizTypeID"))
            {
                case BizType.Fee_Cancel:
                    return new OAFeeCancelVoucher(objContext, OrgID, eoTemplate, arrBills);
                case BizType.Travel_Cancel:
                    return new TravelFeeCancelVoucher(objContext, OrgID, eoTemplate, arrBills);
                case BizType.Extraction:
                    return new OACashExtractionVoucher(objContext, OrgID, eoTemplate, arrBills);
                case BizType.Fee_Apply:
                    return new OAFeeApplyVoucher(objContext, OrgID, eoTemplate, arrBills);
                case BizType.Borrow:
                    return new OABorrowVoucher(objContext, OrgID, eoTemplate, arrBills);
                case BizType.PurchaseIn:
                    return new WHPurchaseInVoucher(objContext, OrgID, eoTemplate, arrBills);
                case BizType.WareHouseCollar:
                    return new WHCollarVoucher(objContext, OrgID, eoTemplate, arrBills);
                case BizType.ProductIn:
                    return new WHProductInVoucher(objContext, OrgID, eoTemplate, arrBills);
                case BizType.SaleOut:
                    return new WHSaleOutVoucher(objContext, OrgID, eoTemplate, arrBills);
                case BizType.OtherInMaterial:
                    return new WHOtherInVoucher(objContext, OrgID, eoTemplate, arrBills);
                case BizType.OtherOutMaterial:
                    return new WHOtherOutVoucher(objContext, OrgID, eoTemplate, arrBills);
                case BizType.Loss:
                    return new WHLossVoucher(objContext, OrgID, eoTemplate, arrBills);
                case BizType.CostAdjust:
                    return new WHCostAdjustVoucher(objContext, OrgID, eoTemplate, arrBills);
                case BizType.Move:
                    return new WHMoveVoucher(objContext, OrgID, eoTemplate, arrBills);
                case BizType.ConCost:
                    return new ContractCostVoucher(objContext, OrgID, eoTemplate, arrBills);
                case BizType.PurchaseAP:
                    return new PurchaseShouldPayVoucher(objContext, OrgID, eoTemplate, arrBills);
                case BizType.ConCheck:
                    return new ContractAPCycleCheckVoucher(objContext, OrgID, eoTemplate, arrBills);
                case BizType.ContractAP:
                    return new ContractAPVoucher(objContext, OrgID, eoTemplate, arrBills);
                case BizType.ConCheck_Sale:
                    return new ContractARCycleCheckVoucher(objContext, OrgID, eoTemplate, arrBills);
                case BizType.ConCheckAP:
                    return new ContractCheckAPVoucher(objContext, OrgID, eoTemplate, arrBills);
                case BizType.BeHalfPay:
                    return new BeHalfPayVoucher(objContext, OrgID, eoTemplate, arrBills);
                case BizType.PurchaseSettle:
                    return new PurchaseSettleVoucher(objContext, OrgID, eoTemplate, arrBills);
                case BizType.ReceiveBill:
                    return new ReceiveBillVoucher(objContext, OrgID, eoTemplate, arrBills);
                case BizType.Curr:
                    return new SysCheckVoucher(objContext, OrgID, eoTemplate, arrBills);
                case BizType.PaymentBill:
                    return new PayBillVoucher(objContext, OrgID, eoTemplate, arrBills);
                case BizType.PrePayBill:
                    return new PrePayBillVoucher(objContext, OrgID, eoTemplate, arrBills);
                case BizType.PreReBill:
                    return new PreRecBillVoucher(objContext, OrgID, eoTemplate, arrBills);
                case BizType.RefundPrePayBill:
                    return new RefundPrePayBillVoucher(objContext, OrgID, eoTemplate, arrBills);
                case BizType.RefundPreReBill:
                    return new RefundPreRecBillVoucher(objContext, OrgID, eoTemplate, arrBills);
                case BizType.RefundMulPreReBill:
                    return new PreRecCancelVoucher(objContext, OrgID, eoTemplate, arrBills);
                case BizType.RecToll_Cancel:
                    return new PrePayCancelVovucher(objContext, OrgID, eoTemplate, arrBills);
                case BizType.APContractCycle:
                    return new ApContractCycleVoucher(objContext, OrgID, eoTemplate, arrBills);
                case BizType.ARContractCycle:
                    return new ARContractCycleVoucher(objContext, OrgID, eoTemplate, arrBills);
                case BizType.Saturate:
                    return new SaturateVoucher(objContext, OrgID, eoTemplate, arrBills);
                default:
                    return null;
            }
       
        }

        /// <summary>
        /// Same mapping for bills grouped by key. Every type the ArrayList overload accepts is
        /// accepted here too and maps to the same class, plus the extra types named on that
        /// overload.
        /// </summary>
        public static VoucherBase GetVoucherHandler(ObjectContext objContext, int OrgID, EntityObject eoTemplate, Dictionary<int, List<int>> lsBills)
        {
            switch ((BizType)eoTemplate.GetProperty("VoucherBizTypeID"))
            {
                case BizType.ConCheckAP:
                    return new ContractCheckAPVoucher(objContext, OrgID, eoTemplate, lsBills);
                case BizType.Toll:
                    return new TollVoucher(objContext, OrgID, eoTemplate, lsBills);
                case BizType.ReceiveToll:
                    return new ReciveTollVoucher(objContext, OrgID, eoTemplate, lsBills);
                case BizType.Toll_Cancel:
                    return new CancelTollVoucher(objContext, OrgID, eoTemplate, lsBills);
                case BizType.ReceiveVoucher:
                    return new ForgiftVoucher(objContext, OrgID, eoTemplate, lsBills);
                case BizType.PreRefundBill:
                    return new PreRefundVoucher(objContext, OrgID, eoTemplate, lsBills);
                case BizType.ReceiveVoucherBill:
                    return new ForgiftRefundVoucher(objContext, OrgID, eoTemplate, lsBills);
                case BizType.Toll_Adjust:
                    return new TollAdjustVoucher(objContext, OrgID, eoTemplate, lsBills);
                case BizType.PreInvoice:
                    return new PreInvoiceVoucher(objContext, OrgID, eoTemplate, lsBills);
                case BizType.Curr:
                    return new SysCheckVoucher(objContext, OrgID, eoTemplate, lsBills);
                case BizType.PaymentBill:
                    return new PayBillVoucher(objContext, OrgID, eoTemplate, lsBills);



                case BizType.Fee_Cancel:
                    return new OAFeeCancelVoucher(objContext, OrgID, eoTemplate, lsBills);
                case BizType.Travel_Cancel:
                    return new TravelFeeCancelVoucher(objContext, OrgID, eoTemplate, lsBills);
                case BizType.Extraction:
                    return new OACashExtractionVoucher(objContext, OrgID, eoTemplate, lsBills);
                case BizType.Fee_Apply:
                    return new OAFeeApplyVoucher(objContext, OrgID, eoTemplate, lsBills);
                case BizType.Borrow:
                    return new OABorrowVoucher(objContext, OrgID, eoTemplate, lsBills);
                case BizType.PurchaseIn:
                    return new WHPurchaseInVoucher(objContext, OrgID, eoTemplate, lsBills);
                case BizType.WareHouseCollar:
                    return new WHCollarVoucher(objContext, OrgID, eoTemplate, lsBills);
                case BizType.ProductIn:
                    return new WHProductInVoucher(objContext, OrgID, eoTemplate, lsBills);
                case BizType.SaleOut:
                    return new WHSaleOutVoucher(objContext, OrgID, eoTemplate, lsBills);
                case BizType.OtherInMaterial:
                    return new WHOtherInVoucher(objContext, OrgID, eoTemplate, lsBills);
                case BizType.OtherOutMaterial:
                    return new WHOtherOutVoucher(objContext, OrgID, eoTemplate, lsBills);
                case BizType.Loss:
                    return new WHLossVoucher(objContext, OrgID, eoTemplate, lsBills);
                case BizType.CostAdjust:
                    return new WHCostAdjustVoucher(objContext, OrgID, eoTemplate, lsBills);
                case BizType.Move:
                    return new WHMoveVoucher(objContext, OrgID, eoTemplate, lsBills);
                case BizType.ConCost:
                    return new ContractCostVoucher(objContext, OrgID, eoTemplate, lsBills);
                case BizType.PurchaseAP:
                    return new PurchaseShouldPayVoucher(objContext, OrgID, eoTemplate, lsBills);
                case BizType.ConCheck:
                    return new ContractAPCycleCheckVoucher(objContext, OrgID, eoTemplate, lsBills);
                case BizType.ContractAP:
                    return new ContractAPVoucher(objContext, OrgID, eoTemplate, lsBills);
                case BizType.ConCheck_Sale:
                    return new ContractARCycleCheckVoucher(objContext, OrgID, eoTemplate, lsBills);
               
                case BizType.BeHalfPay:
                    return new BeHalfPayVoucher(objContext, OrgID, eoTemplate, lsBills);
                case BizType.PurchaseSettle:
                    return new PurchaseSettleVoucher(objContext, OrgID, eoTemplate, lsBills);
                case BizType.ReceiveBill:
                    return new ReceiveBillVoucher(objContext, OrgID, eoTemplate, lsBills);
                case BizType.PrePayBill:
                    return new PrePayBillVoucher(objContext, OrgID, eoTemplate, lsBills);
                case BizType.PreReBill:
                    return new PreRecBillVoucher(objContext, OrgID, eoTemplate, lsBills);
                case BizType.RefundPrePayBill:
                    return new RefundPrePayBillVoucher(objContext, OrgID, eoTemplate, lsBills);
                case BizType.RefundPreReBill:
                    return new RefundPreRecBillVoucher(objContext, OrgID, eoTemplate, lsBills);
                case BizType.RefundMulPreReBill:
                    return new PreRecCancelVoucher(objContext, OrgID, eoTemplate, lsBills);
                case BizType.RecToll_Cancel:
                    return new PrePayCancelVovucher(objContext, OrgID, eoTemplate, lsBills);
                case BizType.PaymentBill_Cancel:
                    return new CashCancelTollVoucher(objContext, OrgID, eoTemplate, lsBills);
                case BizType.APContractCycle:
                    return new ApContractCycleVoucher(objContext, OrgID, eoTemplate, lsBills);
                case BizType.ARContractCycle:
                    return new ARContractCycleVoucher(objContext, OrgID, eoTemplate, lsBills);
                case BizType.Saturate:
                    return new SaturateVoucher(objContext, OrgID, eoTemplate, lsBills);
                default:
                    return null;
            }
        }
    }





}
