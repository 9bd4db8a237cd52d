/*
 * Uploads receivable bills from a three-table DataSet to EAS and records each successful upload
 * locally. TransReceiveBill checks the scheme and dataset, then stores the main, detail and
 * reference tables and a config in instance fields. getTransBillData then maps each main row and
 * its detail rows into an ARBill. TransBill sends the bills one at a time, and for each success
 * SaveAROtherBill creates local header, entry and reference records and queues SQL that flags the
 * source rows as transferred. Those instance fields must be set before TransBill or
 * SaveAROtherBill run, because both read them instead of taking parameters.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using Jallevex.Core;


namespace Jallevex.ExtendPort.Data.GDEAS
{
	/// <summary>
	/// Every step reads the current upload's tables and config from the instance fields dtMain,
	/// dtDetail, dtRefs and _config, so one instance serves one upload at a time.
	/// </summary>
	public class ReceivebillTransData : gsShareTransDataBase
	{

		/// <summary>
		/// 收款单 上传
		/// </summary>
		/// <param name="ds"></param>
		/// <param name="SchemeID"></param>
		/// <returns></returns>
		public System.Collections.Hashtable TransReceiveBill(System.Data.DataSet ds, int SchemeID)
		{
			// Key 0 holds a general error message. Each bill's ID holds a KeyValuePair of its
			// success flag and a detail table.
			System.Collections.Hashtable htRst = new System.Collections.Hashtable();
			try
			{
				// Looks up the upload scheme by SchemeID; an unknown ID returns at once with only
				// the key-0 message.
				Jallevex.Core.EntityObject eoScheme = Jallevex.Core.EntityObjectFactory.GetInstance(this.Context, 2274636).FindObject(SchemeID);
				if (eoScheme == null)
				{
					htRst[0] = "上传方案无效";
					return htRst;
				}
				if (ds == null || ds.Tables.Count < 1)
				{
					htRst[0] = "数据包参数异常";
					return htRst;
				}

				_config = new Jallevex.Common.GDEAS.ShareEasConfigBase();
				_config._objContext = this.Context.Clone();
				_config.eoSheme = eoScheme;
				// Tables are taken by position: 0 holds bill headers, 1 holds their detail lines
				// linked by ParentID, and 2 holds the source references used when saving.
				dtMain = ds.Tables[0];
				dtDetail = ds.Tables[1];
				dtRefs = ds.Tables[2];


				List<ARBill> easBills = getTransBillData(dtMain, dtDetail, _config);


				if (easBills == null || easBills.Count == 0)
				{
					htRst[0] = "没有需要传送的数据";
					return htRst;
				}
				// TransBill writes a result per bill into htRst. Any exception thrown earlier,
				// including while building the bills, ends in the catch below with only its
				// message under key 0.
				TransBill(easBills, ref htRst);


			}
			catch (Exception ex)
			{
				htRst[0] = ex.Message;
			}
			return htRst;
		}



		/// <summary>
		/// 整理应收单数据
		/// </summary>
		/// <param name="dtM"></param>
		/// <param name="dtD"></param>
		/// <param name="config"></param>
		/// <returns></returns>
		public List<ARBill> getTransBillData(DataTable dtM, DataTable dtD, Jallevex.Common.GDEAS.ShareEasConfigBase config)
		{
			List<ARBill> PayBillList = new List<ARBill>();
			// Each header row becomes one ARBill. Its entries are the detail rows whose ParentID
			// equals the header's ID, so a header with no matching details yields an empty
			// entryItems array. The details list stays empty.
			foreach (DataRow drM in dtM.Rows)
			{
				ARBill model = new ARBill();
				model.details = new List<BillDetail>();
				model.easarbill = new AROtherBillMidVO();
				GetEasPaymentBill(model.easarbill, drM, config);
				List<ArOtherBillMidEntryVO> pEntities = new List<ArOtherBillMidEntryVO>();
				foreach (DataRow drD in dtD.Select(string.Format("ParentID={0}", Convert.ToInt32(drM["ID"]))))
				{
					ArOtherBillMidEntryVO pEntity = GetEasPaymentDetailBill(drD, config);
					if (pEntity != null)
					{
						pEntities.Add(pEntity);
					}
				}
				model.easarbill.entryItems = pEntities.ToArray();
				// This ID later becomes the bill's key in the result table.
				model.ID = Convert.ToInt32(drM["ID"]);
				model.SourceNo = drM["SourceNo"].ToString();
				PayBillList.Add(model);
			}
			return PayBillList;
		}


		void GetEasPaymentBill(AROtherBillMidVO bill, DataRow dr, Jallevex.Common.GDEAS.ShareEasConfigBase config)
		{
			string tmpString = "";

			// The source bill type is the same fixed text for every bill, whatever the row holds.
			bill.sourceBillType = "日应收计提表";  //来源单据类型
			bill.sourceSystemBillId = dr["sourceSystemBillId"].ToString();
			bill.sourceSystemNumber = dr["sourceSystemNumber"].ToString();
			// Text fields are copied only when the resulting string is non-empty, so a blank
			// column leaves the property at its default.
			tmpString = BaseFunc.isEmpty(dr["Company"].ToString(), "").ToString();
			if (!string.IsNullOrEmpty(tmpString))
			{
				bill.company = tmpString;  //公司
			}
			// bizDate is optional. When the column is absent it stays unset. A null value is
			// replaced by a year-1799 placeholder that fails the > 1799 test, so it also stays
			// unset. Any later year is converted to a timestamp.
			if (dtMain.Columns.Contains("bizDate"))
			{
				if (Convert.ToDateTime(BaseFunc.isEmpty(dr["bizDate"], "1799-01-01")).Year > 1799)
				{
					bill.bizDate = Jallevex.Common.GDEAS.CommonFunc.GetTimeStamp(Convert.ToDateTime(dr["bizDate"]));  //业务日期
				}
			}
			bill.remark = BaseFunc.SubstringByByte(dr["requestReason"].ToString(), 500);
			tmpString = BaseFunc.isEmpty(dr["AsstActType"], "其他").ToString();
			if (!string.IsNullOrEmpty(tmpString))
			{
				bill.asstActType = tmpString;  //往来对象类型
			}
			// asstAct and asstActNumber are both filled from the AsstActNumber column.
			tmpString = BaseFunc.isEmpty(dr["AsstActNumber"], "").ToString();
			if (!string.IsNullOrEmpty(tmpString))
			{
				bill.asstAct = tmpString;  //往来对象
			}
			tmpString = BaseFunc.isEmpty(dr["AsstActNumber"], "").ToString();
			if (!string.IsNullOrEmpty(tmpString))
			{
				bill.asstActNumber = tmpString;  //往来对象编码
			}
			tmpString = BaseFunc.isEmpty(dr["settleType"], "").ToString();
			if (!string.IsNullOrEmpty(tmpString))
			{
				bill.settleType = tmpString;  //结算方式编码
			}
			tmpString = BaseFunc.isEmpty(dr["settleTypeName"], "").ToString();
			if (!string.IsNullOrEmpty(tmpString))
			{
				bill.settleTypeName = tmpString;  //结算方式
			}
			// saleOrg comes from the same Company column as company.
			tmpString = BaseFunc.isEmpty(dr["Company"], "").ToString();
			if (!string.IsNullOrEmpty(tmpString))
			{
				bill.saleOrg = tmpString;  //销售组织
			}
		}

		ArOtherBillMidEntryVO GetEasPaymentDetailBill(DataRow dr, Jallevex.Common.GDEAS.ShareEasConfigBase config)
		{
			ArOtherBillMidEntryVO pEntity = new ArOtherBillMidEntryVO();
			string tmpString = "";
			tmpString = BaseFunc.isEmpty(dr["oppAccount"], "").ToString();
			if (!string.IsNullOrEmpty(tmpString))
			{
				pEntity.oppAccount = tmpString;    //对方科目
			}
			tmpString = BaseFunc.isEmpty(dr["Account"], "").ToString();
			if (!string.IsNullOrEmpty(tmpString))
			{
				pEntity.account = tmpString;    //科目
			}
			tmpString = BaseFunc.isEmpty(dr["DevProject"], "").ToString();
			if (!string.IsNullOrEmpty(tmpString))
			{
				pEntity.devProject = tmpString;    //研发项目
			}
			tmpString = BaseFunc.isEmpty(dr["incomeType"], "").ToString();
			if (!string.IsNullOrEmpty(tmpString))
			{
				pEntity.incomeType = tmpString;    //收入类型
			}

			tmpString = BaseFunc.isEmpty(dr["rentProjectType"], "").ToString();
			if (!string.IsNullOrEmpty(tmpString))
			{
				pEntity.rentProjectType = tmpString;    //租赁项目类型
			}
			tmpString = BaseFunc.isEmpty(dr["expenseItem"], "").ToString();
			if (!string.IsNullOrEmpty(tmpString))
			{
				pEntity.expenseItem = tmpString;    //收费项目
			}
			// Amount is sent as text in taxPrice. 0 and 1 are passed as the fallbacks for an empty
			// Amount and quantity.
			pEntity.taxPrice = BaseFunc.isEmpty(dr["Amount"], 0).ToString();    //价税合计

			pEntity.quantity = Convert.ToDecimal(BaseFunc.isEmpty(dr["quantity"], 1));    //数量

			// taxRate is copied as raw text, and every entry is marked "0" for hasInvoice.
			pEntity.taxRate = dr["taxRate"].ToString();  //税率
			pEntity.hasInvoice = "0";  //是否开发票

			return pEntity;
		}



		/// <summary>
		/// 单据上传
		/// </summary>
		/// <param name="PayBills"></param>
		/// <param name="htRst"></param>
		/// <returns></returns>
		public void TransBill(List<ARBill> PayBills, ref System.Collections.Hashtable htRst)
		{
			string strMessage = "";
			StringBuilder sb = new StringBuilder();
			int nflag = 0;
			string SCBillNo = "";
			System.Collections.Hashtable htRettmp = null;
			try
			{

			foreach (var PayBill in PayBills)
			{
				//获取编码FA000804 
				if (string.IsNullOrEmpty(PayBill.easarbill.sourceSystemNumber))
				{
					// A bill without a source number gets one from getEASBillNo, built from its
					// company and SourceNo, before it is sent. That number is then reported as
					// SysNumber, and SaveAROtherBill uses it to find an earlier record.
					PayBill.easarbill.sourceSystemNumber = easCommonFun.getEASBillNo(
						this.Context
						, Jallevex.Common.GDEAS.gdShareBillType.gdSharePushBillType.YS//收款单号
						, PayBill.easarbill.company
						, PayBill.SourceNo);
				}

				// Only a successful send stages local records. A failure records ErrMsg and stages
				// nothing.
				if (TransBill(PayBill, ref strMessage, out SCBillNo))
				{
					SaveAROtherBill(PayBill, SCBillNo, ref sb);
					nflag++;
					// Staged records and queued SQL are flushed once the success count passes 50,
					// that is every 51 successes. With 120 successes, flushes happen after the
					// 51st and the 102nd, and the remaining 18 are flushed after the loop.
					// SaveChanges runs before the queued updates.
					if (nflag > 50)
					{
						this.Context.SaveChanges();
						Jallevex.ExtendPort.Data.ShareCenter.Common.ExecData(this.Context, sb.ToString());
						sb.Clear();
						nflag = 0;
					}
					htRettmp = new System.Collections.Hashtable();
					htRettmp["EASID"] = SCBillNo;
					htRettmp["SysNumber"] = PayBill.easarbill.sourceSystemNumber;    //单据编号
					htRettmp["Status"] = true;
					htRst[PayBill.ID] = new KeyValuePair<bool, System.Collections.Hashtable>(true, htRettmp);
				}
				else
				{
					htRettmp = new System.Collections.Hashtable();
					htRettmp["ErrMsg"] = strMessage;
					htRettmp["SysNumber"] = PayBill.easarbill.sourceSystemNumber;    //单据编号
					htRettmp["Status"] = false;
					htRst[PayBill.ID] = new KeyValuePair<bool, System.Collections.Hashtable>(false, htRettmp);
				}
			}
			// Flushes the last partial batch. This is skipped when no bill succeeded or the count
			// was just reset to 0.
			if (nflag > 0)
			{
				this.Context.SaveChanges();
				if (sb.Length > 0)
				{
					Jallevex.ExtendPort.Data.ShareCenter.Common.ExecData(this.Context, sb.ToString());
				}
			}
			}
			catch (Exception ex)
			{
				// An exception stops the remaining bills. Successes not yet flushed are still
				// saved and their sources flagged, so bills already sent keep their records.
				htRst[0] = string.Format("传输异常:{0}", ex.Message);
				if (nflag > 0)
				{
					try
					{
						this.Context.SaveChanges();
						if (sb.Length > 0)
						{
							Jallevex.ExtendPort.Data.ShareCenter.Common.ExecData(this.Context, sb.ToString());
						}
					}
					catch (Exception exSave)
					{
						// A failure in this recovery save is appended to the key-0 message after a
						// semicolon.
						htRst[0] = string.Format("{0};{1}", htRst[0], exSave.Message);
					}
				}
			}

		}


		/// <summary>
		/// 保存上传资料
		/// </summary>
		/// <param name="arOtherBill"></param>
		/// <param name="SCBillNo"></param>
		/// <param name="sb">保存回写数据</param>
		protected void SaveAROtherBill(ARBill arOtherBill, string SCBillNo, ref StringBuilder sb)
		{

			Jallevex.Core.EntityObjectFactory EF = Jallevex.Core.EntityObjectFactory.GetInstance(this.Context, 2274670);

			// Any existing local record with the same sourceSystemNumber is deleted first, so a
			// re-upload replaces it instead of adding a second one.
			Jallevex.Core.EntityObject eo = EF.FindFirst("sourceSystemNumber={0}", arOtherBill.easarbill.sourceSystemNumber);
			if (eo != null)
				eo.Delete();

			// Single quotes are doubled so the id can sit inside a quoted DataTable.Select filter.
			// A null id becomes an empty filter value.
			string billIdFilter = (arOtherBill.easarbill.sourceSystemBillId ?? "").Replace("'", "''");
			DataRow[] drMs = dtMain.Select(string.Format("sourceSystemBillId='{0}'", billIdFilter));

			EntityObject gdShareReceiveBill = EF.CreateObject();
			gdShareReceiveBill.SetProperty("sourceSystemBillId", BaseFunc.isEmpty(arOtherBill.easarbill.sourceSystemBillId, ""));    //来源单据ID
			gdShareReceiveBill.SetProperty("sourceSystemNumber", BaseFunc.isEmpty(arOtherBill.easarbill.sourceSystemNumber, ""));    //来源单据编号
			gdShareReceiveBill.SetProperty("SourceNo", BaseFunc.isEmpty(arOtherBill.SourceNo, ""));    //费用系统编号

			gdShareReceiveBill.SetProperty("billNumber", BaseFunc.isNull(SCBillNo, ""));//生成的EAS单据编号

			gdShareReceiveBill.SetProperty("company", BaseFunc.isEmpty(arOtherBill.easarbill.company, ""));   //公司（组织）编码
			gdShareReceiveBill.SetProperty("bizDate", Jallevex.Common.GDEAS.CommonFunc.ConvertTimeStampToDateTime(arOtherBill.easarbill.bizDate));   //业务日期
			gdShareReceiveBill.SetProperty("remark", BaseFunc.isEmpty(arOtherBill.easarbill.remark, ""));   //备注
			gdShareReceiveBill.SetProperty("billStatus", BaseFunc.isEmpty(arOtherBill.easarbill.billStatus, ""));   //单据状态
			gdShareReceiveBill.SetProperty("creator", BaseFunc.isEmpty(arOtherBill.easarbill.creator, ""));   //制单人
			// createTime falls back to the server time when the bill carries none.
			gdShareReceiveBill.SetProperty("createTime", BaseFunc.isEmpty(arOtherBill.easarbill.createTime, Jallevex.Core.Toolkit.GetServerTime(this.Context)));   //创建时间

			gdShareReceiveBill.SetProperty("gdShareOrgSchemaID", _config.SchemeID);    //方案ID
			gdShareReceiveBill.SetProperty("ExportTime", Jallevex.Core.Toolkit.GetServerTime(this.Context));   //导出时间
			gdShareReceiveBill.SetProperty("SysUserID", this.Context.UserID);   //导出操作员

			// If several header rows share this sourceSystemBillId, the last one's OrganizationID
			// is kept.
			foreach (DataRow drM in drMs)
			{
				gdShareReceiveBill.SetProperty("OrganizationID", drM["OrganizationID"].ToString());   //gdShare组织ID
			}
			gdShareReceiveBill.SetProperty("EasBillID", SCBillNo);    //EAS单据ID
			gdShareReceiveBill.SetProperty("asstActType", BaseFunc.isEmpty(arOtherBill.easarbill.asstActType, ""));//查询往来对象类型
			gdShareReceiveBill.SetProperty("AsstActNumber", BaseFunc.isEmpty(arOtherBill.easarbill.asstActNumber, ""));//往来对象编码
			gdShareReceiveBill.SetProperty("settleType", BaseFunc.isEmpty(arOtherBill.easarbill.settleType, ""));//结算方式编码
			gdShareReceiveBill.SetProperty("settleTypeName", BaseFunc.isEmpty(arOtherBill.easarbill.settleTypeName, ""));//结算方式
			//entity
			EntityObjectFactory EF2 = Jallevex.Core.EntityObjectFactory.GetInstance(this.Context, 2274695);

			// Entry records are built from the detail rows of the DataTable, not from the
			// converted entryItems, so they also carry the name columns. Every header row sharing
			// this sourceSystemBillId contributes its details.
			foreach (DataRow drM in dtMain.Select(string.Format("sourceSystemBillId='{0}'",
				billIdFilter)))
			{

				foreach (DataRow drD in dtDetail.Select(string.Format("ParentID={0}",
					Convert.ToInt32(drM["ID"]))))
				{
					EntityObject eo2_1 = EF2.CreateObject();
					eo2_1.SetProperty("gdShareReceiveBillID", gdShareReceiveBill.PrimaryKeyValue);    //收款单编号
					eo2_1.SetProperty("oppAccount", drD["oppAccount"]);  //对方科目
					eo2_1.SetProperty("account", drD["Account"]);  //科目
					eo2_1.SetProperty("devProject", drD["DevProject"]);  //研发项目
					eo2_1.SetProperty("incomeType", drD["incomeType"]);  //收入类型
					eo2_1.SetProperty("rentProjectType", drD["rentProjectType"]);  //租赁项目类型
					eo2_1.SetProperty("expenseItem", drD["expenseItem"]);  //收费项目

					eo2_1.SetProperty("oppAccountName", drD["oppAccountName"]);  //对方科目
					eo2_1.SetProperty("accountName", drD["AccountName"]);  //科目
					eo2_1.SetProperty("devProjectName", drD["DevProjectName"]);  //研发项目
					eo2_1.SetProperty("incomeTypeName", drD["incomeTypeName"]);  //收入类型
					eo2_1.SetProperty("rentProjectTypeName", drD["rentProjectTypeName"]);  //租赁项目类型
					eo2_1.SetProperty("expenseItemName", drD["expenseItemName"]);  //收费项目


					eo2_1.SetProperty("taxPrice", drD["Amount"]);  //价税合计
					eo2_1.SetProperty("taxRate", drD["taxRate"]);//税率
					eo2_1.SetProperty("quantity", drD["quantity"]);    //数量
				}
			}

			EntityObjectFactory EF3 = Jallevex.Core.EntityObjectFactory.GetInstance(this.Context, 2274671);

			DataRow[] drMs2 = dtMain.Select(string.Format("sourceSystemBillId='{0}'", billIdFilter));
			List<int> iRefIds = new List<int>();
			foreach (DataRow drM in drMs2)
			{
				// Each reference row whose ParentID matches a header sharing this bill id becomes
				// one reference record tied to the new header.
				foreach (DataRow drRef in dtRefs.Select(string.Format("ParentID={0}", Convert.ToInt32(drM["ID"]))))
				{
					EntityObject eoEntity1_1 = EF3.CreateObject();
					eoEntity1_1.SetProperty("EntityID", drRef["EntityID"]);    //实体ID
					eoEntity1_1.SetProperty("RefID", drRef["RefID"]);    //REFID  
					eoEntity1_1.SetProperty("gdShareReceiveBillID", gdShareReceiveBill.PrimaryKeyValue);    //收款单编号
					eoEntity1_1.SetProperty("DetailEntityID", drRef["DetailEntityID"]);    //子表实体ID
					eoEntity1_1.SetProperty("DetailRefID", drRef["DetailRefID"]);    //子表RefID

					// Each RefID queues its IsTrans update only once per call. For three reference
					// rows with RefIDs 7, 7 and 9, two statements are queued, even though three
					// reference records are created.
					if (!iRefIds.Contains(Convert.ToInt32(drRef["RefID"])))
					{
						iRefIds.Add(Convert.ToInt32(drRef["RefID"]));
						// The statement is only appended here. TransBill runs it later, after
						// SaveChanges.
						sb.AppendLine(string.Format(" update {0} set IsTrans=1 where id={1}", easCommonFun.GetTableName(Convert.ToInt32(drRef["EntityID"])), Convert.ToInt32(drRef["RefID"])));

						int nYear = 0;
						int gdShareOrgSchemaID = 0;
						// For split tables, the same RefID is also flagged in the _PrevYear table
						// and in the table suffixed with the scheme ID returned by IsSplitTable.
						if (BaseFunc.IsSplitTable(this.Context, Convert.ToInt32(drRef["EntityID"]), ref nYear, ref gdShareOrgSchemaID))
						{
							sb.AppendLine(string.Format("update {0} set IsTrans=1 where ID={1}", easCommonFun.GetTableName(Convert.ToInt32(drRef["EntityID"])) + "_PrevYear", Convert.ToInt32(drRef["RefID"])));
							sb.AppendLine(string.Format("update {0} set IsTrans=1 where ID={1}", easCommonFun.GetTableName(Convert.ToInt32(drRef["EntityID"])) + "_" + gdShareOrgSchemaID.ToString(), Convert.ToInt32(drRef["RefID"])));
						}
					}
				}
			}
		}

		protected bool TransBill(ARBill bill, ref string strMessage, out string SCBillNo)
		{
			SCBillNo = "";
			// Success means a response body with errcode "0", and its content.Id becomes SCBillNo.
			// Any other code produces "[code]message", and a missing body falls back to the text
			// of the whole result.
			easResult result = easCommonFun.SetAROtherBill(bill.easarbill);
			if (result.data != null)
			{
				if (result.data.errcode == "0")
				{
					SCBillNo = result.data.content.Id;//返回接口的EAS单据ID
					return true;
				}
				else
				{
					strMessage = string.Format("[{0}]{1}", result.data.errcode, result.data.errmsg);
					return false;
				}
			}
			else
			{
				strMessage = string.Format("{0}", result.ToString());
				return false;
			}
		}

	}
}
