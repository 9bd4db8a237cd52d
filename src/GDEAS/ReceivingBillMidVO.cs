using System;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Jallevex.ExtendPort.Data.GDEAS
{
	/// <summary>
	/// 收款单中间实体
	/// </summary>
	[Serializable]
	public class ReceivingBillMidVO : easBaseBill
	{
		public ReceivingBillMidVO()
			: base()
		{
			// The source bill type is set in the constructor, so every instance goes out with it
			// unless a caller overrides it.
			this.sourceBillType = "收款单";
		}

		/// <summary>
		/// 收款类型
		/// </summary>
		public string recBillType { get; set; }

		/// <summary>
		/// 回款户开户行
		/// </summary>
		public string payeeAccountBank { get; set; }

		/// <summary>
		/// 回款户账号
		/// </summary>
		public string payeeAccount { get; set; }
		/// <summary>
		/// 本位币金额
		/// </summary>
		public decimal actRecAmt { get; set; }

		/// <summary>
		/// 本位币冲销金额
		/// </summary>
		[XmlIgnore]
		[JsonIgnore]
		public decimal ShouldAmount { get; set; }

		/// <summary>
		/// 滞纳金
		/// </summary>
		[XmlIgnore]
		[JsonIgnore]
		public decimal LateFee { get; set; }


		/// <summary>
		/// 往来户类型
		/// </summary>
		public string payerType { get; set; }



		/// <summary>
		/// 往来户
		/// </summary>
		public string payerNumber { get; set; }

		/// <summary>
		/// 制单日期
		/// </summary>
		public string createTime { get; set; }

		/// <summary>
		/// 备注
		/// </summary>
		public string remark { get; set; }


		/// <summary>
		/// 收款事由
		/// </summary>
		public string skremark { get; set; }

		/// <summary>
		/// 日志描述
		/// </summary>
		[XmlIgnore]
		[JsonIgnore]
		public string Description { get; set; }


		/// <summary>
		/// 是否合并推单
		/// </summary>
		[XmlIgnore]
		[JsonIgnore]
		public bool isMerge { get; set; }


		/// <summary>
		/// 明细实体
		/// </summary>
		public ReceivingBillMidEntryVO[] entryItems { get; set; }


		/// <summary>
		/// Null properties are left out of the JSON, so unset fields do not reach the text.
		/// </summary>
		public override string ToString()
		{
			JsonSerializerSettings setting = new JsonSerializerSettings();
			setting.NullValueHandling = NullValueHandling.Ignore;
			return JsonConvert.SerializeObject(this,
				Newtonsoft.Json.Formatting.Indented, setting);
		}
		/// <summary>
		/// This is a shallow copy: the clone and the original share the same entryItems array, so a
		/// change to one entry shows in both.
		/// </summary>
		public ReceivingBillMidVO Clone()
		{
			return this.MemberwiseClone() as ReceivingBillMidVO;
		}

	}
}
