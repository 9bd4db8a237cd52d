/*
 * Integer codes for the kind of bill a fee item belongs to, used as plain int constants.
 */
namespace Jallevex.ExtendPort.Data.ShareCenter
{
    public class FeeItemType
    {
        //正常账单费用项
        public const int NorFee = 0;
        //退费账单费用项
        public const int RefundFee = 1;
        //账单费用项（表示订金退费账单类型）
        public const int ForgiftRefund = 2;
        //账单费用项（表示订金退半天数账单类型）
        public const int BeHalfPay = 3;
    }
}
