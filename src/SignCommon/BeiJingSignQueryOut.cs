/*
 * Seal query response: status code and message plus a list of seals, each with type, number,
 * status and the credit codes of its operators.
 */
using System.Collections.Generic;

namespace Jallevex.ExtendPort.Data.SignCommon
{
    public class BeiJingSignQueryOut
    {
        public string statusCode { get; set; }
        public string statusMessage { get; set; }
        public List<seals> seals { get; set; }
    }


    public class seals
    {
        public string sealType { get; set; }
        public string sealNum { get; set; }
        public string sealStatus { get; set; }
        public List<operators> operators { get; set; }
    }

    public class operators
    {
        public string creditCode { get; set; }
    }
}
