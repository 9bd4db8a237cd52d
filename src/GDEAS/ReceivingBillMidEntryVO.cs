using System;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Jallevex.ExtendPort.Data.GDEAS
{
	/// <summary>
	/// 收款单分录
	/// </summary>
	[Serializable]
	public class ReceivingBillMidEntryVO
	{
		/// <summary>
		/// 分录业态类型
		/// </summary>
		public string saleProjectType { get; set; }

		/// <summary>
		/// 业务类型名称（用于显示）
		/// </summary>
		 [JsonIgnore]
		[XmlIgnore]
		public string saleProjectTypeName { get; set; }

		/// <summary>
		/// 项目编码
		/// </summary>
		public string devProject { get; set; }

		/// <summary>
		/// 项目名称（用于显示）
		/// </summary>
		 [JsonIgnore]
		[XmlIgnore]
		public string devProjectName { get; set; }

		/// <summary>
		/// 责任人：代码
		/// </summary>
		public string leader { get; set; }

		/// <summary>
		/// 金额
		/// </summary>
		public decimal amount { get; set; }




		/// <summary>
		/// 对方科目
		/// </summary>
		public string oppAccount { get; set; }

		/// <summary>
		/// 科目名称（用于显示）
		/// </summary>
		[JsonIgnore]
		[XmlIgnore]
		public string oppAccountName { get; set; }


		/// <summary>
		/// 成本中心：代码
		/// </summary>
		public string costCenter { get; set; }

		/// <summary>
		/// 税率
		/// </summary>
		public string taxRate { get; set; }

		/// <summary>
		/// 税额
		/// </summary>
		public decimal taxAmount { get; set; }

		/// <summary>
		/// 不含税金额
		/// </summary>
		public decimal amountWithoutTax { get; set; }

		/// <summary>
		/// 租赁项目类型：代码
		/// </summary>
		public string rentProjectType { get; set; }


		/// <summary>
		/// 收费项目：代码
		/// </summary>
		public string expenseItem { get; set; }

		/// <summary>
		/// 收费项目：名称（用于显示）
		/// </summary>
		[JsonIgnore]
		[XmlIgnore]
		public string expenseItemName { get; set; }


		/// <summary>
		/// 租赁项目类型：名称（用于显示）
		/// </summary>
		 [JsonIgnore]
		[XmlIgnore]
		public string rentProjectTypeName { get; set; }

		/// <summary>
		/// 是否滞纳金
		/// </summary>
		 [JsonIgnore]
		[XmlIgnore]
		public bool isLateFee { get; set; }

		
	}
}
