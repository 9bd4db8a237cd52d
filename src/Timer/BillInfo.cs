/*
 * Holds three values that identify a bill: a warehouse number, a tax code and a bill number. Each
 * is stored and returned unchanged, with no checks or defaults, so the strings start as null.
 */
namespace Jallevex.ExtendPort.Data.Timer
{
    public class BillInfo
    {
        private int _wareHouseID;
        private string _taxNO;
        private string _billNO;

        public int WareHouseID
        {
            get { return _wareHouseID; }
            set { _wareHouseID = value; }
        }
        public string TaxNO
        {
            get { return _taxNO; }
            set { _taxNO = value; }
        }
        public string BillNO
        {
            get { return _billNO; }
            set { _billNO = value; }
        }

    }
}
