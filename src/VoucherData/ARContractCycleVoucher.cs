/*
 * Receivable side of the contract installment voucher. ContractCycleVoucher's query and grouping
 * are reused as they are. This class supplies only the AR system code, which sets the current
 * period start, and a SQL fragment that keeps only contracts with IsArContract=1 and IsWY=0.
 */
using System.Collections;
using Jallevex.BusinessObject;
using Jallevex.Core;
using Jallevex.Common;
using System.Collections.Generic;

namespace Jallevex.ExtendPort.Data.VoucherData
{
    /// <summary>
    /// 应收合同分期信息
    /// </summary>
    public class ARContractCycleVoucher : ContractCycleVoucher
    {
        public ARContractCycleVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, ArrayList _arrBills)
            : base(_objContext, _OrgID, _eoTemplate, _arrBills)
        {
        }
        public ARContractCycleVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, Dictionary<int, List<int>> _lsBills)
            : base(_objContext, _OrgID, _eoTemplate, _lsBills)
        {
        }

        protected override string GetSystem()
        {
            // The base constructor calls this as a virtual method to fetch the period begin date,
            // before this class's constructor runs.
            return "AR";
        }


        protected override string GetContractType()
        {
            return " and t.IsArContract=1 and b.IsWY=0 ";
        }
    }
}
