using Jallevex.BusinessObject;
using Jallevex.Common;
using Jallevex.Common.Enum;
using Jallevex.Core;
using Jallevex.DAL;
using Jallevex.ExportFinance.Data;
using Jallevex.Runtime.BusiLogic;

namespace Jallevex.ExtendPort.Data
{
  public partial class CalcTollBaseRptData : RuntimeBusiLogic
  {
  }
}
