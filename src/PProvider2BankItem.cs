namespace Jallevex.ExtendPort.Data
{
    /// <summary>
    /// One bank account of a supplier. Currency and account type are carried as display names in
    /// plain strings, and no allowed values are enforced.
    /// </summary>
    public class PProvider2BankItem
    {
        /// <summary>
        /// 银行名称
        /// </summary>
        public string BankName { get; set; }

        /// <summary>
        /// 支行地址
        /// </summary>
        public string BankAddress { get; set; }

        /// <summary>
        /// 银行账户
        /// </summary>
        public string BankAccount { get; set; }

        /// <summary>
        /// 联行号
        /// </summary>
        public string LhNumber { get; set; }

        /// <summary>
        /// 币种名称
        /// </summary>
        public string Currency { get; set; }

        /// <summary>
        /// 银行账户类型（个人账户、公司账户、内部账户）
        /// </summary>
        public string AccountType { get; set; }

    }
}
