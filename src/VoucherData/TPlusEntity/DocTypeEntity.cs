namespace Jallevex.ExtendPort.Data.VoucherData.TPlusEntity
{
    /// <summary>
    /// 凭证-类型编码实体类，默认继承CodeEntity
    /// </summary>
    public class DocTypeEntity : CodeEntity
    {
        /// <summary>
        /// 默认构造
        /// </summary>
        /// <param name="Code"></param>
        public DocTypeEntity(string Code) : base(Code) {
            Name = Name;
        }
        /// <summary>
        /// 含名称构造
        /// </summary>
        /// <param name="Code"></param>
        /// <param name="Name"></param>
        public DocTypeEntity(string Code, string Name) : base(Code) { 
            // Only this overload sets Name. The code-only constructor leaves Name null.
            this.Name = Name; 
        }
        /// <summary>
        /// 名称
        /// </summary>
        public string Name { get; set; }
    }
}
