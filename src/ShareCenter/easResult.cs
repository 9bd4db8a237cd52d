/*
 * Defines response envelopes that share a status string: a plain one whose text form is the status
 * and data joined by a colon, and two that carry lists of supplier and bank records.
 */
using System.Collections.Generic;

namespace Jallevex.ExtendPort.Data.ShareCenter
{
    public class easResultBase
    {
        public string status { get; set; }

        public override string ToString()
        {
            return string.Format("{0}", status);
        }
    }

    public class easResult: easResultBase
    {
      
        public string data { get; set; }

        public override string ToString()
        {
            // For example, status "1" with data "ok" gives "1:ok".
            return string.Format("{0}:{1}", status, data);
        }
    }

    public class easQuerySuppierResult : easResultBase
    {
        public string code { get; set; }

        public List<easSupplier> data { get; set; }
    }

    public class easBankNumberResult : easResultBase
    {
        public List<easBeBank> data { get; set; }

    }
}
