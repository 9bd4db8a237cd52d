/*
 * Pairs one easFaCurCardBill record with its list of BillDetail rows, so both move together as one
 * object.
 */
using Jallevex.Core;
using System.Collections.Generic;

namespace Jallevex.ExtendPort.Data.ShareCenter
{
    public class FaCurCardBill
    {
        /// <summary>
        /// 固定资产卡片表
        /// </summary>
        public easFaCurCardBill easfacurcardbill { get; set; }
        public List<BillDetail> details { get; set; }
    }
}
