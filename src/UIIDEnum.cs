/*
 * Gives fixed integer identifiers names as public constants on a plain class rather than an enum,
 * so callers use them directly as int values.
 */
namespace Jallevex.ExtendPort.Data
{
    public class UIIDEnum
    {
        /// <summary>
        /// Const values are copied into referencing code at compile time, so changing one takes
        /// effect only after callers are rebuilt.
        /// </summary>
        public const int UICustomerMoveIn = 301;
        public const int UICustomerMoveOut = 112;
        public const int UIPreReceiveBill = 424;
        public const int UIPreReceiveBillCancel = 428;
        public const int UIGeneralTollAdjustRecord = 448;
        public const int UIMeterTollAdjustRecord = 538;
        public const int UIParkingTollAdjustRecord = 539;
        public const int UITempTollAdjustRecord = 540;


    }
}
