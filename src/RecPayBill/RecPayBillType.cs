using System;
using System.Collections.Generic;

namespace Jallevex.ExtendPort.Data.RecPayBill
{
    /// <summary>
    /// Describes a bill type together with its header and body column mappings.
    /// </summary>
    public   class RecPayBillType
    {
        /// <summary>
        /// 单据类型ID
        /// </summary>
        public int BillTypeID { get; set; }
      
        /// <summary>
        /// 单据类型编码
        /// </summary>
        public string Number { get; set; }
        /// <summary>
        /// 单据类型编码
        /// </summary>
        public string Type { get; set; }
       
        /// <summary>
        /// 单据类型名称
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 单据列映射
        /// </summary>
        public List<RecBillColMap> HeaderMap { get; set; }
        /// <summary>
        /// 单据表体列映射
        /// </summary>
        public List<RecBillColMap> BodyMap { get; set; }
    }
    /// <summary>
    /// 金系统所需单据类型列映射
    /// </summary>
    public class RecBillColMap
    {
        /// <summary>
        /// 传送的字段名
        /// </summary>
        public string FieldName { get; set; }
        /// <summary>
        /// 传送字段名对应的名称
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// 映射来源的字段名
        /// </summary>
        public string MapField { get; set; }
        /// <summary>
        /// 是否必填
        /// </summary>
        public bool Required { get; set; }
    }
}
