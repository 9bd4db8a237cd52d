/*
 * Specializes WHVoucher only by returning 1 from GetInOutType; everything else is inherited, and
 * both constructors just forward the context, organization, template and bills, given either as a
 * list or as an entity-to-bill-IDs map.
 */
namespace Jallevex.ExtendPort.Data.VoucherData
{
    using Jallevex.Core;

    internal class WHCostAdjustVoucher : WHVoucher
    {
        public WHCostAdjustVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, System.Collections.ArrayList _arrBills) : base(_objContext, _OrgID, _eoTemplate, _arrBills)
        {
        }

        public WHCostAdjustVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<int>> _lsBills) : base(_objContext, _OrgID, _eoTemplate, _lsBills)
        {
        }

        protected override int GetInOutType()
        {
            return 1;
        }
    }
}
