/*
 * Payable side of the contract installment voucher, built on ContractCycleVoucher. It supplies the
 * AP system code for the period start date and a contract-type fragment that goes at the end of
 * the base query's WHERE clause.
 */
using System.Collections;
using Jallevex.BusinessObject;
using Jallevex.Core;
using Jallevex.Common;
using System.Collections.Generic;

namespace Jallevex.ExtendPort.Data.VoucherData
{
    /// <summary>
    /// 应付合同分期信息
    /// </summary>
    public class ApContractCycleVoucher : ContractCycleVoucher
    {
        public ApContractCycleVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, ArrayList _arrBills)
            : base(_objContext, _OrgID, _eoTemplate, _arrBills)
        {
        }
        public ApContractCycleVoucher(ObjectContext _objContext, int _OrgID, EntityObject _eoTemplate, Dictionary<int, List<int>> _lsBills)
            : base(_objContext, _OrgID, _eoTemplate, _lsBills)
        {
        }
        protected override string GetSystem()
        {
            return "AP";
        }

        /// <summary>
        /// In the base query, t is jzArApContractType and b is jzArApContract. For shared-center
        /// ports, rows whose cost type (alias c) has isNotEstimate set are also dropped. A null
        /// flag counts as 0, so those rows stay.
        /// </summary>
        protected override string GetContractType()
        {
            if (BaseFunc.isShareCenterPort(objContext, OrgID))
            {
                return " and t.IsArContract=0 and b.IsWY=0  and isnull(c.isNotEstimate,0)=0";
            }
            else
                return " and t.IsArContract=0 and b.IsWY=0 ";
        }
    }
}
