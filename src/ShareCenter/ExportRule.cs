/*
 * Holds a set of independent on/off switches plus a numeric ID as plain mutable properties, with
 * no validation or logic of its own.
 */
namespace Jallevex.ExtendPort.Data.ShareCenter
{
 /// <summary>
 /// Each property reads and writes its backing field directly and nothing ties the flags together,
 /// so IsDay and IsMonth may both be true or both false; every flag starts false and ID starts at
 /// zero until set.
 /// </summary>
 public   class ExportRule
 {
  private bool _isDay;
  private bool _isMonth;
  private bool _IsSettleAccount;
  private bool _IsBill;
  private bool _IsBankTranNum;
  private bool _IsOrg;
  private bool _IsCommunity;
  private bool _IsBuild;
  private bool _IsHouse;
  private bool _IsCustomer;
  private bool _isSettleType;
  private int _ID;
  public bool IsDay
  {
   get { return _isDay; }
   set { _isDay = value; }
  }
  public bool IsMonth
  {
   get { return _isMonth; }
   set { _isMonth = value; }
  }
  public bool IsSettleAccount
  {
   get { return _IsSettleAccount; }
   set { _IsSettleAccount = value; }
  }
  public bool IsBill
  {
   get { return _IsBill; }
   set { _IsBill = value; }
  }
  public bool IsBankTranNum
  {
   get { return _IsBankTranNum; }
   set { _IsBankTranNum = value; }
  }
  public bool IsOrg
  {
   get { return _IsOrg; }
   set { _IsOrg = value; }
  }
  public bool IsCommunity
  {
   get { return _IsCommunity; }
   set { _IsCommunity = value; }
  }
  public bool IsBuild
  {
   get { return _IsBuild; }
   set { _IsBuild = value; }
  }
  public bool IsHouse
  {
   get { return _IsHouse; }
   set { _IsHouse = value; }
  }
  public bool IsCustomer
  {
   get { return _IsCustomer; }
   set { _IsCustomer = value; }
  }
  public bool IsSettleType
  {
   get { return _isSettleType; }
   set { _isSettleType = value; }
  }
  public int ID
  {
   get { return _ID; }
   set { _ID = value; }
  }
 }
}
