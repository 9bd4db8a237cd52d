using Jallevex.BusinessObject;
using Jallevex.Common;
using Jallevex.Core;
using Jallevex.DAL;
using Jallevex.Runtime.BusiLogic;

namespace Jallevex.ExtendPort.Data
{
  public partial class CalcTollBaseRptData : RuntimeBusiLogic
  {
  }
}
