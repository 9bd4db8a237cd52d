/*
 * Pairs one easShouldPayBill header with its list of BillDetail rows, so both move together as one
 * object.
 */
using System.Collections.Generic;

namespace Jallevex.ExtendPort.Data.ShareCenter
{
    public class APBill
    {
        /// <summary>
        /// 应付单主表
        /// </summary>
        public easShouldPayBill easshouldpaybill { get; set; }
        public List<BillDetail> details { get; set; }
    }
}
