/*
 * Differs from WHVoucher only in GetInOutType, which returns 0xd0 (208 decimal); both constructors
 * forward the context, organization, template and bills, given either as a list or as a map from
 * entity ID to bill IDs.
 */
namespace Jallevex.ExtendPort.Data.VoucherData
{
    using Jallevex.Core;

    internal class WHLossVoucher : WHVoucher
    {
        public WHLossVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, System.Collections.ArrayList _arrBills) : base(_objContext, _OrgID, _eoTemplate, _arrBills)
        {
        }

        public WHLossVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<int>> _lsBills) : base(_objContext, _OrgID, _eoTemplate, _lsBills)
        {
        }

        protected override int GetInOutType()
        {
            return 0xd0;
        }
    }
}
