/*
 * Declares plain data types for an invoice reply, with no behavior of their own. QueryResult
 * carries a status set and holds an AnalysisResult in data. That AnalysisResult holds a
 * ComeSubject, whose data list holds ComeDetail rows. Every value is a string, so amounts and
 * dates must be parsed by whatever reads them.
 */
using System.Collections.Generic;
using Jallevex.BaseSystem.BaseInfo;
using Jallevex.Runtime.BusiLogic;
using Jallevex.Core;
using Jallevex.BaseSystem;
using Oracle.ManagedDataAccess.Client;

namespace Jallevex.ExtendPort.Data.InvoiceZT
{
    /// <summary>
    /// Shared code and msg pair. QueryResult and AnalysisResult both inherit it, so each nesting
    /// level carries its own code and msg.
    /// </summary>
    public class BaseResult
    {
        public string code { get; set; }
        public string msg { get; set; }

    }
    /// <summary>
    /// Top level of the reply. fpqqlsh also appears on AnalysisResult and ComeSubject, and nothing
    /// here keeps the copies equal.
    /// </summary>
    public class QueryResult : BaseResult
    {
        public string fpqqlsh { get; set; }

        public string statuscode { get; set; }
        public string status { get; set; }
        public string errmsg
        {
            get;set;

        }
        /// <summary>
        /// Left null unless assigned, so readers must check it before reaching data.data.
        /// </summary>
        public AnalysisResult data
        {
            get; set;
        }

    }
    /// <summary>
    /// Middle level of the reply. It adds pdf, shareurl and sharecode beside the inherited code and
    /// msg.
    /// </summary>
    public class AnalysisResult: BaseResult
    {
        public string fpqqlsh { get; set; }

        public string pdf { get; set; }
        public string shareurl { get; set; }

        public string sharecode { get; set; }
        /// <summary>
        /// Header fields of one invoice; its detail rows sit in that object's data list.
        /// </summary>
        public ComeSubject data { get; set; }
       
    }

    public class ComeSubject
    {
        public string bmbBbh { get; set; }
        public string corpId { get; set; }
        public string ewm { get; set; }
        public string fhr { get; set; }
        public string fpDm { get; set; }
        public string fpHm { get; set; }
        public string fpMw { get; set; }
        public string fpjz { get; set; }
        public string fplx { get; set; }
        public string fpqqlsh { get; set; }
        public string gmfDzdh { get; set; }
        public string gmfMc { get; set; }
        public string gmfYhzh { get; set; }
        public string hjje { get; set; }
        public string hjse { get; set; }
        public string jqbh { get; set; }
        public string jshj { get; set; }
        public string jym { get; set; }
        public string kplx { get; set; }
        public string kpr { get; set; }
        public string kprq { get; set; }
        public string lylx { get; set; }
        public string skr { get; set; }
        public string xsfDzdh { get; set; }
        public string xsfMc { get; set; }
        public string xsfNsrsbh { get; set; }
        public string xsfYhzh { get; set; }
        public string zdrq { get; set; }
        public string zsfs { get; set; }
        /// <summary>
        /// Holds one ComeDetail per row. It is null when never set, not an empty list.
        /// </summary>
        public List<ComeDetail> data { get; set; }
    }
    public class ComeDetail
    {
        public string dw { get; set; }

        public string fphxz { get; set; }
        public string hh { get; set; }
        public string se { get; set; }
        public string sl { get; set; }
        public string spbm { get; set; }
        public string xmdj { get; set; }
        public string xmje { get; set; }
        public string xmjshj { get; set; }
        public string xmmc { get; set; }
        public string xmsl { get; set; }
        public string yhzcbs { get; set; }
        public string zxbm { get; set; }
    }
    
    
}
